/*
 * Closes out an operator's not-yet-checked-out prepaid deduction settlements into one checkout
 * record, reverses such a checkout, and runs the queries that supply and report its figures.
 * CheckOut works inside one transaction. It collects the operator's unchecked settlement invoice
 * numbers and stamps them with a new checkout number and time. It then inserts master,
 * per-accounting-class detail and per-payment-type rows parsed from comma and pipe delimited
 * strings. Only after that commit does it run the separate prepay checkout and write that
 * checkout's number back onto the master. CancelCheckOut clears the same tables in one transaction
 * and then cancels the linked prepay checkout. The read queries filter by operator or checkout
 * number plus HospitalID, and the dynamic-SQL ones quote embedded values twice.
 */
namespace BLL.Prepay
{
    using DAL;
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;

    /// <summary>
    /// The class has no fields, so nothing is kept between calls except what is written to the
    /// database; each write path opens and disposes its own CBase.
    /// </summary>
    public class PrePay_CheckOut
    {
        /// <summary>
        /// Reverses a deduction checkout in two separate stages and returns "1" when both get
        /// through; an exception from either stage is rethrown wrapped in an ApplicationException.
        /// </summary>
        public static string CancelCheckOut(string checkNo, string checkdate, string prepaycheckNo, string Operator, string HospitalID)
        {
            // All five statements go out as one batch sharing the same three parameters, so they
            // commit or roll back together.
            StringBuilder sb = new StringBuilder();
            // The master is matched on number, date and hospital, so checkdate must equal the
            // stored CheckoutDate exactly or the master row is not deleted.
            sb.Append("delete from Prepay_Deduction_Checkout_Master where CheckoutNo=@CheckoutNo and CheckoutDate=@CheckoutDate and HospitalID=@HospitalID ;");
            // Detail and payment rows are matched on CheckoutNo and HospitalID only, so they are
            // removed even when the date given does not match the master.
            sb.Append("delete from Prepay_Deduction_Checkout_Detail where CheckoutNo=@CheckoutNo and HospitalID=@HospitalID ;");
            sb.Append("delete from Prepay_Deduction_Checkout_Payment where CheckoutNo=@CheckoutNo and HospitalID=@HospitalID ;");
            // Setting CheckoutNo and CheckoutDate back to null returns these settlements to the
            // unchecked pool that GetSettleInvoiceNo, GetPrepayCheckInfo and the other
            // per-operator queries select with isnull(...,'')=''.
            sb.Append("update Prepay_Deduction_Settle_Master set CheckoutNo=null,CheckoutDate=null where CheckoutNo=@CheckoutNo and CheckoutDate=@CheckoutDate and HospitalID=@HospitalID ;");
            sb.Append("update obill_Invoice set CheckoutNo=null,CheckoutDate=null where CheckoutNo=@CheckoutNo and CheckoutDate=@CheckoutDate and HospitalID=@HospitalID ;");
            CBase dbo = new CBase();
            try
            {
                dbo.BeginTransaction();
                dbo.Execute(sb.ToString(), new SqlParameter("@CheckoutNo", checkNo), new SqlParameter("@CheckoutDate", checkdate), new SqlParameter("@HospitalID", HospitalID));
                dbo.Commit();
            }
            catch (Exception ex)
            {
                // Rollback runs before the wrap so no partial delete survives; finally then
                // disposes the connection on both paths.
                dbo.RollBack();
                throw new ApplicationException("中科友情提示：取消预交金扣款结帐错误：" + ex.Message + ex.InnerException + "$\n" + ex.InnerException, ex);
            }
            finally
            {
                dbo.Dispose();
            }
            // This stage runs after the commit above, so if the prepay cancel throws, the
            // deduction checkout is already gone and stays gone.
            try
            {
                // An empty prepaycheckNo means no prepay checkout is linked, so only the deduction
                // side is undone.
                if (prepaycheckNo != "")
                {
                    // When ValidCancelprePay returns false the prepay checkout is left in place
                    // without any error, and the method still returns "1".
                    bool canCancel = PrePay_NewCheckOut.ValidCancelprePay(prepaycheckNo, HospitalID);
                    if (canCancel)
                    {
                        PrePay_NewCheckOut.CancelCheckOut(prepaycheckNo, "", Operator, HospitalID);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ex.Message + ex.InnerException + "$\n" + ex.InnerException, ex);
            }
            return "1";
        }

        /// <summary>
        /// Creates a deduction checkout and then the matching prepay checkout, returning
        /// "checkNo,checkDate|prepayResult". For example, "D001,2000-01-01 08:00:00|" is returned
        /// when the prepay step gives back an empty string.
        /// </summary>
        public static string CheckOut(string strCheckMaster, string strCheckDetail, string strCheckPayment, string OperatorNo, string HospitalID)
        {
            string sql = "";
            string checkNo = "";
            // The same timestamp string is written to the settlement, invoice and master rows and
            // passed to the prepay checkout, so every stamp from one run matches; CancelCheckOut
            // later needs this exact value.
            string checkDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            CBase dbo = new CBase();
            try
            {
                // The number is obtained before the transaction begins, so it is taken even if the
                // batch below later rolls back.
                checkNo = BLL.GetTempID("CheckOutNo", HospitalID);
                dbo.BeginTransaction();
                // The invoice list is read on the same CBase after BeginTransaction, so it comes
                // from the same connection that runs the updates. The query has no emptiness
                // guard, so ValidCheckOut can be called first to confirm that unchecked
                // settlements exist.
                string invoiceNos = GetSettleInvoiceNo(dbo, OperatorNo, HospitalID);
                // The order of the pieces follows the batch: stamp settlements and invoices, then
                // insert the master, detail and payment rows. The detail and payment strings may
                // be empty and then add nothing.
                sql += UpdateSettleMaster(checkNo, OperatorNo, checkDate, invoiceNos, HospitalID);
                sql += GetCheckMaster(strCheckMaster, checkNo, OperatorNo, checkDate, HospitalID);
                sql += GetCheckDetail(strCheckDetail, checkNo, OperatorNo, checkDate, HospitalID);
                sql += GetCheckPayment(strCheckPayment, checkNo, OperatorNo, checkDate, HospitalID);
                // Everything is one concatenated statement executed once, so a parse error in any
                // input string fails the whole checkout before commit.
                dbo.Execute(sql);
                dbo.Commit();
            }
            catch (Exception ex)
            {
                dbo.RollBack();
                throw new ApplicationException("中科友情提示：预交金扣款结帐错误：" + ex.Message + ex.InnerException + "$\n" + ex.InnerException, ex);
            }
            finally
            {
                dbo.Dispose();
            }
            // The prepay checkout runs after the deduction commit and outside its transaction; if
            // it throws, the deduction checkout stays committed with no PrepayCheckoutNo.
            string prepayResult = "";
            try
            {
                prepayResult = PrepayCheckOut(OperatorNo, checkDate, HospitalID);
                if (prepayResult != "")
                {
                    // Only the first comma field of prepayResult is treated as the prepay checkout
                    // number. For example, "P009,other" links "P009".
                    UpdatePrepcyCheckDeduc(prepayResult.Split(new char[] { ',' })[0], checkNo, OperatorNo, HospitalID);
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("中科友情提示：预交金结帐错误：" + ex.Message + ex.InnerException + "$\n" + ex.InnerException, ex);
            }
            // prepayResult is appended whole after the pipe, so callers split on '|' first and
            // then on ','.
            return checkNo + "," + checkDate + "|" + prepayResult;
        }

        /// <summary>
        /// Sums Cost and Fee per accounting class for recipe lines whose deductions have
        /// HandleType=5 and whose invoices belong to the operator's unchecked settlements with
        /// FeeFlag 1 or 3. WITH ROLLUP adds a total row labelled 合计, and ORDER BY grouping(...)
        /// places it last.
        /// </summary>
        public static DataTable GetAccountClassDt(string operatorNo, string hospitalID)
        {
            // The text is run through exec, so each value is escaped twice: O'Brien becomes
            // O''''Brien in the batch, O''Brien inside @sql, and O'Brien when exec parses it. The
            // price-list join keeps only the price row whose StartDate/StopDate range contains the
            // deduction date; a null StopDate is treated as open-ended.
            string sql = "declare @sql varchar(8000);\r\n                            set @sql = 'select ''会计科目代码''=AccountantClass,''会计科目名称''=case when grouping(AccountantClass)=1 then ''合计'' else (select ClassName from G_B_Accountant_Class where ClassCode=l.AccountantClass and HospitalID=''" + SqlText(SqlText(hospitalID)) + "'') end,''费用''=sum(Cost),''应收费用''=sum(Fee) from \r\n                            (\r\n                            select r.PriceClass,r.PriceCode,r.PriceSpec,r.Unit,r.Price,r.Amount,r.ItemSet,r.Cost,r.Fee,Prepay_Deduction.DeductionDate,r.HospitalID from obill_recipe_detail r \r\n                               inner join Prepay_Deduction on r.VisitNo=Prepay_Deduction.VisitNo and r.RecipeNo=Prepay_Deduction.RecipeNo and r.HospitalID=Prepay_Deduction.HospitalID \r\n                               where exists (select 1 from PrePay_Deduction_Settle_master s inner join obill_invoice i on s.InvoiceNo=i.InvoiceNo and s.HospitalID=i.HospitalID where s.operatorNo=''" + SqlText(SqlText(operatorNo)) + "'' and isnull(s.CheckoutNo,'''')='''' and isnull(s.CheckoutDate,'''')='''' and  s.HospitalID=''" + SqlText(SqlText(hospitalID)) + "'' and r.oBillID=i.oBillID and (s.FeeFlag=1 or s.feeFlag=3) ) and Prepay_Deduction.HospitalID=''" + SqlText(SqlText(hospitalID)) + "'' and Prepay_Deduction.HandleType=5\r\n                            ) temp left join Price_list l on \r\n                            temp.PriceClass=l.Class and temp.PriceCode=l.Code and temp.PriceSpec=l.Specification and temp.Unit=l.Unit and temp.HospitalID=l.HospitalID and \r\n                            temp.DeductionDate >= l.StartDate and temp.DeductionDate < isnull(l.StopDate,''2099-01-01'') group by AccountantClass with rollup order by grouping(AccountantClass) ; ' \r\n                            exec(@sql) ;";
            return CBase.myDataTable(sql);
        }

        /// <summary>
        /// Turns "class,cost,fee|class,cost,fee" into one insert per row. For example,
        /// "01,10.00,9.50|02,5,5" yields two inserts. An empty string yields an empty string, so
        /// CheckOut adds no detail rows.
        /// </summary>
        public static string GetCheckDetail(string strcheckDetail, string checkNo, string operatorNo, string OperDate, string HospitalID)
        {
            string sql = "";
            if (strcheckDetail == "")
            {
                return sql;
            }
            // The string is split only when '|' occurs after position 0; a string starting with
            // '|' is kept as one row.
            string[] rows = strcheckDetail.IndexOf("|") > 0 ? strcheckDetail.Split(new char[] { '|' }) : new string[] { strcheckDetail };
            string[] fields = null;
            for (int i = 0; i < rows.Length; i++)
            {
                // Each row needs at least three comma fields, or fields[2] throws and CheckOut
                // rolls back. Values are inserted as quoted strings, so the database converts the
                // Cost and Fee text.
                fields = rows[i].Split(new char[] { ',' });
                sql = sql + "insert into Prepay_Deduction_Checkout_Detail(CheckoutNo,AccountantClass,Cost,Fee,HospitalID) values('" + SqlText(checkNo) + "','" + SqlText(fields[0]) + "','" + SqlText(fields[1]) + "','" + SqlText(fields[2]) + "','" + SqlText(HospitalID) + "') ;";
            }
            return sql;
        }

        /// <summary>
        /// Expects at least 13 comma fields. Note the order: field 0 is InvoiceNoMin, field 1
        /// StartTime, field 2 InvoiceNoMax and field 3 StopTime; fields 4 to 12 map in sequence
        /// onto InvoiceNum through Fee.
        /// </summary>
        public static string GetCheckMaster(string strcheckMaster, string checkNo, string operatorNo, string OperDate, string HospitalID)
        {
            string[] fields = strcheckMaster.Split(new char[] { ',' });
            // The statement has no trailing semicolon; T-SQL accepts the next insert directly
            // after it in CheckOut's batch.
            string sql = "insert into Prepay_Deduction_Checkout_Master(CheckoutNo,CheckoutDate,InvoiceNoMin,InvoiceNoMax,StartTime,StopTime,InvoiceNum,RefundNum,RefundFee,NoInvoiceNum,NoInvoiceCost,NoInvoiceFee,BlankOutNum,Cost,Fee,OperatorNo,HospitalID) values('" + SqlText(checkNo) + "','" + SqlText(OperDate) + "','" + SqlText(fields[0]) + "','" + SqlText(fields[2]) + "','" + SqlText(fields[1]) + "','" + SqlText(fields[3]) + "','" + SqlText(fields[4]) + "','" + SqlText(fields[5]) + "','" + SqlText(fields[6]) + "','" + SqlText(fields[7]) + "','" + SqlText(fields[8]) + "','" + SqlText(fields[9]) + "','" + SqlText(fields[10]) + "','" + SqlText(fields[11]) + "','" + SqlText(fields[12]) + "','" + SqlText(operatorNo) + "','" + SqlText(HospitalID) + "')";
            return sql;
        }

        /// <summary>
        /// Lists one row per stored detail line for the checkout, with the class name looked up per
        /// row, ordered by ascending Cost.
        /// </summary>
        public static DataTable GetCheckOutDetailInfoByNo(string checkoutNo, string HospitalID)
        {
            string sql = "select '结帐号'=CheckoutNo,'会计科目代码'=AccountantClass,'会计科目名称'=(select ClassName from G_B_Accountant_class where ClassCode=AccountantClass and HospitalID=Prepay_Deduction_Checkout_Detail.HospitalID),\r\n                           '费用'=Cost,'应收费用'=Fee,HospitalID from Prepay_Deduction_Checkout_Detail where checkoutNo=@CheckoutNo and HospitalID=@HospitalID order by Cost asc ;";
            return CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", checkoutNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Builds a single-row crosstab with two columns per accounting class of the hospital,
        /// ClassName_应收 from Cost and ClassName_实收 from Fee, summing zero for classes that have no
        /// detail rows.
        /// </summary>
        public static DataTable GetCheckOutDetailInfoByNo_Dynamic(string checkoutNo, string HospitalID)
        {
            // The outer batch uses @HospitalID to list the classes, but exec cannot see
            // SqlParameters, so the checkout number and hospital inside @sql are escaped twice.
            // substring(@sql,0,len(@sql)) drops the trailing comma: for 'select a,' (length 9) it
            // returns the first 8 characters.
            string sql = "declare @sql varchar(8000);\r\n                            set @sql = 'select '\r\n                            select @sql = @sql + 'sum(case ClassCode when '''+ClassCode+''' then Cost else 0.00 end) as '''+ClassName+'_应收''' + ','+\r\n                            'sum(case ClassCode when '''+ClassCode+''' then Fee else 0.00 end) as '''+ClassName+'_实收''' + ','\r\n                            from (select ClassCode,ClassName from G_B_Accountant_class where hospitalid=@HospitalID) as a ;\r\n                            set @sql = substring(@sql,0,len(@sql))\r\n                            select @sql = @sql + ' from \r\n                            (\r\n                                select ''ClassCode''=AccountantClass,Cost,Fee,HospitalID from Prepay_Deduction_Checkout_Detail where checkoutNo=''" + SqlText(SqlText(checkoutNo)) + "'' and HospitalID=''" + SqlText(SqlText(HospitalID)) + "''\r\n                            ) temp';   exec(@sql);";
            return CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", checkoutNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Totals Cost and Fee per accounting class for one checkout. The rollup row has a null
        /// class and is named 合计 through grouping().
        /// </summary>
        public static DataTable GetCheckOutDetailInfoByNo_Sum(string checkoutNo, string HospitalID)
        {
            string sql = "select '会计科目代码'=AccountantClass,'会计科目名称'=case when grouping(AccountantClass)=1 then '合计' else (select ClassName from G_B_Accountant_class where ClassCode=AccountantClass and HospitalID=@HospitalID) end,'费用'=sum(Cost),'应收费用'=sum(Fee) from Prepay_Deduction_Checkout_Detail where checkoutNo=@CheckoutNo and HospitalID=@HospitalID group by AccountantClass    with rollup";
            return CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", checkoutNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Returns the master row with dates formatted by style 120 (yyyy-mm-dd hh:mi:ss). The two
        /// reprint columns are constant zeros, and the names of the checkout operator and the tally
        /// operator are looked up in G_B_Worker.
        /// </summary>
        public static DataTable GetCheckOutMasterInfoByNo(string checkNo, string HospitalID)
        {
            string sql = "select '结帐号'=CheckoutNo,'结帐日期'=convert(varchar,CheckoutDate, 120),'最小发票号'=InvoiceNoMin,'最大发票号'=InvoiceNoMax,'最早时间'=convert(varchar,StartTime, 120),'最晚时间'=convert(varchar,StopTime, 120),\r\n            '打印发票总数'=InvoiceNum,'退费发票总数'=RefundNum,'实退总额'=RefundFee,'未打发票总数'=NoInvoiceNum,'未打应收'=NoInvoiceCost,'未打实收'=NoInvoiceFee,\r\n            '作废发票总数'=BlankOutNum,'总收入'=Cost,'实收入'=Fee,'补打发票总张数'=0,'补打收入'=0,'结帐员帐号'=OperatorNo,'结帐员姓名'=(select Name from G_B_Worker g where g.WorkerID=OperatorNo and g.HospitalID=@HospitalID),\r\n            '记账日期'=TallyDate,'记帐会计姓名'=(select Name from G_B_Worker g where g.WorkerID=TallyOperator and g.HospitalID=@HospitalID) \r\n            from Prepay_Deduction_Checkout_Master where CheckoutNo=@CheckoutNo and HospitalID=@HospitalID ;";
            return CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", checkNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Returns the stored payment rows for one checkout as payment type and amount pairs.
        /// </summary>
        public static DataTable GetCheckOutPaymentInfoByNo(string checkoutNo, string HospitalID)
        {
            string sql = "select '支付方式'=PaymentType,'应收费用'=Fee from Prepay_Deduction_Checkout_Payment where checkoutno=@CheckoutNo and HospitalID=@HospitalID ;";
            return CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", checkoutNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Builds a single-row crosstab with one column per distinct payment type of the hospital,
        /// holding the summed Fee or 0.00. The trailing comma is trimmed by the same substring step
        /// as the detail crosstab.
        /// </summary>
        public static DataTable GetCheckOutPaymentInfoByNo_Dynamic(string checkoutNo, string HospitalID)
        {
            string sql = "declare @sql varchar(8000);\r\n                            set @sql = 'select '\r\n                            select @sql = @sql + 'sum(case PaymentType when '''+PaymentType+''' then Fee else 0.00 end) as '''+PaymentType+'''' + ','\r\n                            from (select distinct PaymentType from  G_B_payment_type where hospitalid=@HospitalID) as a ;\r\n                            set @sql = substring(@sql,0,len(@sql))\r\n                            select @sql = @sql + ' from \r\n                            (\r\n                                select PaymentType,Fee,HospitalID from Prepay_Deduction_Checkout_Payment where checkoutNo=''" + SqlText(SqlText(checkoutNo)) + "'' and HospitalID=''" + SqlText(SqlText(HospitalID)) + "''\r\n                            ) temp' ;   exec(@sql);";
            return CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", checkoutNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Totals Fee per payment type for one checkout, with a final rollup row labelled 合计.
        /// </summary>
        public static DataTable GetCheckOutPaymentInfoByNo_Sum(string checkoutNo, string HospitalID)
        {
            string sql = "select '支付方式'=case when grouping(PaymentType)=1 then '合计' else PaymentType end,'应收费用'=sum(Fee) from Prepay_Deduction_Checkout_Payment where checkoutno=@CheckoutNo and HospitalID=@HospitalID group by PaymentType  with rollup ;";
            return CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", checkoutNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Turns "type,fee|type,fee" into one insert per payment row. The split rule is the same as
        /// GetCheckDetail, but each row needs only two fields.
        /// </summary>
        public static string GetCheckPayment(string strcheckpayment, string checkNo, string operatorNo, string OperDate, string HospitalID)
        {
            string sql = "";
            if (strcheckpayment == "")
            {
                return sql;
            }
            string[] rows = strcheckpayment.IndexOf("|") > 0 ? strcheckpayment.Split(new char[] { '|' }) : new string[] { strcheckpayment };
            string[] fields = null;
            for (int i = 0; i < rows.Length; i++)
            {
                fields = rows[i].Split(new char[] { ',' });
                sql = sql + "insert into Prepay_Deduction_Checkout_Payment(CheckoutNo,PaymentType,Fee,HospitalID) values('" + SqlText(checkNo) + "','" + SqlText(fields[0]) + "','" + SqlText(fields[1]) + "','" + SqlText(HospitalID) + "') ;";
            }
            return sql;
        }

        /// <summary>
        /// Returns one row taken from the deduction master named by obillcheckNo: its Cost and Fee,
        /// the 现金 and 预交金 payment totals, and Cost and RRefundFee from the prepay checkout named by
        /// prepaycheckNo. Each sub-select falls back to 0.00 when nothing matches. No row comes
        /// back if the master is absent.
        /// </summary>
        public static DataTable GetoBillCheckCost(string prepaycheckNo, string obillcheckNo, string HospitalID)
        {
            string sql = "select '门诊总费用'=Cost,'门诊总收入'=Fee,\r\n                        '现金收入'=isnull((select isnull(sum(Fee),0.00) from Prepay_Deduction_Checkout_Payment p where checkoutNo=@CheckoutNo and PaymentType='现金' and HospitalID=@HospitalID),0.00),\r\n                        '预交金支出'=isnull((select isnull(sum(Fee),0.00) from Prepay_Deduction_Checkout_Payment p where checkoutNo=@CheckoutNo and PaymentType='预交金' and HospitalID=@HospitalID ),0.00),\r\n                        '预交金总收入'=isnull((select isnull(Cost,0.00) from Prepay_Checkout where checkoutNo=@PrepayCheckoutNo and HospitalID=@HospitalID),0.00),\r\n                        '预交金总退费'=isnull((select isnull(RRefundFee,0.00) from Prepay_Checkout where checkoutNo=@PrepayCheckoutNo and HospitalID=@HospitalID),0.00)\r\n                        from Prepay_Deduction_Checkout_Master c where c.checkoutNo=@CheckoutNo and c.HospitalID=@HospitalID ;";
            return CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", obillcheckNo), new SqlParameter("@PrepayCheckoutNo", prepaycheckNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Returns "CheckoutNo|PrepayCheckoutNo" for the operator's most recent checkout by
        /// CheckoutDate, or "" when there is none. A null PrepayCheckoutNo converts to an empty
        /// string, giving for example "D001|".
        /// </summary>
        public static string GetLastCheckOutNo(string operatorNo, string hospitalID)
        {
            string sql = "select top 1 CheckoutNo,PrepayCheckoutNo from Prepay_Deduction_Checkout_Master where OperatorNo=@OperatorNo and HospitalID=@HospitalID order by CheckoutDate desc ;";
            DataTable dt = CBase.myDataTable(sql, new SqlParameter("@OperatorNo", operatorNo), new SqlParameter("@HospitalID", hospitalID));
            if (dt.Rows.Count == 0)
            {
                return "";
            }
            return dt.Rows[0][0].ToString().Trim() + "|" + dt.Rows[0][1].ToString().Trim();
        }

        /// <summary>
        /// Aggregates the operator's unchecked settlements with FeeFlag 1 or 3 into one row of
        /// counts, amounts, the lowest and highest invoice numbers, and the earliest and latest
        /// settle times. An aggregate without GROUP BY always returns one row, and the isnull
        /// wrappers turn the null sums of an empty set into 0.
        /// </summary>
        public static DataTable GetPrepayCheckInfo(string OperatorNo, string HospitalID)
        {
            string sql = "select\r\n                            isnull(sum(case when (Invoiceprintflag='1' and isnull(RefundInvoiceNo,'')='') then 1 else 0 end),0) as '打印发票总数',\r\n                            isnull(sum(case when (FeeFlag<5) then Cost else 0.00 end),0.00) as '总收入',\r\n                            isnull(sum(case when (FeeFlag<5) then Fee else 0.00 end),0.00) as '实收入',\r\n                            isnull(sum(case when (invoiceprintflag='0' and isnull(RefundInvoiceNo,'')='') then 1 else 0 end),0) as '未打发票总数',\r\n                            isnull(sum(case when (invoiceprintflag='0' and FeeFlag<5) then Cost else 0 end),0.00) as '未打应收',\r\n                            isnull(sum(case when (invoiceprintflag='0' and FeeFlag<5) then Fee else 0 end),0.00) as '未打实收',\r\n                            isnull(sum(case when (FeeFlag=3 and isnull(RefundInvoiceNo,'')<>'') then 1 else 0 end),0) as '退费发票总数',\r\n                            isnull(sum(case when (FeeFlag=3 and isnull(RefundInvoiceNo,'')<>'' and invoiceprintflag='1') then 1 else 0 end),0) as '打印的发票退费总数',\r\n                            isnull(sum(case when (FeeFlag=3 and isnull(RefundInvoiceNo,'')<>'' and Invoiceprintflag='0') then 1 else 0 end),0) as '未打的发票退费总数',\r\n\t                        isnull(sum(case when (FeeFlag=5) then 1 else 0 end),0) as '作废发票总数',\r\n\t                        isnull(sum(case when (invoiceprintflag='1' and FeeFlag=5) then 1 else 0 end),0) as '打印的作废发票总数',\r\n                            isnull(sum(case when (invoiceprintflag='0' and FeeFlag=5) then 1 else 0 end),0.00) as '未打的作废发票总数',\r\n\t                        isnull(sum(case when (FeeFlag=5) then Cost else 0.00 end),0.00) as '作废发票总金额',\r\n\t                        isnull(sum(case when (invoiceprintflag='1' and FeeFlag=5) then Cost else 0.00 end),0.00) as '打印的作废发票总金额',\r\n\t                        isnull(sum(case when (invoiceprintflag='0' and FeeFlag=5) then Cost else 0.00 end),0.00) as '未打的作废发票总金额',\r\n                            isnull(sum(case when (FeeFlag=3 and isnull(RefundInvoiceNo,'')<>'') then Cost else 0 end),0.00) as '退费总额',\r\n                            isnull(sum(case when (FeeFlag=3 and isnull(RefundInvoiceNo,'')<>'') then Fee else 0 end),0.00) as '实退总额',\r\n                            isnull(sum(case when (FeeFlag=3 and isnull(RefundInvoiceNo,'')<>'' and Invoiceprintflag='1') then Cost else 0 end),0.00) as '打印总退费',\r\n                            isnull(sum(case when (FeeFlag=3 and isnull(RefundInvoiceNo,'')<>'' and Invoiceprintflag='1') then Fee else 0 end),0.00) as '打印总实退',\r\n                            isnull(sum(case when (FeeFlag=3 and isnull(RefundInvoiceNo,'')<>'' and Invoiceprintflag='0') then Cost else 0 end),0.00) as '未打总退费',\r\n                            isnull(sum(case when (FeeFlag=3 and isnull(RefundInvoiceNo,'')<>'' and Invoiceprintflag='0') then Fee else 0 end),0.00) as '未打总实退',\r\n\t\t\t '最小发票号'=min(InvoiceNo), '最大发票号'=max(InvoiceNo),'最早时间'=convert(varchar, min(SettleDate), 120), '最晚时间'=convert(varchar, max(SettleDate), 120)\r\n                            from Prepay_Deduction_Settle_Master \r\n                            where operatorno=@OperatorNo and isnull(checkoutNo,'')='' and (FeeFlag=1 or feeFlag=3) and isnull(checkoutDate,'')='' and HospitalID=@HospitalID ;";
            return CBase.myDataTable(sql, new SqlParameter("@OperatorNo", OperatorNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Groups obill_payment rows by payment type for invoices on the operator's unchecked
        /// settlements with feeflag=1. It sums Fee and RefundFee, counts rows with negative Fee and
        /// rows with nonzero RefundFee, and puts the rollup total last. Values embedded in the exec
        /// text are escaped twice.
        /// </summary>
        public static DataTable GetPrepayment(string operatorNo, string hospitalID)
        {
            string sql = "declare @sql varchar(8000);\r\n                            set @sql = 'select ''支付方式''=case when grouping(PaymentType)=1 then ''合计'' else PaymentType end,''应收费用''=sum(Fee),''退费额''=sum(RefundFee),\r\n                                   ''张数''=sum(case when Fee<0 then 1 else 0 end),''退费张数''=sum(case when RefundFee<>0 then 1 else 0 end)\r\n                            from obill_payment where obillid in (select obillid from obill_invoice where HospitalID=''" + SqlText(SqlText(hospitalID)) + "'' and InvoiceNo in (select InvoiceNo from PrePay_Deduction_Settle_master where operatorNo=''" + SqlText(SqlText(operatorNo)) + "'' and isnull(CheckoutNo,'''')='''' and isnull(CheckoutDate,'''')='''' and  HospitalID=''" + SqlText(SqlText(hospitalID)) + "'' and feeflag=1)) and HospitalID=''" + SqlText(SqlText(hospitalID)) + "'' group by PaymentType with rollup  order by grouping(PaymentType) ;' \r\n                            exec(@sql);";
            return CBase.myDataTable(sql);
        }

        /// <summary>
        /// Counts and sums invoices that have PrnOperatorNo equal to the operator, empty
        /// PrnCheckoutNo/PrnCheckoutDate and membership in the operator's unchecked settlements.
        /// The figures are split by whether RefundoBillID is empty.
        /// </summary>
        public static DataTable GetPrnInfo(string operatorNo, string hospitalID)
        {
            string sql = " select isnull(sum(case when isnull(RefundoBillID,'')='' then 1 else 0 end),0) as '补打发票总张数',\r\n                            isnull(sum(case when isnull(RefundoBillID,'')<>'' then 1 else 0 end),0) as '补打退费发票张数',\r\n                            '补打应收'=isnull(sum(Cost),0.00),isnull(sum(Fee),0.00) as '补打收入',\r\n                            isnull(sum(case when isnull(RefundoBillID,'')<>'' then Cost else 0 end),0) as '补打总退费',\r\n                            isnull(sum(case when isnull(RefundoBillID,'')<>'' then Fee else 0 end),0) as '补打总实退'\r\n                            from obill_Invoice \r\n                            where isnull(PrnCheckoutNo,'')='' and isnull(PrnCheckoutDate,'')='' and InvoiceNo in (select InvoiceNo from PrePay_Deduction_Settle_master where operatorNo=@OperatorNo and isnull(CheckoutNo,'')='' and isnull(CheckoutDate,'')='' and  HospitalID=@HospitalID and (FeeFlag=1 or feeFlag=3) ) and HospitalID=@HospitalID and PrnOperatorNo=@OperatorNo ;";
            return CBase.myDataTable(sql, new SqlParameter("@OperatorNo", operatorNo), new SqlParameter("@HospitalID", hospitalID));
        }

        /// <summary>
        /// Merges the non-预交金 payment rows of the deduction checkout and the prepay checkout with
        /// UNION ALL, so equal rows from both sides are all kept. It then totals them per payment
        /// type with a rollup row.
        /// </summary>
        public static DataTable GetSumPayment(string prepaycheckNo, string obillcheckNo, string HospitalID)
        {
            string sql = "select '支付方式'=case when grouping(PaymentType)=1 then '合计' else PaymentType end,'金额'=sum(Fee) from \r\n                          (\r\n                           select PaymentType,Fee from Prepay_Deduction_Checkout_Payment where checkoutNo=@CheckoutNo and HospitalID=@HospitalID and PaymentType<>'预交金'\r\n                            union all \r\n                           select PaymentType,Fee from Prepay_Checkout_Payment where checkoutNo=@PrepayCheckoutNo and HospitalID=@HospitalID and PaymentType<>'预交金'\r\n                          ) t group by PaymentType with rollup ";
            return CBase.myDataTable(sql, new SqlParameter("@CheckoutNo", obillcheckNo), new SqlParameter("@PrepayCheckoutNo", prepaycheckNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// Returns the operator's unchecked settlement invoice numbers as a ready-made SQL list
        /// such as 'A1','A2'. left(...,len-1) removes the final comma, and the query reads through
        /// the caller's CBase so it shares that connection.
        /// </summary>
        public static string GetSettleInvoiceNo(CBase dbo, string operatorNo, string HospitalID)
        {
            string sql = "declare @strInvoiceNo varchar(max);\r\n                            set @strInvoiceNo='';\r\n                            select @strInvoiceNo = @strInvoiceNo + ''''+InvoiceNo+'''' + ',' from PrePay_Deduction_Settle_master where operatorNo=@OperatorNo and isnull(CheckoutNo,'')='' and isnull(CheckoutDate,'')='' and  HospitalID=@HospitalID \r\n                            set @strInvoiceNo = left(@strInvoiceNo,len(@strInvoiceNo)-1) ; select @strInvoiceNo ;";
            DataTable dt = dbo.myDataTable(sql, true, new SqlParameter("@OperatorNo", operatorNo), new SqlParameter("@HospitalID", HospitalID));
            return dt.Rows[0][0].ToString().Trim();
        }

        /// <summary>
        /// Delegates the prepay checkout to AdminBLL and returns its result string unchanged;
        /// CheckOut reads the first comma field of it as the prepay checkout number.
        /// </summary>
        public static string PrepayCheckOut(string OperatorNo, string OperDate, string HospitalID)
        {
            return AdminBLL.PrePay.PrePay_CheckOut.PrepayCheckOut(OperatorNo, OperDate, HospitalID);
        }

        /// <summary>
        /// Returns true when the operator has at least one settlement row without a checkout number
        /// and date. It builds the same list as GetSettleInvoiceNo but trims the trailing comma
        /// only when the list is non-empty.
        /// </summary>
        public static bool ValidCheckOut(string operatorNo, string hospitalID)
        {
            string sql = "declare @strInvoiceNo varchar(8000);\r\n                            set @strInvoiceNo='';\r\n                            select @strInvoiceNo = @strInvoiceNo + ''''+InvoiceNo+'''' + ',' from PrePay_Deduction_Settle_master where operatorNo=@OperatorNo and isnull(CheckoutNo,'')='' and isnull(CheckoutDate,'')='' and  HospitalID=@HospitalID ; \r\n                            if @strInvoiceNo <> '' \r\n                            begin\r\n                              set @strInvoiceNo =  left(@strInvoiceNo,len(@strInvoiceNo)-1)\r\n                            end  select  @strInvoiceNo ";
            DataTable dt = CBase.myDataTable(sql, new SqlParameter("@OperatorNo", operatorNo), new SqlParameter("@HospitalID", hospitalID));
            if (dt.Rows[0][0].ToString().Trim() == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns two update statements stamping the checkout number and date on settlement and
        /// invoice rows. checkInvoiceNo is inserted as it is because it is already a quoted list
        /// from GetSettleInvoiceNo; passing it through SqlText would double its quotes and match
        /// nothing.
        /// </summary>
        public static string UpdateSettleMaster(string checkNo, string operatorNo, string checkDate, string checkInvoiceNo, string HospitalID)
        {
            string sql = "update Prepay_Deduction_Settle_Master set CheckoutNo='" + SqlText(checkNo) + "',CheckoutDate='" + SqlText(checkDate) + "' where InvoiceNo in (" + checkInvoiceNo + ") and HospitalID='" + SqlText(HospitalID) + "' ;";
            sql += "update obill_Invoice set CheckoutNo='" + SqlText(checkNo) + "',CheckoutDate='" + SqlText(checkDate) + "' where InvoiceNo in (" + checkInvoiceNo + ") and HospitalID='" + SqlText(HospitalID) + "' ;";
            return sql;
        }

        /// <summary>
        /// Writes the prepay checkout number onto the deduction master. This runs outside
        /// CheckOut's transaction, and no row changes unless the number, operator and hospital all
        /// match.
        /// </summary>
        public static void UpdatePrepcyCheckDeduc(string pCheckNo, string dCheckNo, string OperatorNo, string HospitalID)
        {
            string sql = "update Prepay_Deduction_Checkout_Master set PrepayCheckoutNo=@PrepayCheckoutNo where CheckoutNo=@CheckoutNo and OperatorNo=@OperatorNo and HospitalID=@HospitalID ;";
            CBase.ExecuteNonQuery(sql, new SqlParameter("@PrepayCheckoutNo", pCheckNo), new SqlParameter("@CheckoutNo", dCheckNo), new SqlParameter("@OperatorNo", OperatorNo), new SqlParameter("@HospitalID", HospitalID));
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // A null value is returned as null, which C# string concatenation turns into an empty
            // string, so the insert stores ''. For example, O'Brien becomes O''Brien, which SQL
            // Server reads back as O'Brien inside a quoted literal.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
