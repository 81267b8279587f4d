/*
 * Builds SQL INSERT statements from a Hashtable whose keys are column names and whose values are
 * the row's values. InsertTableSQL returns the statement as text with each value written as a
 * literal by SqlLiteral. InsertTable binds the values as @p0, @p1 and so on, runs the statement
 * through CBase.ExecuteNonQuery, and returns true when the count it gets back is above zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;

namespace DAL
{
    /// <summary>
    /// 按 Hashtable（键为列名）生成插入语句
    /// </summary>
    public class DataOper
    {
        /// <summary>
        /// 返回插入语句文本，值已转义，供调用者拼入批处理
        /// </summary>
        public static string InsertTableSQL(string TableName, Hashtable ht)
        {
            string columns = "";
            string values = "";
            // Hashtable order is not defined, but each key and its value are appended in the same
            // pass, so they stay lined up.
            foreach (DictionaryEntry de in ht)
            {
                columns += (columns == "" ? "" : ",") + de.Key;
                values += (values == "" ? "" : ",") + SqlLiteral(de.Value);
            }
            return "insert into " + TableName + "(" + columns + ") values(" + values + ")";
        }

        /// <summary>
        /// 执行插入（值作为参数传递），插入成功返回 true
        /// </summary>
        public static bool InsertTable(string TableName, Hashtable ht)
        {
            string columns = "";
            string values = "";
            List<SqlParameter> parameters = new List<SqlParameter>();
            foreach (DictionaryEntry de in ht)
            {
                // The name comes from the list's size before the add, so a two-entry table gives
                // @p0 and @p1; a null value is sent as DBNull.
                string name = "@p" + parameters.Count;
                columns += (columns == "" ? "" : ",") + de.Key;
                values += (values == "" ? "" : ",") + name;
                parameters.Add(new SqlParameter(name, de.Value ?? DBNull.Value));
            }
            string sql = "insert into " + TableName + "(" + columns + ") values(" + values + ")";
            return CBase.ExecuteNonQuery(sql, parameters.ToArray()) > 0;
        }

        private static string SqlLiteral(object value)
        {
            if (value == null || value is DBNull)
            {
                return "null";
            }
            if (value is string)
            {
                // Single quotes are doubled, so it's becomes 'it''s'.
                return "'" + ((string)value).Replace("'", "''") + "'";
            }
            if (value is DateTime)
            {
                return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") + "'";
            }
            // The invariant culture keeps the decimal point as '.' whatever the thread culture is.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
