/*
 * Computes a hospital's next negative prepaid-deposit receipt number from Prepay_List through the
 * DAL's CBase query helpers.
 */
using System.Data;
using System.Data.SqlClient;
using DAL;

namespace AdminBLL.PrePay
{
    /// <summary>
    /// 预交金模块
    /// </summary>
    public class PrePay_Main
    {
        /// <summary>
        /// 预交金内部收据号：医院已用的最小负号减一，没有负号时为 -1，与票据本的正号分开；调用者由它再往下数。
        /// Flag 为 true 时在 dbo 的事务中读取，否则另开连接（dbo 可为 null）。
        /// </summary>
        public static string GetPrePayInovoiceNo(CBase dbo, string HospitalID, bool Flag)
        {
            // Example: with stored receipts -1 and -3, min is -3, giving -4.
            string sql = "select isnull(min(convert(int,InvoiceNo)),0)-1 from Prepay_List where HospitalID=@HospitalID and convert(int,InvoiceNo)<0";
            SqlParameter parameter = new SqlParameter("@HospitalID", HospitalID);
            DataTable dt = Flag ? dbo.myDataTable(sql, true, parameter) : CBase.myDataTable(sql, parameter);
            // An aggregate with no GROUP BY always returns one row, so Rows[0] exists.
            return dt.Rows[0][0].ToString();
        }
    }
}
