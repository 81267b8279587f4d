/*
 * Queries for the prepayment side of checkout. Receipt numbers and receipt-detail columns come
 * from Prepay_list, filtered by condition strings the caller passes to DBSelect. The latest
 * untallied checkout number comes from Prepay_Checkout. The four Get_CheckOutNo variants share one
 * private query and differ only in the date window they append.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using DAL;

namespace AdminBLL.PrePay
{
    /// <summary>
    /// 【结账】之【预交金】查询
    /// </summary>
    public class PrePay_CheckOut_Query
    {
        /// <summary>
        /// 符合条件的预交金记录的收据号（供 InsertCheckOut 打上结账号）
        /// </summary>
        public static DataSet Get_CheckOutNo_FromPrepay_list(ArrayList AL)
        {
            string[] strTable = { " Prepay_list " };
            string[] strInfo = { " InvoiceNo AS UpInvoiceNo " };
            // AL entries are SQL fragments joined with and; no order is passed, so rows come back
            // in whatever order the server returns them.
            return BLL.DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
        }

        /// <summary>
        /// 操作员最近一次未记帐的预交金结账号
        /// </summary>
        public static string Get_CheckOutNo(string oPID, string hID)
        {
            return LatestCheckOutNo("", oPID, hID, null, null);
        }

        /// <summary>
        /// 操作员 checkDate1 之后最近一次未记帐的预交金结账号
        /// </summary>
        public static string Get_CheckOutNo(string oPID, string hID, string checkDate1)
        {
            return LatestCheckOutNo(" and CheckoutDate>=@Date1", oPID, hID, checkDate1, null);
        }

        /// <summary>
        /// 操作员 checkDate1 至 checkDate2 之间最近一次未记帐的预交金结账号
        /// </summary>
        public static string Get_CheckOutNo(string oPID, string hID, string checkDate1, string checkDate2)
        {
            return LatestCheckOutNo(" and CheckoutDate>=@Date1 and CheckoutDate<=@Date2", oPID, hID, checkDate1, checkDate2);
        }

        /// <summary>
        /// 操作员 CurrentTime 之前一天内最近一次未记帐的预交金结账号
        /// </summary>
        public static string Get_CheckOutNo_Setting(string oPID, string hID, DateTime CurrentTime)
        {
            // The window is open at the start and closed at the end: with CurrentTime at 14:00, a
            // checkout at exactly 14:00 the previous day is excluded, and one at 14:00 today is
            // included.
            return LatestCheckOutNo(" and CheckoutDate>@Date1 and CheckoutDate<=@Date2", oPID, hID, CurrentTime.AddDays(-1), CurrentTime);
        }

        private static string LatestCheckOutNo(string timeCondition, string oPID, string hID, object date1, object date2)
        {
            // A checkout counts as untallied only when TallyDate and TallyOperator are both null
            // or empty; top 1 with CheckoutDate descending picks the newest one.
            string sql = "select top 1 CheckoutNo from Prepay_Checkout where OperatorNo=@OperatorNo and HospitalID=@HospitalID"
                + " and isnull(TallyDate,'')='' and isnull(TallyOperator,'')=''" + timeCondition + " order by CheckoutDate desc";
            // @Date1 and @Date2 are sent on every call, as DBNull when unused, so the appended
            // condition text alone decides which of them applies.
            DataTable dt = CBase.myDataTable(sql, new SqlParameter("@OperatorNo", oPID), new SqlParameter("@HospitalID", hID),
                new SqlParameter("@Date1", date1 ?? DBNull.Value), new SqlParameter("@Date2", date2 ?? DBNull.Value));
            // When nothing matches, the result is an empty string, not null.
            return dt.Rows.Count == 0 ? "" : dt.Rows[0][0].ToString();
        }

        /// <summary>
        /// 符合条件的预交金记录的收据明细（结账单用）
        /// </summary>
        public static DataSet GetData_Prepay_List_InvoiceInfoOrDeductionInfo_New(ArrayList AL)
        {
            string[] strTable = { " Prepay_list " };
            string[] strInfo = { GetData_Prepay_List_InvoiceInfoOrDeductionInfo_New_SQL() };
            return BLL.DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
        }

        /// <summary>
        /// 收据明细的列：收据号、操作类型、金额、支付方式、操作时间、操作员
        /// </summary>
        public static string GetData_Prepay_List_InvoiceInfoOrDeductionInfo_New_SQL()
        {
            string strSQL = " '收据号'=InvoiceNo,";
            // HandleType 1 shows as payment, 3 as refund, 5 as settlement and 9 as voided; any
            // other code leaves 操作类型 null.
            strSQL += " '操作类型'=( Case HandleType when '1' then '交费' when '3' then '退费' when '5' then '结算' when '9' then '作废' end ),";
            strSQL += " '金额'=Cost,";
            strSQL += " '支付方式'=PaymentType,";
            strSQL += " '操作时间'=HandleDate,";
            // The operator's name comes from a per-row subquery on G_B_Worker, matched on both
            // worker ID and hospital; a row with no matching worker shows null.
            strSQL += " '操作员'=(SELECT top 1 G_B_Worker.Name FROM G_B_Worker WHERE G_B_Worker.WorkerID=Prepay_list.OperatorNo And G_B_Worker.HospitalID=Prepay_list.HospitalID) ";
            return strSQL;
        }
    }
}
