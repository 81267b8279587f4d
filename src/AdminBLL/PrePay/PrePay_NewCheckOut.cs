/*
 * Checks out a cashier's prepayment records: open Prepay_List rows (those without a CheckoutNo)
 * are summarised into one Prepay_Checkout row plus one Prepay_Checkout_Payment row per payment
 * type, and those rows are stamped with the new checkout number and date. Between steps the
 * summaries travel as strings: GetpcMasterInfo and GetpcPayment flatten query results, and
 * GetCheckMaster and GetCheckPayment turn those strings back into insert statements, so
 * MasterColumns fixes the field order on both sides. CheckOut writes from strings the caller
 * supplies, while CheckOutOperator stamps first and then summarises the stamped rows inside one
 * transaction. CancelCheckOut deletes both tables' rows and clears the stamps.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using DAL;

namespace AdminBLL.PrePay
{
    /// <summary>
    /// 预交金结帐：收款员未结帐的 Prepay_List 记录汇总成一条 Prepay_Checkout 及其支付方式
    /// （Prepay_Checkout_Payment），并在这些记录上打上结帐号和结帐日期
    /// </summary>
    public class PrePay_NewCheckOut
    {
        /// <summary>
        /// 汇总列：GetPrePayCheckInfo 的结果列，也是 GetpcMasterInfo 拼出、GetCheckMaster 读取的顺序
        /// </summary>
        private static readonly string[] MasterColumns = { "InvoiceNoMin", "InvoiceNoMax", "StartTime", "StopTime", "InvoiceNum", "Cost",
            "NoInvoiceNum", "NoInvoiceCost", "BlankOutNum", "RInvoiceNoMin", "RInvoiceNoMax", "RStartTime", "RStopTime", "RInvoiceNum",
            "RRefundFee", "RNoInvoiceNum", "RNoInvoiceCost" };

        /// <summary>
        /// 操作员是否有未结帐的记录
        /// </summary>
        public static bool ValidCheckOut(string operatorNo, string hospitalID)
        {
            // count(*) returns exactly one row even when nothing matches, so Rows[0] exists in
            // every case.
            string sql = "select count(*) from Prepay_List where OperatorNo=@OperatorNo and HospitalID=@HospitalID and isnull(CheckoutNo,'')=''";
            DataTable dt = CBase.myDataTable(sql, new SqlParameter("@OperatorNo", operatorNo), new SqlParameter("@HospitalID", hospitalID));
            return Convert.ToInt32(dt.Rows[0][0]) > 0;
        }

        /// <summary>
        /// 医院未结帐的记录，再加上调用者的条件
        /// </summary>
        private static string OpenRows(ArrayList al)
        {
            // Each ArrayList entry is appended verbatim after and; an entry may refer to @
            // parameters, which the caller must then supply, as OperatorRows and
            // OperatorParameters do as a pair.
            string where = " from Prepay_List where HospitalID=@HospitalID and isnull(CheckoutNo,'')=''";
            if (al != null)
            {
                foreach (object condition in al)
                {
                    where += " and " + Convert.ToString(condition);
                }
            }
            return where;
        }

        /// <summary>
        /// 结帐汇总（一行）：收费（交费、结算）与退费各自的起止收据号和时间、张数和金额、未打张数和金额，以及作废张数
        /// </summary>
        public static DataTable GetPrePayCheckInfo(ArrayList al, string HospitalID)
        {
            return CheckInfo(al, new SqlParameter("@HospitalID", HospitalID));
        }

        private static DataTable CheckInfo(ArrayList al, params SqlParameter[] parameters)
        {
            // OpenRows supplies the from and where clauses, so the aggregate covers the hospital's
            // open rows narrowed by the caller's conditions.
            return CBase.myDataTable(CheckInfoSql + OpenRows(al), parameters);
        }

        /// <summary>
        /// Returns one aggregate row. HandleType 3 counts as a refund, 1 and 5 as charges, and 9 as
        /// voided. Charge-side receipt bounds and times take every type except 3, so voided
        /// receipts fall inside InvoiceNoMin and InvoiceNoMax without being counted. Sums and
        /// counts default to 0, but min, max and time columns stay null when no row matches.
        /// InvoiceNo is converted to int, so a non-numeric receipt number makes the query fail.
        /// Example: rows of type 1 (100), 5 (50) and 3 (30) give InvoiceNum 2, Cost 150,
        /// RInvoiceNum 1 and RRefundFee 30.
        /// </summary>
        private const string CheckInfoSql = "select "
                + "'InvoiceNoMin'=min(case when HandleType<>3 then convert(int,InvoiceNo) end),"
                + "'InvoiceNoMax'=max(case when HandleType<>3 then convert(int,InvoiceNo) end),"
                + "'StartTime'=convert(varchar,min(case when HandleType<>3 then HandleDate end),120),"
                + "'StopTime'=convert(varchar,max(case when HandleType<>3 then HandleDate end),120),"
                + "'InvoiceNum'=isnull(sum(case when HandleType in (1,5) then 1 else 0 end),0),"
                + "'Cost'=isnull(sum(case when HandleType in (1,5) then Cost end),0),"
                + "'NoInvoiceNum'=isnull(sum(case when HandleType in (1,5) and PrintFlag=0 then 1 else 0 end),0),"
                + "'NoInvoiceCost'=isnull(sum(case when HandleType in (1,5) and PrintFlag=0 then Cost end),0),"
                + "'BlankOutNum'=isnull(sum(case when HandleType=9 then 1 else 0 end),0),"
                + "'RInvoiceNoMin'=min(case when HandleType=3 then convert(int,InvoiceNo) end),"
                + "'RInvoiceNoMax'=max(case when HandleType=3 then convert(int,InvoiceNo) end),"
                + "'RStartTime'=convert(varchar,min(case when HandleType=3 then HandleDate end),120),"
                + "'RStopTime'=convert(varchar,max(case when HandleType=3 then HandleDate end),120),"
                + "'RInvoiceNum'=isnull(sum(case when HandleType=3 then 1 else 0 end),0),"
                + "'RRefundFee'=isnull(sum(case when HandleType=3 then Cost end),0),"
                + "'RNoInvoiceNum'=isnull(sum(case when HandleType=3 and PrintFlag=0 then 1 else 0 end),0),"
                + "'RNoInvoiceCost'=isnull(sum(case when HandleType=3 and PrintFlag=0 then Cost end),0)";

        /// <summary>
        /// 未结帐记录（作废的除外）按支付方式汇总的金额
        /// </summary>
        public static DataTable GetPrePayPayment(ArrayList al, string hospitalID)
        {
            return Payment(al, new SqlParameter("@HospitalID", hospitalID));
        }

        private static DataTable Payment(ArrayList al, params SqlParameter[] parameters)
        {
            return CBase.myDataTable(PaymentSql(OpenRows(al)), parameters);
        }

        private static string PaymentSql(string rows)
        {
            // HandleType<9 leaves out voided rows but keeps refunds, so each payment type's Fee is
            // the plain sum of the stored Cost values, whatever their sign.
            return "select PaymentType,'Fee'=sum(Cost)" + rows + " and HandleType<9 group by PaymentType";
        }

        private static ArrayList OperatorRows()
        {
            // Narrows the rows to one operator's records handled up to @OperDate;
            // OperatorParameters supplies those two parameters together with @HospitalID for
            // OpenRows.
            return new ArrayList { "OperatorNo=@OperatorNo", "HandleDate<=@OperDate" };
        }

        private static SqlParameter[] OperatorParameters(string OperatorNo, string OperDate, string HospitalID)
        {
            return new SqlParameter[] { new SqlParameter("@HospitalID", HospitalID), new SqlParameter("@OperatorNo", OperatorNo), new SqlParameter("@OperDate", OperDate) };
        }

        /// <summary>
        /// 汇总行转成 CheckOut 所用的主表串（逗号分隔）
        /// </summary>
        public static string GetpcMasterInfo(DataRow dr)
        {
            string[] values = new string[MasterColumns.Length];
            for (int i = 0; i < MasterColumns.Length; i++)
            {
                // Values are read by name in MasterColumns order and formatted with the invariant
                // culture, so a Cost of 150.5 is written as 150.5 whatever the machine's decimal
                // separator. A DBNull becomes an empty string, which GetCheckMaster turns back
                // into SQL null.
                values[i] = Convert.ToString(dr[MasterColumns[i]], CultureInfo.InvariantCulture);
            }
            return string.Join(",", values);
        }

        /// <summary>
        /// 支付方式汇总转成 CheckOut 所用的串：支付方式,金额|支付方式,金额
        /// </summary>
        public static string GetpcPayment(DataTable dt)
        {
            string[] rows = new string[dt.Rows.Count];
            for (int i = 0; i < rows.Length; i++)
            {
                // Each row becomes PaymentType,Fee, and rows are joined with |; for example, two
                // types give A,300|B,120, and an empty table gives an empty string.
                rows[i] = dt.Rows[i]["PaymentType"] + "," + Convert.ToString(dt.Rows[i]["Fee"], CultureInfo.InvariantCulture);
            }
            return string.Join("|", rows);
        }

        /// <summary>
        /// 结帐主表插入语句
        /// </summary>
        public static string GetCheckMaster(string strcheckMaster, string checkNo, string operatorNo, string OperDate, string HospitalID)
        {
            // Fields are matched to MasterColumns by position, so the string needs at least 17
            // comma-separated fields; an empty field is written as null, not as an empty string.
            string[] fields = strcheckMaster.Split(',');
            string values = "";
            for (int i = 0; i < MasterColumns.Length; i++)
            {
                values += fields[i] == "" ? "null," : "'" + SqlText(fields[i]) + "',";
            }
            // The statement ends with ; so it can be joined with the payment inserts and the
            // stamping update into one batch.
            return "insert into Prepay_Checkout(CheckoutNo,CheckoutDate," + string.Join(",", MasterColumns) + ",OperatorNo,HospitalID) values('"
                + SqlText(checkNo) + "','" + SqlText(OperDate) + "'," + values + "'" + SqlText(operatorNo) + "','" + SqlText(HospitalID) + "') ;";
        }

        /// <summary>
        /// 结帐支付方式插入语句
        /// </summary>
        public static string GetCheckPayment(string strcheckpayment, string checkNo, string operatorNo, string OperDate, string HospitalID)
        {
            string sql = "";
            // An empty payment string yields no statements, so a checkout without payment rows
            // still gets its master row.
            if (strcheckpayment == "")
            {
                return sql;
            }
            foreach (string row in strcheckpayment.Split('|'))
            {
                // Only the first two comma-separated fields are used; operatorNo and OperDate are
                // not written to this table.
                string[] fields = row.Split(',');
                sql += "insert into Prepay_Checkout_Payment(CheckoutNo,PaymentType,Fee,HospitalID) values('" + SqlText(checkNo) + "','"
                    + SqlText(fields[0]) + "','" + SqlText(fields[1]) + "','" + SqlText(HospitalID) + "') ;";
            }
            return sql;
        }

        /// <summary>
        /// 给操作员未结帐的记录打上结帐号和结帐日期的语句
        /// </summary>
        public static string UpdatePrePayList(string checkNo, string checkDate, string operatorNo, string HospitalID)
        {
            // Stamps every open row of the operator in the hospital, with no date limit.
            return "update Prepay_List set CheckoutNo='" + SqlText(checkNo) + "',CheckoutDate='" + SqlText(checkDate) + "' where OperatorNo='"
                + SqlText(operatorNo) + "' and HospitalID='" + SqlText(HospitalID) + "' and isnull(CheckoutNo,'')='' ;";
        }

        /// <summary>
        /// 结帐：取新结帐号，在一个事务中写主表、支付方式并给记录打上结帐号；返回 "结帐号,结帐日期"
        /// </summary>
        public static string CheckOut(string strCheckMaster, string strCheckPayment, string OperatorNo, string HospitalID)
        {
            // The number is taken on its own connection, outside the transaction below, so a
            // checkout that rolls back still uses up that number.
            string checkNo = BLL.BLL.GetTempID("CheckOutNo", HospitalID);
            // The application server's clock gives the single date string that is written to the
            // master row, stamped on Prepay_List and returned to the caller.
            string checkDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The master insert, the payment inserts and the stamping update run as one batch in
            // one transaction, so a failure leaves none of them applied.
            ExecuteInTransaction("预交金结帐错误：", GetCheckMaster(strCheckMaster, checkNo, OperatorNo, checkDate, HospitalID)
                + GetCheckPayment(strCheckPayment, checkNo, OperatorNo, checkDate, HospitalID)
                + UpdatePrePayList(checkNo, checkDate, OperatorNo, HospitalID));
            return checkNo + "," + checkDate;
        }

        /// <summary>
        /// 结掉操作员全部未结帐的记录：在一个事务中先打上结帐号，再由打上这个结帐号的记录汇总出主表和支付方式，
        /// 汇总的正是打号的记录；返回 "结帐号,结帐日期"
        /// </summary>
        internal static string CheckOutOperator(string OperatorNo, string checkDate, string HospitalID)
        {
            string checkNo = BLL.BLL.GetTempID("CheckOutNo", HospitalID);
            string rows = " from Prepay_List where HospitalID=@HospitalID and CheckoutNo=@CheckoutNo";
            CBase dbo = new CBase();
            try
            {
                dbo.BeginTransaction();
                // Stamping first fixes the set of rows: the summaries below select by CheckoutNo,
                // so rows that arrive after this update are neither stamped nor counted.
                dbo.Execute(UpdatePrePayList(checkNo, checkDate, OperatorNo, HospitalID));
                // Both reads pass true so that they run on the transaction's own connection and
                // see the uncommitted stamps; a separate connection would not see them.
                DataTable info = dbo.myDataTable(CheckInfoSql + rows, true, new SqlParameter("@HospitalID", HospitalID), new SqlParameter("@CheckoutNo", checkNo));
                DataTable payment = dbo.myDataTable(PaymentSql(rows), true, new SqlParameter("@HospitalID", HospitalID), new SqlParameter("@CheckoutNo", checkNo));
                // With no open rows the aggregate still returns one row of nulls and zeros, so an
                // empty checkout row would be written; PrePay_CheckOut calls ValidCheckOut first.
                dbo.Execute(GetCheckMaster(GetpcMasterInfo(info.Rows[0]), checkNo, OperatorNo, checkDate, HospitalID)
                    + GetCheckPayment(GetpcPayment(payment), checkNo, OperatorNo, checkDate, HospitalID));
                dbo.Commit();
            }
            catch
            {
                dbo.RollBack();
                // The original exception is rethrown as it is, without the wrapping that
                // ExecuteInTransaction adds.
                throw;
            }
            finally
            {
                dbo.Dispose();
            }
            return checkNo + "," + checkDate;
        }

        /// <summary>
        /// 操作员截至 OperDate 的未结帐记录的主表串
        /// </summary>
        public static string prepayMasterByDeducCheck(string OperatorNo, string OperDate, string HospitalID)
        {
            // Summarises the operator's open rows up to OperDate without writing anything; the
            // result is in the string format GetCheckMaster reads.
            DataTable dt = CheckInfo(OperatorRows(), OperatorParameters(OperatorNo, OperDate, HospitalID));
            return GetpcMasterInfo(dt.Rows[0]);
        }

        /// <summary>
        /// 可取消结帐的天数参数，未设置时为 ""
        /// </summary>
        public static string GetCancelCheckParam(string HospitalID)
        {
            Hashtable ht = BLL.Admin.Parameter.getParameterInfo("PrePay", "取消结帐天数", HospitalID);
            // Because the query filters on this ParamName, this key is the only one that can be
            // present; when it is missing the result is an empty string.
            return ht.Contains("取消结帐天数") ? ht["取消结帐天数"].ToString() : "";
        }

        /// <summary>
        /// 结帐是否存在且尚未记帐
        /// </summary>
        public static bool ValidCancelprePay(string checkoutNo, string HospitalID)
        {
            // Uses the same untallied test as the query class: TallyDate and TallyOperator must
            // both be null or empty.
            string sql = "select count(*) from Prepay_Checkout where CheckoutNo=@CheckoutNo and HospitalID=@HospitalID and isnull(TallyDate,'')='' and isnull(TallyOperator,'')=''";
            DataTable dt = CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", checkoutNo), new SqlParameter("@HospitalID", HospitalID));
            return Convert.ToInt32(dt.Rows[0][0]) > 0;
        }

        /// <summary>
        /// 取消结帐：在一个事务中删除结帐及其支付方式，并清除记录上的结帐号；checkdate 为空时不按日期过滤
        /// </summary>
        public static string CancelCheckOut(string checkNo, string checkdate, string Operator, string HospitalID)
        {
            // A non-empty checkdate filters only the master delete; the payment delete and the
            // clearing of stamps still match by checkout number alone.
            string sql = "delete from Prepay_Checkout where CheckoutNo=@CheckoutNo and HospitalID=@HospitalID" + (checkdate == "" ? "" : " and CheckoutDate=@CheckoutDate") + " ;"
                + "delete from Prepay_Checkout_Payment where CheckoutNo=@CheckoutNo and HospitalID=@HospitalID ;"
                + "update Prepay_List set CheckoutNo=null,CheckoutDate=null where CheckoutNo=@CheckoutNo and HospitalID=@HospitalID ;";
            // @CheckoutDate is supplied even when the SQL text does not use it.
            ExecuteInTransaction("取消预交金结帐错误：", sql, new SqlParameter("@CheckoutNo", checkNo), new SqlParameter("@HospitalID", HospitalID),
                new SqlParameter("@CheckoutDate", checkdate));
            // Success returns "1"; any failure arrives as an ApplicationException instead of a
            // different return value.
            return "1";
        }

        /// <summary>
        /// 在一个事务中执行，出错时回滚并抛出带提示的异常
        /// </summary>
        private static void ExecuteInTransaction(string error, string sql, params SqlParameter[] parameters)
        {
            CBase dbo = new CBase();
            try
            {
                dbo.BeginTransaction();
                dbo.Execute(sql, parameters);
                dbo.Commit();
            }
            catch (Exception ex)
            {
                dbo.RollBack();
                // The new message joins the given prefix, the error text and the inner exception's
                // text, and the caught exception is kept as the InnerException of the new one.
                throw new ApplicationException("中科友情提示：" + error + ex.Message + ex.InnerException + "$\n" + ex.InnerException, ex);
            }
            finally
            {
                dbo.Dispose();
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(string value)
        {
            // Doubles single quotes so that values can sit inside '...' literals; null passes
            // through, and concatenating null yields the empty literal ''.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
