using DAL;

namespace AdminBLL.InsInt
{
    /// <summary>
    /// 保险接口收费。保险方的系统不属于本项目，这里只记录结算信息，不向外发送。
    /// </summary>
    public class Insur_Fee
    {
        /// <summary>
        /// 返回记录门诊收费保险结算的插入语句，由调用者并入其事务中的批处理
        /// </summary>
        public static string InsuroBill(CBase dbo, string InsurXml, string PatXml, string RollBack, string InsurType, string Flag, string FeeDate, string OperatorNo, string HospitalID, string Source, string ItemList)
        {
            return "insert into Insur_oBill(InsurType,Flag,FeeDate,OperatorNo,Source,InsurXml,PatXml,RollBackText,ItemList,HospitalID) values('"
                + SqlText(InsurType) + "','" + SqlText(Flag) + "','" + SqlText(FeeDate) + "','" + SqlText(OperatorNo) + "','" + SqlText(Source) + "','"
                + SqlText(InsurXml) + "','" + SqlText(PatXml) + "','" + SqlText(RollBack) + "','" + SqlText(ItemList) + "','" + SqlText(HospitalID) + "') ;";
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
