/*
 * Database access over SqlClient with two modes. Static methods open their own connection for each
 * call, so each call commits on its own. An instance owns one connection and one transaction,
 * which Execute and myDataTable(sql, true, …) share. Instance use goes BeginTransaction, then
 * Execute or reads, then Commit or RollBack, and finally Dispose. The connection string comes from
 * the HIS entry of the application config and is cached in a static field unless it is set
 * directly.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace DAL
{
    /// <summary>
    /// 数据库访问基类：静态方法各开一个连接执行；实例方法在同一个连接的事务中执行
    /// </summary>
    public class CBase : IDisposable
    {
        private static string connectionString;
        private SqlConnection conn;
        private SqlTransaction tran;

        /// <summary>
        /// 连接串，默认取应用程序配置中名为 HIS 的连接串
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                // The value is cached after the first read; if there is no HIS entry the field
                // stays null and is looked up again on the next call.
                if (connectionString == null)
                {
                    ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["HIS"];
                    connectionString = setting == null ? null : setting.ConnectionString;
                }
                return connectionString;
            }
            set { connectionString = value; }
        }

        private static SqlCommand NewCommand(string sql, SqlConnection cn, SqlTransaction tr, SqlParameter[] parameters)
        {
            SqlCommand cmd = new SqlCommand(sql, cn, tr);
            if (parameters != null)
            {
                // A SqlParameter can belong to only one command's collection, so each call needs
                // freshly created parameters.
                cmd.Parameters.AddRange(parameters);
            }
            return cmd;
        }

        private static DataTable Fill(SqlCommand cmd)
        {
            DataTable dt = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                // Fill opens and closes a closed connection by itself and leaves an open one open,
                // as in a transaction; only the first result set is loaded.
                da.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// 查询，返回第一个结果集
        /// </summary>
        public static DataTable myDataTable(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection cn = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = NewCommand(sql, cn, null, parameters))
            {
                return Fill(cmd);
            }
        }

        /// <summary>
        /// 查询，返回的读取器关闭时一并关闭其连接
        /// </summary>
        public static SqlDataReader ExecuteReader(string sql)
        {
            SqlConnection cn = new SqlConnection(ConnectionString);
            try
            {
                cn.Open();
                // CloseConnection ties the connection's life to the reader, so the caller must
                // close the reader to release the connection.
                return new SqlCommand(sql, cn).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // The connection is disposed here only on failure; on success it stays open until
                // the reader closes.
                cn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// 执行，返回影响的行数
        /// </summary>
        public static int ExecuteNonQuery(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection cn = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = NewCommand(sql, cn, null, parameters))
            {
                cn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        public CBase()
        {
            // The connection is created but not opened; BeginTransaction opens it.
            conn = new SqlConnection(ConnectionString);
        }

        /// <summary>
        /// 在本实例的连接上开始事务；一个连接同时只能有一个事务
        /// </summary>
        public void BeginTransaction()
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            // Execute and the in-transaction reads pick up tran, so this call must come before
            // them.
            tran = conn.BeginTransaction();
        }

        /// <summary>
        /// 在事务中执行
        /// </summary>
        public int Execute(string sql, params SqlParameter[] parameters)
        {
            // Before BeginTransaction, tran is null and conn is not open, so the command cannot
            // run.
            using (SqlCommand cmd = NewCommand(sql, conn, tran, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 查询：inTransaction 为 true 时在事务中读取，否则另开连接
        /// </summary>
        public DataTable myDataTable(string sql, bool inTransaction, params SqlParameter[] parameters)
        {
            if (!inTransaction)
            {
                return myDataTable(sql, parameters);
            }
            using (SqlCommand cmd = NewCommand(sql, conn, tran, parameters))
            {
                return Fill(cmd);
            }
        }

        public void Commit()
        {
            // Throws if no transaction was begun.
            tran.Commit();
        }

        /// <summary>
        /// 回滚；事务未开始或已结束时不做任何事
        /// </summary>
        public void RollBack()
        {
            // A committed or rolled-back SqlTransaction reports a null Connection, so calling
            // RollBack after Commit, or twice, does nothing.
            if (tran != null && tran.Connection != null)
            {
                tran.Rollback();
            }
        }

        public void Dispose()
        {
            if (tran != null)
            {
                // Disposing an uncommitted transaction rolls it back, and disposing the connection
                // closes it; the fields are set to null so that a second Dispose does nothing.
                tran.Dispose();
                tran = null;
            }
            if (conn != null)
            {
                conn.Dispose();
                conn = null;
            }
        }
    }
}
