/*
 * Holds one patient's row of the prepayment collection summary: name, total collected and
 * hospitalization cost. PrePay_PatList.GetCollectInfosBySql creates and fills these objects.
 */
using DAL;
using BLL;
using AdminBLL;

namespace PrePayBLL
{
    /// <summary>
    /// 收预交金实体类
    /// </summary>
    public class Collect
    {
        private string patName;
        /// <summary>
        /// Stays 0 when the summary column is NULL.
        /// </summary>
        private decimal collectFee;
        private decimal costFee;

        public string PatName
        {
            get { return patName; }
            set { patName = value; }
        }

        public decimal CollectFee
        {
            get { return collectFee; }
            set { collectFee = value; }
        }

        public decimal CostFee
        {
            get { return costFee; }
            set { costFee = value; }
        }



    }
}
