/*
 * Closes an operator's open prepayment records when a deduction checkout runs: it first asks
 * PrePay_NewCheckOut whether any open records exist, then checks them out under the given date.
 */
namespace AdminBLL.PrePay
{
    /// <summary>
    /// 预交金扣款结帐
    /// </summary>
    public class PrePay_CheckOut
    {
        /// <summary>
        /// 扣款结帐时一并结掉操作员的预交金，结帐日期为扣款结帐的日期 OperDate：有未结帐记录时返回预交金结帐的 "结帐号,结帐日期"，否则返回 ""
        /// </summary>
        public static string PrepayCheckOut(string OperatorNo, string OperDate, string HospitalID)
        {
            if (!PrePay_NewCheckOut.ValidCheckOut(OperatorNo, HospitalID))
            {
                return "";
            }
            return PrePay_NewCheckOut.CheckOutOperator(OperatorNo, OperDate, HospitalID);
        }
    }
}
