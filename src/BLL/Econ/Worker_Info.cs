/*
 * Gives out the operator's next printed receipt number for one invoice type from G_Worker_Invoice.
 */
using System.Data;
using System.Data.SqlClient;
using DAL;

namespace BLL.Econ
{
    /// <summary>
    /// 操作员信息
    /// </summary>
    public class Worker_Info
    {
        /// <summary>
        /// 从操作员该类票据本取下一个打印票据号并前移；票据已用完或没有票据本时返回 ""
        /// </summary>
        public static string getInvoiceNo(string OperatorNo, string HospitalID, string InvoiceType)
        {
            // CurrentNo is read only while it has not passed EndNo, then advanced by one, using
            // the value read as a guard. With no usable book, @no stays null and the method
            // returns "". Example: CurrentNo 1001 with EndNo 1100 returns "1001" and leaves 1002.
            string sql = "declare @no int ;"
                + "select @no=CurrentNo from G_Worker_Invoice where WorkerID=@WorkerID and HospitalID=@HospitalID and InvoiceType=@InvoiceType and CurrentNo<=EndNo ;"
                + "update G_Worker_Invoice set CurrentNo=CurrentNo+1 where WorkerID=@WorkerID and HospitalID=@HospitalID and InvoiceType=@InvoiceType and CurrentNo=@no ;"
                + "select @no ;";
            DataTable dt = CBase.myDataTable(sql, new SqlParameter("@WorkerID", OperatorNo), new SqlParameter("@HospitalID", HospitalID),
                new SqlParameter("@InvoiceType", InvoiceType));
            return dt.Rows[0][0].ToString();
        }
    }
}
