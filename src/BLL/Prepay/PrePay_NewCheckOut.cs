/*
 * Runs prepaid-deposit cash-up (checkout) for an operator: checking, performing, cancelling and
 * reporting checkouts. Most methods pass straight through to AdminBLL.PrePay.PrePay_NewCheckOut
 * with the same arguments. Four build their own SQL and run it through CBase.myDataTable. These
 * read a checkout's master row, its payment totals with a grand-total row, the operator's latest
 * untallied checkout within the cancel window, and a pivot with one column per payment type.
 * GetLastCheckOutNo depends on GetCancelCheckParam for that window.
 */
using System;
using System.Collections;
using System.Data;
using DAL;

namespace BLL.Prepay
{
    /// <summary>
    /// Static wrapper; it holds no state between calls.
    /// </summary>
    public class PrePay_NewCheckOut
    {

        #region 预结算零打

        /// <summary>
        /// 判断操作员是否有结帐未结算票据
        /// </summary>
        /// <param name="operatorNo"></param>
        /// <param name="hospitalID"></param>
        /// <returns></returns>
        public static Boolean ValidCheckOut(string operatorNo, string hospitalID)
        {
            // Delegates to AdminBLL for the check of whether the operator still has checked-out
            // but unsettled bills.
            return AdminBLL.PrePay.PrePay_NewCheckOut.ValidCheckOut(operatorNo,hospitalID);
        }

        /// <summary>
        /// 获取预算信息
        /// </summary>
        /// <param name="al"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static System.Data.DataTable GetPrePayCheckInfo(ArrayList al, string HospitalID)
        {
            return AdminBLL.PrePay.PrePay_NewCheckOut.GetPrePayCheckInfo(al, HospitalID);
        }

        /// <summary>
        /// 获取预交金打印支付
        /// </summary>
        /// <param name="al"></param>
        /// <param name="hospitalID"></param>
        /// <returns></returns>
        public static System.Data.DataTable GetPrePayPayment(ArrayList al, string hospitalID)
        {
           return AdminBLL.PrePay.PrePay_NewCheckOut.GetPrePayPayment(al, hospitalID);
        }

        /// <summary>
        ///通过结帐序号获取 预交金结帐信息主表数据
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataTable GetCheckOutMasterInfoByNo(string checkNo, string HospitalID)
        {
            // Labels each column with a display name. The operator name comes from a correlated
            // lookup in G_B_Worker. The deposit total sums Cost of Prepay_List rows on this
            // checkout that have a non-empty PatInvoiceNo and HandleType below 9, with 0.00 when
            // none match. An unknown checkout number yields an empty table.
            string strsql = @"select '结帐号'=CheckoutNo,'结帐日期'=convert(varchar,CheckoutDate, 120),'最小发票号'=InvoiceNoMin,'最大发票号'=InvoiceNoMax,'最早时间'=convert(varchar,StartTime, 120),'最晚时间'=convert(varchar,StopTime, 120),
            '发票张数'=InvoiceNum,'总收入'=Cost,'未打发票张数'=NoInvoiceNum,'未打发票费用'=NoInvoiceCost,'作废发票张数'=BlankOutNum,'回收最小发票号'=RInvoiceNoMin,'回收最大发票号'=RInvoiceNoMax,
            '回收最早时间'=RStartTime,'回收最晚时间'=RStopTime,'退费发票张数'=RInvoiceNum,'退费总额'=RRefundFee,'回收未打发票张数'=RNoInvoiceNum,'回收未打发票费用'=RNoInvoiceCost,
            '结帐员帐号'=OperatorNo,'结帐员姓名'=(select Name from G_B_Worker g where g.WorkerID=OperatorNo and g.HospitalID='" + SqlText(HospitalID) + "'),"
            + @"'押金总支出'=isnull((select sum(Cost) from Prepay_List where checkoutNo='" + SqlText(checkNo)
            + "' and isnull(PatInvoiceNo,'')<>'' and HandleType<9 and HospitalID='" + SqlText(HospitalID) + @"'),0.00)
            from Prepay_Checkout where CheckoutNo='" + SqlText(checkNo) + "' and HospitalID='" + SqlText(HospitalID) + "' ;";

            System.Data.DataTable dt = CBase.myDataTable(strsql);
            return dt;
        }

        /// <summary>
        /// 通过结帐序号获取 预交金结帐信息详细数据
        /// </summary>
        /// <param name="al"></param>
        /// <returns></returns>
        public static System.Data.DataTable GetCheckOutPaymentInfoByNo(string checkoutNo, string HospitalID)
        {
            // WITH ROLLUP adds one summary row where grouping(PaymentType)=1. It is given the
            // total label, and ordering by grouping puts it last. Cash 100 and card 50 give rows
            // of 100, 50 and 150.
            string strsql = @"select '支付方式'=case when grouping(PaymentType)=1 then '合计' else PaymentType end,'数额'=sum(Fee) from Prepay_Checkout_Payment "
                        + "where checkoutno='" + SqlText(checkoutNo) + "' and HospitalID='" + SqlText(HospitalID) + "' group by PaymentType with rollup order by grouping(PaymentType) ;";

            System.Data.DataTable dt = CBase.myDataTable(strsql);
            return dt;
        }


        /// <summary>
        /// 预交金结帐方法
        /// </summary>
        /// <param name="strCheckMaster"></param>
        /// <param name="strCheckPayment"></param>
        /// <param name="OperatorNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string CheckOut(string strCheckMaster, string strCheckPayment, string OperatorNo, string HospitalID)
        {
            // The master and payment strings are passed through unparsed; their format is defined
            // in AdminBLL.
            return AdminBLL.PrePay.PrePay_NewCheckOut.CheckOut(strCheckMaster, strCheckPayment, OperatorNo, HospitalID);
        }

        /// <summary>
        /// 根据生成的验证码更新预交金明细
        /// </summary>
        /// <param name="checkNo"></param>
        /// <param name="checkDate"></param>
        /// <param name="operatorNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string UpdatePrePayList(string checkNo, string checkDate, string operatorNo, string HospitalID)
        {
            return AdminBLL.PrePay.PrePay_NewCheckOut.UpdatePrePayList(checkNo, checkDate, operatorNo, HospitalID);
        }

        /// <summary>
        ///预交金结帐信息(主表)
        /// </summary>
        /// <param name="strcheckMaster"></param>
        /// <param name="checkNo"></param>
        /// <param name="operatorNo"></param>
        /// <param name="OperDate"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string GetCheckMaster(string strcheckMaster, string checkNo, string operatorNo, string OperDate, string HospitalID)
        {
            return AdminBLL.PrePay.PrePay_NewCheckOut.GetCheckMaster(strcheckMaster, checkNo, operatorNo, OperDate, HospitalID);
        }

        /// <summary>
        /// 预交金结帐信息(支付方式数额)
        /// </summary>
        /// <param name="strcheckpayment"></param>
        /// <param name="checkNo"></param>
        /// <param name="operatorNo"></param>
        /// <param name="OperDate"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string GetCheckPayment(string strcheckpayment, string checkNo, string operatorNo, string OperDate, string HospitalID)
        {
            return AdminBLL.PrePay.PrePay_NewCheckOut.GetCheckPayment(strcheckpayment, checkNo, operatorNo, OperDate, HospitalID);
        }

        /// <summary>
        /// 获取预交金当前操作员最后一次结账记录
        /// </summary>
        /// <param name="operatorNo"></param>
        /// <returns></returns>
        public static string GetLastCheckOutNo(string operatorNo, string hospitalID)
        {
            // The cancel-days setting limits how far back a checkout can still be found for
            // cancelling.
            string strCancelDays = GetCancelCheckParam(hospitalID);
            string strOperBeginDate = "";
            string strOperEndDate = "";

            // Only checkouts with no tally date and no tally operator qualify, so checkouts
            // already tallied are never returned.
            string strsql = @"select top 1 CheckoutNo from Prepay_Checkout where OperatorNo='"
                        + SqlText(operatorNo) + "' and HospitalID='" + SqlText(hospitalID) + @"' and isnull(TallyDate,'')='' and isnull(TallyOperator,'')=''  ";

            // An empty value or -1 turns off the time window, and the newest untallied checkout is
            // taken whatever its age.
            if (strCancelDays == "" || strCancelDays == "-1")
            {
                strsql += " order by CheckoutDate desc ;";
            }
            else
            {

                strOperEndDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                strOperBeginDate = DateTime.Now.AddDays(-Convert.ToDouble(strCancelDays)).ToString("yyyy-MM-dd HH:mm:ss");

                strsql += " and CheckoutDate >= '" + strOperBeginDate + "' and CheckoutDate <= '" + strOperEndDate + "' order by CheckoutDate desc ;";
            }


            DataTable dt = CBase.myDataTable(strsql);
            if (dt.Rows.Count == 0)
            {
                // An empty string tells the caller that no checkout qualifies.
                return "";
            }
            else
            {
                return dt.Rows[0][0].ToString().Trim();
            }
        }

        /// <summary>
        /// 取消结帐天数
        /// </summary>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string GetCancelCheckParam(string HospitalID)
        {
            return AdminBLL.PrePay.PrePay_NewCheckOut.GetCancelCheckParam(HospitalID);
        }

        /// <summary>
        /// 取消结帐
        /// </summary>
        /// <param name="checkNo"></param>
        /// <param name="checkdate"></param>
        /// <param name="Operator"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string CancelCheckOut(string checkNo, string checkdate, string Operator, string HospitalID)
        {
            return AdminBLL.PrePay.PrePay_NewCheckOut.CancelCheckOut(checkNo, checkdate, Operator, HospitalID);
        }

        /// <summary>
        /// Delegates to AdminBLL, passing the operator, date and hospital unchanged.
        /// </summary>
        public static string prepayMasterByDeducCheck(string OperatorNo, string OperDate, string HospitalID)
        {
            return AdminBLL.PrePay.PrePay_NewCheckOut.prepayMasterByDeducCheck(OperatorNo, OperDate, HospitalID);
        }
           

        /// <summary>
        /// 预交金结账报表主表数据 
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public static string GetpcMasterInfo(DataRow dr)
        {
            return AdminBLL.PrePay.PrePay_NewCheckOut.GetpcMasterInfo(dr);
        }

        /// <summary>
        /// 获取预交金收费方式
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string GetpcPayment(DataTable dt)
        {
            return AdminBLL.PrePay.PrePay_NewCheckOut.GetpcPayment(dt);
        }

        /// <summary>
        /// 查询当前操作人是否做了预存款取消结账（是否可以进行获取发票信息撤销操作）
        /// </summary>
        /// <param name="checkoutNo"></param>
        /// <returns></returns>
        public static bool ValidCancelprePay(string checkoutNo,string HospitalID)
        {
           // Delegates to AdminBLL for the check of whether this checkout's cancellation allows
           // invoice information to be withdrawn.
           return AdminBLL.PrePay.PrePay_NewCheckOut.ValidCancelprePay(checkoutNo,HospitalID);
        }

        /// <summary>
        /// 通过结帐号查询动态列支付方式明细
        /// </summary>
        /// <param name="checkoutNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static DataTable GetCheckOutPaymentInfoByNo_Dynamic(string checkoutNo, string HospitalID)
        {
            // Builds one SUM column for each distinct payment type defined for the hospital, so
            // types with no payments show 0.00. With no GROUP BY the result is one row. SUBSTRING
            // from 0 with length LEN returns LEN-1 characters, which drops the trailing comma, so
            // 'select a,' (9) becomes 'select a'. The checkout number and hospital are escaped
            // twice because they sit in a literal nested inside the @sql string literal.
            string strsql = @"declare @sql varchar(8000);
                            set @sql = 'select '
                            select @sql = @sql + 'sum(case PaymentType when '''+PaymentType+''' then Fee else 0.00 end) as '''+PaymentType+'''' + ','
                            from (select distinct PaymentType from  G_B_payment_type where hospitalid='" + SqlText(HospitalID) + @"') as a ;
                            set @sql = substring(@sql,0,len(@sql))
                            select @sql = @sql + ' from 
                            (
                                select PaymentType,Fee,HospitalID from Prepay_Checkout_Payment where checkoutNo=''" + SqlText(SqlText(checkoutNo)) + "'' and HospitalID=''" + SqlText(SqlText(HospitalID)) + @"''
                            ) temp' ;  exec(@sql);";

            System.Data.DataTable dt = CBase.myDataTable(strsql);
            return dt;
        }
        #endregion

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Doubles each single quote for use inside a T-SQL literal; nested literals need the
            // call applied once per level.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
