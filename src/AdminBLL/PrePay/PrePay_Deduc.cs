/*
 * Gathers a patient's prepayment figures from BLL.Prepay.PrePay_Deduc into one Hashtable keyed by
 * figure name. LeftFee is computed here as total prepaid minus total deducted, and SumiBillPrePay
 * takes no part in it; for example, 800 prepaid and 300 deducted give a LeftFee of 500.
 */
using System.Collections;

namespace AdminBLL.PrePay
{
    /// <summary>
    /// 预交金扣费
    /// </summary>
    public class PrePay_Deduc
    {
        /// <summary>
        /// 病人预交金总额、已扣总额、未收费费用，以及余额（预交金总额减已扣总额）
        /// </summary>
        public static Hashtable GetPatientDeducFee(string PatientID, string HospitalID)
        {
            double prePay = BLL.Prepay.PrePay_Deduc.GetSumPrePay(PatientID, HospitalID);
            double deduc = BLL.Prepay.PrePay_Deduc.GetSumoBillPreDedu(PatientID, HospitalID);
            Hashtable ht = new Hashtable();
            ht.Add("SumPrePay", prePay);
            ht.Add("SumoBillPreDedu", deduc);
            ht.Add("SumiBillPrePay", BLL.Prepay.PrePay_Deduc.GetSumiBillPrePay(PatientID, HospitalID));
            ht.Add("LeftFee", prePay - deduc);
            return ht;
        }
    }
}
