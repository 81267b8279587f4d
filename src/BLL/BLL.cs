/*
 * Shared helpers: GetTempID gives out the next value of a per-hospital named counter kept in
 * G_Temp_ID, and DataTable2Json serialises a table with Json.NET under the table's own name.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DAL;
using Newtonsoft.Json;

namespace BLL
{
    /// <summary>
    /// 业务层公用方法
    /// </summary>
    public class BLL
    {
        /// <summary>
        /// 取医院某个命名计数器（CheckOutNo、PreFeeInvoiceNo、oBillID 等）的下一个号
        /// </summary>
        public static string GetTempID(string IDName, string HospitalID)
        {
            // The counter is incremented first, a row holding 1 is inserted only if none existed,
            // and the value is then read back, all in one batch. The first call for a name returns
            // "1" and the next returns "2". Only the final select produces a result set, so it is
            // the one that is read.
            string sql = "update G_Temp_ID set CurrentID=CurrentID+1 where IDName=@IDName and HospitalID=@HospitalID ;"
                + "if not exists (select 1 from G_Temp_ID where IDName=@IDName and HospitalID=@HospitalID) "
                + "insert into G_Temp_ID(HospitalID,IDName,CurrentID) values(@HospitalID,@IDName,1) ;"
                + "select CurrentID from G_Temp_ID where IDName=@IDName and HospitalID=@HospitalID ;";
            DataTable dt = CBase.myDataTable(sql, new SqlParameter("@IDName", IDName), new SqlParameter("@HospitalID", HospitalID));
            return dt.Rows[0][0].ToString();
        }

        /// <summary>
        /// 把表的各行转成 JSON，放在表名之下：{"表名":[{列:值,...},...]}
        /// </summary>
        public static string DataTable2Json(DataTable dt)
        {
            Dictionary<string, DataTable> root = new Dictionary<string, DataTable>();
            root.Add(dt.TableName, dt);
            return JsonConvert.SerializeObject(root);
        }
    }
}
