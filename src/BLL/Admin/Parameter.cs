/*
 * Reads one module's G_Parameter rows for a hospital into a Hashtable mapping parameter name to
 * value, optionally narrowed to a single name.
 */
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using DAL;

namespace BLL.Admin
{
    /// <summary>
    /// 系统参数
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// 取医院某模块的参数（参数名为空时取该模块全部参数），键为参数名，值为参数值
        /// </summary>
        public static Hashtable getParameterInfo(string ModuleID, string ParamName, string HospitalID)
        {
            string sql = "select ParamName,ParamValue from G_Parameter where ModuleID=@ModuleID and HospitalID=@HospitalID";
            // An empty ParamName returns every parameter of the module; @ParamName is still sent
            // but the SQL does not use it.
            if (ParamName != "")
            {
                sql += " and ParamName=@ParamName";
            }
            DataTable dt = CBase.myDataTable(sql, new SqlParameter("@ModuleID", ModuleID), new SqlParameter("@HospitalID", HospitalID),
                new SqlParameter("@ParamName", ParamName));
            Hashtable ht = new Hashtable();
            foreach (DataRow dr in dt.Rows)
            {
                // Uses indexer assignment instead of Add, so a repeated ParamName keeps the last
                // row read instead of throwing.
                ht[dr["ParamName"].ToString()] = dr["ParamValue"].ToString();
            }
            return ht;
        }
    }
}
