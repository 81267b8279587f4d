using System;
using System.Data;
using System.IO;
using System.Threading;
using DAL;

namespace PrePay.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in in-process with db/schema.sql, points the library's DAL at it,
    /// and gives each test its own hospital ID so that tests stay independent.
    /// </summary>
    public static class Db
    {
        private static int next;

        static Db()
        {
            int port = SqlServerStandIn.Server.Start(0, Path.Combine(AppContext.BaseDirectory, "schema.sql"));
            CBase.ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=HIS;User ID=sa;Password=sa;Encrypt=false";
        }

        /// <summary>A new hospital with an operator "op" (name 操作员) and patient "P1" (name 病人).</summary>
        public static string NewHospital()
        {
            string h = "T" + Interlocked.Increment(ref next);
            Exec("insert into G_B_Worker(WorkerID,Name,HospitalID) values('op',N'操作员','" + h + "');"
                + "insert into Pat_Master_Info(PatientID,HospitalID,Name,Sex,Birthday,FeeType) values('P1','" + h + "',N'病人',N'男','1980-01-01',N'自费')");
            return h;
        }

        public static int Exec(string sql) => CBase.ExecuteNonQuery(sql);

        public static DataTable Rows(string sql) => CBase.myDataTable(sql);

        public static object Scalar(string sql) => CBase.myDataTable(sql).Rows[0][0];
    }
}
