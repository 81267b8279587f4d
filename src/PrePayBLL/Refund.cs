/*
 * Holds one patient's row of the prepayment refund summary: name, total refunded and
 * hospitalization cost. PrePay_PatList.GetRefundInfosBySql creates and fills these objects.
 */
using DAL;
using BLL;
using AdminBLL;

namespace PrePayBLL
{
    /// <summary>
    /// 退预缴费实体类
    /// </summary>
    public class Refund
    {
        private string patName;
        /// <summary>
        /// Stays 0 when the summary column is NULL.
        /// </summary>
        private decimal refundFee;
        private decimal costFee;

        public string PatName
        {
            get { return patName; }
            set { patName = value; }
        }

        public decimal RefundFee
        {
            get { return refundFee; }
            set { refundFee = value; }
        }

        public decimal CostFee
        {
            get { return costFee; }
            set { costFee = value; }
        }

    }
}
