/*
 * Records an outpatient insurance settlement as one row of Insur_oBill through a CBase the caller
 * already holds, so the insert commits or rolls back together with the caller's transaction;
 * nothing is sent to the insurer's system.
 */
using System.Data.SqlClient;
using DAL;

namespace AdminBLL.InsInt
{
    /// <summary>
    /// 保险接口收费。保险方的系统不属于本项目，这里只记录结算信息，不向外发送。
    /// </summary>
    public class Insur_Fee
    {
        /// <summary>
        /// 在调用者的事务中记录门诊收费的保险结算；返回 ""，调用者将其并入批处理
        /// </summary>
        public static string InsuroBill(CBase dbo, string InsurXml, string PatXml, string RollBack, string InsurType, string Flag, string FeeDate, string OperatorNo, string HospitalID, string Source, string ItemList)
        {
            // Every value, including the XML and item-list text, is passed as a SqlParameter
            // rather than spliced into the SQL; the RollBack argument is stored in the column
            // RollBackText.
            dbo.Execute("insert into Insur_oBill(InsurType,Flag,FeeDate,OperatorNo,Source,InsurXml,PatXml,RollBackText,ItemList,HospitalID) "
                + "values(@InsurType,@Flag,@FeeDate,@OperatorNo,@Source,@InsurXml,@PatXml,@RollBackText,@ItemList,@HospitalID)",
                new SqlParameter("@InsurType", InsurType), new SqlParameter("@Flag", Flag), new SqlParameter("@FeeDate", FeeDate),
                new SqlParameter("@OperatorNo", OperatorNo), new SqlParameter("@Source", Source), new SqlParameter("@InsurXml", InsurXml),
                new SqlParameter("@PatXml", PatXml), new SqlParameter("@RollBackText", RollBack), new SqlParameter("@ItemList", ItemList),
                new SqlParameter("@HospitalID", HospitalID));
            return "";
        }
    }
}
