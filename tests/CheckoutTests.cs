/*
 * Exercises the prepayment shift-close layer against a live database. Two seeding helpers build a
 * hospital: one with cash and cheque deposits, a void and a refund, the other with a settled
 * deduction bill. Each test then runs a checkout through PrePay_CheckOut, PrePay_NewCheckOut or
 * PrePay_CheckOut_Query and checks the totals that the statement queries report. Each checkout
 * test then cancels or deletes the checkout and asserts the stamped rows are cleared again. Every
 * insert, query and count is filtered by the HospitalID that Db.NewHospital returns, and the steps
 * inside each test must run in order because later asserts depend on earlier stamps.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using BLL.Prepay;
using Xunit;

namespace PrePay.Tests
{
    /// <summary>Shift closes (checkouts) of deposits and settled deductions, and their queries.</summary>
    public class CheckoutTests
    {
        /// <summary>
        /// Returns Db.Scalar's result for the SQL unchanged, so callers convert it themselves.
        /// </summary>
        private static object Value(string sql) => Db.Scalar(sql);

        /// <summary>
        /// Counts a table's rows for hospital h, with the condition passed as raw SQL text; the
        /// default of 1=1 matches every row, so Count(table, h) gives the hospital's whole row
        /// count for that table.
        /// </summary>
        private static int Count(string table, string h, string where = "1=1") =>
            Convert.ToInt32(Db.Scalar("select count(*) from " + table + " where HospitalID='" + h + "' and " + where));

        /// <summary>
        /// The query layer returns DataSets, and these tests read only the first table of each.
        /// </summary>
        private static DataTable First(DataSet ds) => ds.Tables[0];

        /// <summary>Operator op: deposits -1 (100 cash), -2 (50 cheque), -3 (30, voided) and refund -4 of -1.</summary>
        private static string SeedDeposits()
        {
            // Every row seeded below carries this HospitalID, and every later query filters on it.
            string h = Db.NewHospital();
            // Registers the two payment types that the deposits below use.
            Db.Exec("insert into G_B_Payment_Type(PaymentType,HospitalID) values(N'现金','" + h + "');"
                + "insert into G_B_Payment_Type(PaymentType,HospitalID) values(N'支票','" + h + "')");
            // PrePay reads a comma-separated record; here it is amount 100, cash, and patient P1,
            // and the deposit becomes receipt -1.
            PrePay_Main.PrePay("100,现金,,,P1,,0,0", "op", h);
            // The third and fourth fields carry bank and cheque number, which later come back as
            // 中行，C9； in the checkout payment description.
            PrePay_Main.PrePay("50,支票,中行,C9,P1,,0,0", "op", h);
            // The third deposit becomes receipt -3, the number the void on the next line refers
            // to.
            PrePay_Main.PrePay("30,现金,,,P1,,0,0", "op", h);
            // Voiding -3 takes the 30 out of invoice counts and totals, but it still counts as one
            // blank-out.
            PrePay_Main.CancelFees("-3", "op", h);
            // The refund of -1 adds receipt -4, so net cash becomes 100 − 100 = 0 while the
            // cheque's 50 remains.
            PrePay_Main.ReturnFee("-1", "", "", "op", h);
            return h;
        }

        /// <summary>A settled bill -200 of op (deductions 80 in class A1 and 20 in class A2) beside op's deposits.</summary>
        private static string SeedSettled()
        {
            // Deposit rows are added by PrePay further down; this block only seeds reference data
            // and unsettled recipes.
            string h = Db.NewHospital();
            // Seeds the parameter, two payment types, and classes A1 and A2. X1 maps to A1 and X3
            // to A2, and two temporary recipes cost 80 and 20. Deductions 1 and 2 point at recipes
            // 1 and 2, so settling them spreads 100 across A1 and A2 as 80 and 20.
            Db.Exec("insert into G_Parameter(HospitalID,ModuleID,ParamName,ParamValue) values('" + h + "','oBILL',N'门诊收费发票生成原则','0');"
                + "insert into G_B_Payment_Type(PaymentType,HospitalID) values(N'现金','" + h + "');"
                + "insert into G_B_Payment_Type(PaymentType,HospitalID) values(N'预交金','" + h + "');"
                + "insert into G_B_Accountant_Class(ClassCode,ClassName,HospitalID) values('A1',N'化验收入','" + h + "');"
                + "insert into G_B_Accountant_Class(ClassCode,ClassName,HospitalID) values('A2',N'治疗收入','" + h + "');"
                + "insert into Price_List(Class,Code,Specification,Unit,AccountantClass,StartDate,HospitalID) values('C1','X1',N'次',N'次','A1','2000-01-01','" + h + "');"
                + "insert into Price_List(Class,Code,Specification,Unit,AccountantClass,StartDate,HospitalID) values('C1','X3',N'次',N'次','A2','2000-01-01','" + h + "');"
                + "insert into oBill_Recipe_Master_Temp(VisitNo,RecipeNo,PatientID,OrderDept,ItemSet,SourceFlag,HospitalID) values('V1',1,'P1','D1',1,12,'" + h + "');"
                + "insert into oBill_Recipe_Master_Temp(VisitNo,RecipeNo,PatientID,OrderDept,ItemSet,SourceFlag,HospitalID) values('V1',2,'P1','D1',1,12,'" + h + "');"
                + "insert into oBill_Recipe_Detail_Temp(VisitNo,RecipeNo,No,PriceClass,PriceCode,PriceName,PriceSpec,Unit,PerformDept,Price,Amount,ItemSet,Cost,Fee,HospitalID) values('V1',1,1,'C1','X1',N'血常规',N'次',N'次','D1',80,1,1,80,80,'" + h + "');"
                + "insert into oBill_Recipe_Detail_Temp(VisitNo,RecipeNo,No,PriceClass,PriceCode,PriceName,PriceSpec,Unit,PerformDept,Price,Amount,ItemSet,Cost,Fee,HospitalID) values('V1',2,1,'C1','X3',N'注射',N'次',N'次','D1',20,1,1,20,20,'" + h + "');"
                + "insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,DeductionDate,OperatorNo,RecipeNo,RecipeSubNo,HospitalID) values('P1',1,'V1',80,80,1,getdate(),'op',1,1,'" + h + "');"
                + "insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,DeductionDate,OperatorNo,RecipeNo,RecipeSubNo,HospitalID) values('P1',2,'V1',20,20,1,getdate(),'op',2,1,'" + h + "')");
            // This 500 deposit becomes receipt -1, which the settlement names in its quoted list
            // '-1'.
            PrePay_Main.PrePay("500,现金,,,P1,,0,0", "op", h);
            // Settles deductions 1 and 2 for patient P1 against deposit -1, with 100 paid from
            // 预交金; the resulting bill is -200.
            PrePay_Deduc_Settle.SettleDeduc("P1", "'-1'", "1,2", "400,现金", "P1,病人,男,自费", "100,100", "预交金,100", "op", h, "", "", "", "", "");
            return h;
        }

        [Fact]
        public void DeductionCheckout_ThenCancelLeavesRowsAsBefore()
        {
            // Checks the deduction side's statement before and after a combined checkout, then
            // cancels it and replays a checkout batch whose values contain apostrophes.
            string h = SeedSettled();
            // Nothing has been voided for this operator yet, so the unprinted voided count starts
            // at zero.
            Assert.Equal(0, PrePay_CheckOut.GetPrepayCheckInfo("op", h).Rows[0]["未打的作废发票总数"]);
            // Gives bill -200 the printed number 8801, the same number the checkout master string
            // below begins with.
            PrePay_Deduc_Settle.UpdatePrintInvoiceNo("-200", "8801", h);
            // A refund dated after the checkout time: the checkout stamps it, so it must count it.
            Db.Exec("insert into Prepay_List(InvoiceNo,Cost,PaymentType,HandleType,PrintFlag,HandleDate,OperatorNo,PatientID,HospitalID,AdmissionFlag) values('-9',-250,N'现金',3,0,'" + DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss") + "','op','P1','" + h + "',0)");
            // Nothing is stamped yet, so a checkout is allowed.
            Assert.True(PrePay_CheckOut.ValidCheckOut("op", h));
            // Total income is the two settled deductions, 80 + 20 = 100.
            Assert.Equal(100m, PrePay_CheckOut.GetPrepayCheckInfo("op", h).Rows[0]["总收入"]);
            DataTable payment = PrePay_CheckOut.GetPrepayment("op", h);
            // One row per payment type, followed by a 合计 row with the same 100.
            Assert.Equal(new object[] { "预交金", 100m, "合计", 100m }, new[] { payment.Rows[0][0], payment.Rows[0][1], payment.Rows[1][0], payment.Rows[1][1] });
            Assert.Equal(0, PrePay_CheckOut.GetPrnInfo("op", h).Rows[0]["补打发票总张数"]);
            DataTable classes = PrePay_CheckOut.GetAccountClassDt("op", h);
            // Flattens the class rows in order: A1 80, A2 20, then the 合计 row 100.
            Assert.Equal(new object[] { "化验收入", 80m, "治疗收入", 20m, "合计", 100m },
                classes.Rows.Cast<DataRow>().SelectMany(r => new[] { r["会计科目名称"], r["费用"] }).ToArray());

            // Several hundred voided settlements: the checkout stamps them all, though their quoted list passes 8000 characters.
            Db.Exec(string.Concat(Enumerable.Range(1, 350).Select(i => "insert into Prepay_Deduction_Settle_Master(InvoiceNo,FeeFlag,OperatorNo,HospitalID) values('" + i.ToString("D20") + "',5,'op','" + h + "');")));
            // The arguments are the master fields, the per-class details separated by pipes, and
            // the payments. The result holds deduction checkout number and date before the pipe,
            // and the deposit checkout number after it.
            string result = PrePay_CheckOut.CheckOut("8801,2026-12-01 08:00:00,-200,2026-12-01 08:00:00,1,0,0,1,100,100,0,100,100", "A1,80,80|A2,20,20", "预交金,100", "op", h);
            string[] parts = result.Split('|');
            string checkNo = parts[0].Split(',')[0], checkDate = parts[0].Split(',')[1], prepayNo = parts[1].Split(',')[0];
            // The deduction checkout gets number 1, and the deposit checkout gets number 2.
            Assert.Equal("1", checkNo);
            Assert.Equal("2", prepayNo);
            // Once stamped, the operator has nothing left to close, so validity turns false.
            Assert.False(PrePay_CheckOut.ValidCheckOut("op", h));
            // Three deposit-side rows carry number 2, including the -9 refund dated a minute
            // later.
            Assert.Equal(3, Count("Prepay_List", h, "CheckoutNo='2'"));
            Assert.Equal(1, Count("oBill_Invoice", h, "CheckoutNo='1'"));
            // 351 is the 350 voided settlements plus bill -200.
            Assert.Equal(351, Count("Prepay_Deduction_Settle_Master", h, "CheckoutNo='1'"));
            // GetLastCheckOutNo joins the deduction and deposit checkout numbers with a pipe.
            Assert.Equal("1|2", PrePay_CheckOut.GetLastCheckOutNo("op", h));
            Assert.Equal("操作员", PrePay_CheckOut.GetCheckOutMasterInfoByNo("1", h).Rows[0]["结帐员姓名"]);
            Assert.Equal("A2", PrePay_CheckOut.GetCheckOutDetailInfoByNo("1", h).Rows[0]["会计科目代码"]);
            // The dynamic view makes each class name into columns with the suffixes _应收 and _实收.
            DataRow dynamic = PrePay_CheckOut.GetCheckOutDetailInfoByNo_Dynamic("1", h).Rows[0];
            Assert.Equal(80m, dynamic["化验收入_应收"]);
            Assert.Equal(20m, dynamic["治疗收入_实收"]);
            Assert.Equal(100m, PrePay_CheckOut.GetCheckOutDetailInfoByNo_Sum("1", h).Rows[2]["费用"]);
            Assert.Equal(100m, PrePay_CheckOut.GetCheckOutPaymentInfoByNo("1", h).Rows[0]["应收费用"]);
            Assert.Equal(100m, PrePay_CheckOut.GetCheckOutPaymentInfoByNo_Dynamic("1", h).Rows[0]["预交金"]);
            Assert.Equal(2, PrePay_CheckOut.GetCheckOutPaymentInfoByNo_Sum("1", h).Rows.Count);
            // The first argument is the deposit checkout number and the second is the deduction
            // checkout number.
            DataRow cost = PrePay_CheckOut.GetoBillCheckCost("2", "1", h).Rows[0];
            Assert.Equal(100m, cost["预交金支出"]);
            // Deposit income of 900 less the 250 refund gives the 650 total asserted on the next
            // line.
            Assert.Equal(900m, cost["预交金总收入"]);
            Assert.Equal(-250m, cost["预交金总退费"]);
            Assert.Equal(650m, PrePay_CheckOut.GetSumPayment("2", "1", h).Select("支付方式='合计'")[0]["金额"]);

            // CancelCheckOut takes both numbers and the checkout date, and returns "1" when it
            // succeeds.
            Assert.Equal("1", PrePay_CheckOut.CancelCheckOut(checkNo, checkDate, prepayNo, "op", h));
            Assert.True(PrePay_CheckOut.ValidCheckOut("op", h));
            // A zero sum means every CheckoutNo stamp is cleared and every checkout master, detail
            // and payment row is gone.
            Assert.Equal(0, Count("Prepay_Deduction_Settle_Master", h, "CheckoutNo is not null") + Count("oBill_Invoice", h, "CheckoutNo is not null")
                + Count("Prepay_List", h, "CheckoutNo is not null") + Count("Prepay_Checkout", h) + Count("Prepay_Deduction_Checkout_Master", h)
                + Count("Prepay_Deduction_Checkout_Detail", h) + Count("Prepay_Checkout_Payment", h));

            // Values with an apostrophe (checkout K'9 of operator O'Neil) go into the checkout batch and its queries as text.
            Db.Exec(PrePay_CheckOut.GetCheckMaster("8802,2026-12-01 08:00:00,8802,2026-12-01 08:00:00,1,0,0,0,0,0,0,5,5", "K'9", "O'Neil", checkDate, h)
                + PrePay_CheckOut.GetCheckDetail("A1,5,5", "K'9", "O'Neil", checkDate, h) + PrePay_CheckOut.GetCheckPayment("现金,5", "K'9", "O'Neil", checkDate, h));
            // The part after the pipe is empty because this operator has no deposit checkout.
            Assert.Equal("K'9|", PrePay_CheckOut.GetLastCheckOutNo("O'Neil", h));
            Assert.False(PrePay_CheckOut.ValidCheckOut("O'Neil", h));
            // The checkout covers this operator, so the open statement shows zero income.
            Assert.Equal(0m, PrePay_CheckOut.GetPrepayCheckInfo("O'Neil", h).Rows[0]["总收入"]);
            // The class table and the payment table have nine columns between them even when
            // empty.
            Assert.Equal(9, PrePay_CheckOut.GetAccountClassDt("O'Neil", h).Columns.Count + PrePay_CheckOut.GetPrepayment("O'Neil", h).Columns.Count);
            Assert.Equal(5m, PrePay_CheckOut.GetCheckOutDetailInfoByNo_Dynamic("K'9", h).Rows[0]["化验收入_应收"]);
            Assert.Equal(5m, PrePay_CheckOut.GetCheckOutPaymentInfoByNo_Dynamic("K'9", h).Rows[0]["现金"]);
            // An empty deposit number cancels only the deduction checkout.
            Assert.Equal("1", PrePay_CheckOut.CancelCheckOut("K'9", checkDate, "", "O'Neil", h));
            Assert.Equal(0, Count("Prepay_Deduction_Checkout_Master", h) + Count("Prepay_Deduction_Checkout_Detail", h) + Count("Prepay_Deduction_Checkout_Payment", h));
        }

        [Fact]
        public void DepositCheckout_ThenCancel()
        {
            string h = SeedDeposits();
            // Condition list that the statement queries AND together; here it limits them to
            // operator op.
            ArrayList al = new ArrayList { "OperatorNo='op'" };
            Assert.True(PrePay_NewCheckOut.ValidCheckOut("op", h));
            DataRow info = PrePay_NewCheckOut.GetPrePayCheckInfo(al, h).Rows[0];
            // The smallest number includes the voided -3, but the invoice count of 2 and the cost
            // of 150 = 100 + 50 leave it out.
            Assert.Equal(-3, info["InvoiceNoMin"]);
            Assert.Equal(2, info["InvoiceNum"]);
            Assert.Equal(150m, info["Cost"]);
            Assert.Equal(1, info["BlankOutNum"]);
            Assert.Equal(-100m, info["RRefundFee"]);
            DataTable payment = PrePay_NewCheckOut.GetPrePayPayment(al, h);
            Assert.Equal(50m, payment.Select("PaymentType='支票'")[0]["Fee"]);
            // The cash deposit of 100 less its refund of 100 nets to 0.
            Assert.Equal(0m, payment.Select("PaymentType='现金'")[0]["Fee"]);
            string master = PrePay_NewCheckOut.GetpcMasterInfo(info);
            // The same master text is rebuilt from the operator and an end time a minute ahead.
            Assert.Equal(master, PrePay_NewCheckOut.prepayMasterByDeducCheck("op", DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss"), h));

            // GetpcPayment turns the payment table into CheckOut's payment string, and the first
            // comma field of the result is the checkout number.
            string checkNo = PrePay_NewCheckOut.CheckOut(master, PrePay_NewCheckOut.GetpcPayment(payment), "op", h).Split(',')[0];
            Assert.False(PrePay_NewCheckOut.ValidCheckOut("op", h));
            DataRow saved = PrePay_NewCheckOut.GetCheckOutMasterInfoByNo(checkNo, h).Rows[0];
            Assert.Equal(150m, saved["总收入"]);
            Assert.Equal(-100m, saved["退费总额"]);
            Assert.Equal("-3", saved["最小发票号"]);
            Assert.Equal(50m, PrePay_NewCheckOut.GetCheckOutPaymentInfoByNo(checkNo, h).Select("支付方式='合计'")[0]["数额"]);
            Assert.Equal(50m, PrePay_NewCheckOut.GetCheckOutPaymentInfoByNo_Dynamic(checkNo, h).Rows[0]["支票"]);
            // An empty string is returned because no cancel parameter is set for this hospital.
            Assert.Equal("", PrePay_NewCheckOut.GetCancelCheckParam(h));
            Assert.Equal(checkNo, PrePay_NewCheckOut.GetLastCheckOutNo("op", h));

            // Only a checkout that exists and is not tallied can be cancelled.
            Assert.True(PrePay_NewCheckOut.ValidCancelprePay(checkNo, h));
            Assert.Equal("1", PrePay_NewCheckOut.CancelCheckOut(checkNo, "", "op", h));
            Assert.Equal(0, Count("Prepay_List", h, "CheckoutNo is not null") + Count("Prepay_Checkout", h) + Count("Prepay_Checkout_Payment", h));
            // Once cancelled, the checkout row is gone, so it can no longer be cancelled.
            Assert.False(PrePay_NewCheckOut.ValidCancelprePay(checkNo, h));

            // A tallied checkout is no longer cancellable.
            string tallied = PrePay_NewCheckOut.CheckOut(master, "", "op", h).Split(',')[0];
            // Setting TallyDate marks the checkout as tallied.
            Db.Exec("update Prepay_Checkout set TallyDate=getdate(),TallyOperator='acc' where CheckoutNo='" + tallied + "' and HospitalID='" + h + "'");
            Assert.False(PrePay_NewCheckOut.ValidCancelprePay(tallied, h));
            // The only remaining checkout is tallied, so none is reported as cancellable.
            Assert.Equal("", PrePay_NewCheckOut.GetLastCheckOutNo("op", h));

            // With 取消结帐天数 3, a checkout of two days ago can still be cancelled.
            Db.Exec("insert into G_Parameter(HospitalID,ModuleID,ParamName,ParamValue) values('" + h + "','PrePay',N'取消结帐天数','3');"
                + "insert into Prepay_Checkout(CheckoutNo,CheckoutDate,OperatorNo,HospitalID) values('C2','" + DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss") + "','op','" + h + "')");
            Assert.Equal("C2", PrePay_NewCheckOut.GetLastCheckOutNo("op", h));
        }

        [Fact]
        public void DepositCheckoutStatement()
        {
            string h = SeedDeposits();
            // An unchecked deduction of 20 for patient P1.
            Db.Exec("insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,OperatorNo,HospitalID) values('P1',1,'V1',20,20,1,'op','" + h + "')");
            string hosp = "HospitalID='" + h + "'";
            // Two invoices totalling 150; the voided -3 is left out.
            DataRow minMax = First(PrePay_CheckOut_Query.Get_MinMax_InvoiceAndTime_Count_Cost(new ArrayList { hosp, "HandleType=1" })).Rows[0];
            Assert.Equal(2, minMax["发票张数"]);
            Assert.Equal(150m, minMax["总费用"]);
            Assert.Equal(-100m, First(PrePay_CheckOut_Query.Get_ReInvoice_CountAndSum(new ArrayList { hosp, "HandleType=3" })).Rows[0]["退费金额"]);
            Assert.Equal(2, First(PrePay_CheckOut_Query.Get_NoPrint_CountAndSum(new ArrayList { hosp, "HandleType=1", "PrintFlag=0" })).Rows[0]["未打发票张数"]);
            // One row matches HandleType 9.
            Assert.Equal(1, First(PrePay_CheckOut_Query.Get_ZF_Count(new ArrayList { hosp, "HandleType=9" })).Rows[0]["作废张数"]);
            Assert.Equal(20m, First(PrePay_CheckOut_Query.Get_Deduction_CountAndSum(new ArrayList { hosp })).Rows[0]["扣款金额"]);
            Assert.Equal(50m, First(PrePay_CheckOut_Query.Get_Payment_Info(new ArrayList { hosp, "HandleType<9" })).Select("支付方式='支票'")[0]["金额"]);
            Assert.Equal(50m, First(PrePay_CheckOut_Query.GetData_Prepay_List_Payment_New(new ArrayList { hosp, "HandleType<9" })).Select("支付方式='支票'")[0]["金额"]);
            // All four receipts, including the void and the refund, are attributed to 操作员.
            Assert.Equal(4, First(PrePay_CheckOut_Query.Get_SJ_Info(new ArrayList { hosp })).Select("操作员='操作员'").Length);
            Assert.Equal("病人", First(PrePay_CheckOut_Query.Get_Deduction_Info(new ArrayList { "D.HospitalID='" + h + "'" })).Rows[0]["姓名"]);
            // All four receipts are still unstamped.
            Assert.Equal(4, First(PrePay_CheckOut_Query.Get_CheckOutNo_FromPrepay_list(new ArrayList { hosp, "OperatorNo='op'" })).Rows.Count);
            Assert.Equal(1, First(PrePay_CheckOut_Query.Get_DeductionNo_FromPrePay_Deduction(new ArrayList { hosp })).Rows[0]["UpDeductionNo"]);
            Assert.Equal(150m, First(PrePay_CheckOut_Query.GetData_Prepay_List_MinMaxCountSum_New(new ArrayList { hosp, "HandleType=1" })).Rows[0]["总费用"]);
            // One line per receipt or deduction, each labelled by operation type.
            DataTable lines = First(PrePay_CheckOut_Query.GetData_Prepay_List_InvoiceInfoOrDeductionInfo_New(new ArrayList { hosp }));
            Assert.Equal("退费", lines.Select("收据号='-4'")[0]["操作类型"]);
            Assert.Contains("InvoiceNo", PrePay_CheckOut_Query.GetData_Prepay_List_InvoiceInfoOrDeductionInfo_New_SQL());
        }

        [Fact]
        public void DepositCheckoutRecords_InsertFindDelete()
        {
            string h = SeedDeposits();
            Db.Exec("insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,OperatorNo,HospitalID) values('P1',1,'V1',20,20,1,'op','" + h + "')");
            string hosp = "HospitalID='" + h + "'";
            DateTime now = DateTime.Now;
            // The hashtable keys are column names, and the values are written into the checkout
            // master table.
            Hashtable master = new Hashtable { { "CheckoutNo", "C1" }, { "CheckoutDate", now }, { "Cost", 150m }, { "OperatorNo", "op" }, { "HospitalID", h } };
            string[] receipts = { "-1", "-2", "-3", "-4" };
            // The payment string holds quoted type and amount pairs ended by pipes. It is followed
            // by the receipts to stamp and the deduction numbers to stamp.
            Assert.True(PrePay_CheckOut_Query.InsertCheckOut(h, "op", "C1", "Prepay_Checkout", master, "'现金',0|'支票',50|", receipts, new[] { "1" }, now));
            Assert.Equal(4, Count("Prepay_List", h, "CheckoutNo='C1'"));
            // The stamped deduction's HandleType moves from 1 to 5.
            Assert.Equal(5, Convert.ToInt32(Value("select HandleType from Prepay_Deduction where CheckoutNo='C1' and " + hosp)));

            Assert.Equal("C1", PrePay_CheckOut_Query.Get_CheckOutNo("op", h));
            // A start time an hour before the checkout still finds C1.
            Assert.Equal("C1", PrePay_CheckOut_Query.Get_CheckOutNo("op", h, now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss")));
            // A window ending an hour before the checkout finds nothing.
            Assert.Equal("", PrePay_CheckOut_Query.Get_CheckOutNo("op", h, now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss"), now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss")));
            Assert.Equal("C1", PrePay_CheckOut_Query.Get_CheckOutNo_Setting("op", h, now.AddMinutes(1)));
            DataRow record = First(PrePay_CheckOut_Query.GetData_From_Prepay_CheckOut(new ArrayList { hosp })).Rows[0];
            Assert.Equal("操作员", record["收款员"]);
            DataTable paid = First(PrePay_CheckOut_Query.GetData_From_Prepay_Checkout_payment(new ArrayList { hosp }));
            // The description joins the bank and cheque number from deposit -2.
            Assert.Equal("中行，C9；", paid.Select("支付方式='支票'")[0]["支付说明"]);

            // Deleting clears all stamps and sets the deduction back to HandleType 1.
            Assert.True(PrePay_CheckOut_Query.DeteleCheckOut(h, "C1", "op"));
            Assert.Equal(0, Count("Prepay_List", h, "CheckoutNo is not null") + Count("Prepay_Checkout", h) + Count("Prepay_Checkout_Payment", h)
                + Count("Prepay_Deduction", h, "(CheckoutNo is not null or HandleType<>1)"));

            master["CheckoutNo"] = "C2";
            // Inserts and then deletes C2, so only C3 remains after the next insert.
            Assert.True(PrePay_CheckOut_Query.InsertCheckOut_AMD_PrePay(h, "op", "C2", "Prepay_Checkout", master, "'现金',0|", receipts, now));
            Assert.True(PrePay_CheckOut_Query.DeteleCheckOut_AMD_PrePay(h, "C2", "op"));
            master["CheckoutNo"] = "C3";
            Assert.True(PrePay_CheckOut_Query.InsertCheckOut_New(h, "op", "C3", "Prepay_Checkout", master, "'现金',0|", receipts, now));
            Assert.Equal(4, Count("Prepay_List", h, "CheckoutNo='C3'"));
            Assert.Equal(0, Count("Prepay_Checkout", h, "CheckoutNo='C2'"));
        }

        [Fact]
        public void QueriesByPatient()
        {
            string h = SeedDeposits();
            // Cost 20 and Fee 18 differ, so the asserts below show which one each query reports.
            Db.Exec("insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,DeductionDate,OperatorNo,RecipeNo,HospitalID) values('P1',1,'V1',20,18,1,getdate(),'op',1,'" + h + "')");
            DataRow byPrepay = First(PrePay_CheckOut_Query.GetData_Query_ByPrepay(new ArrayList { "I.HospitalID='" + h + "'" })).Rows[0];
            // Deposits of 150 less the 100 refund give 50; the void appears separately as 30.
            Assert.Equal(50m, byPrepay["交退费费用"]);
            Assert.Equal(30m, byPrepay["作废费用"]);
            DataRow time59 = First(PrePay_CheckOut_Query.GetData_Query_ByPrepay_Time59(new ArrayList { "I.HospitalID='" + h + "'" })).Rows[0];
            Assert.NotEqual(DBNull.Value, time59["开始日期"]);
            Assert.Equal(4, First(PrePay_CheckOut_Query.GetData_QuerySub_ByPrepay(new ArrayList { "L.HospitalID='" + h + "'" })).Rows.Count);
            DataRow byNoCheckOut = First(PrePay_CheckOut_Query.GetData_Query_ByNoCheckOut(new ArrayList { "D.HospitalID='" + h + "'" })).Rows[0];
            Assert.Equal("操作员", byNoCheckOut["扣款员"]);
            // The payable 18 is taken from Fee, and the balance 50 is the net deposit.
            Assert.Equal(new object[] { 18m, 50m }, new[] { byNoCheckOut["应付费用"], byNoCheckOut["预交金余额"] });
            // The empty second argument adds no extra condition.
            DataRow noCheckOut = PrePay_CheckOut_Query.GetData_Query_ByNoCheckOut2(h, "").Rows[0];
            Assert.Equal(18m, noCheckOut["应付费用"]);
            Assert.Equal(50m, noCheckOut["预交金余额"]);
            Assert.Equal("操作员", First(PrePay_CheckOut_Query.GetData_QuerySub_ByNoCheckOut(new ArrayList { "D.HospitalID='" + h + "'" })).Rows[0]["扣款员"]);
        }

        [Fact]
        public void DeductionCheckoutStatementAndRecords()
        {
            string h = SeedSettled();
            // Copied with new ArrayList(al) and then extended, so each query gets its own
            // condition list.
            ArrayList al = new ArrayList { "HospitalID='" + h + "'", "OperatorNo='op'" };
            Assert.Equal("-200", First(PrePay_CheckOut_Query.GetData_PrePay_Deduction_MinMax(al)).Rows[0]["最小发票号"]);
            // No FeeFlag 5 rows exist in this hospital.
            Assert.Equal(0, First(PrePay_CheckOut_Query.GetData_PrePay_Deduction_ZFInvoinceCounts(new ArrayList(al) { "FeeFlag=5" })).Rows[0][0]);
            Assert.Equal(0m, First(PrePay_CheckOut_Query.GetData_PrePay_Deduction_ReInvoiceCountAndCost(new ArrayList(al) { "FeeFlag=3" })).Rows[0]["退费金额"]);
            // Bill -200 was never printed here, so all 100 counts as unprinted.
            Assert.Equal(100m, First(PrePay_CheckOut_Query.GetData_PrePay_Deduction_NoPrintInvoiceCountAndCost(new ArrayList(al) { "InvoicePrintFlag=0" })).Rows[0]["未打票收入"]);
            Assert.Equal(100m, First(PrePay_CheckOut_Query.GetData_PrePay_Deduction_AllCostAndFee(al)).Rows[0]["总收入"]);
            DataTable classes = First(PrePay_CheckOut_Query.GetData_PrePay_Deduction_DetailInfo(al, h));
            Assert.Equal(80m, classes.Select("会计科目代码='A1'")[0]["费用"]);
            Assert.Equal(1, First(PrePay_CheckOut_Query.GetData_Prepay_Deduction_PayMentInfo(al, h, "预交金")).Rows[0]["数据张数"]);
            Assert.Equal(2, First(PrePay_CheckOut_Query.GetData_PrePay_Deduction_Detail_Disp(al, h)).Rows.Count);

            DateTime now = DateTime.Now;
            Hashtable master = new Hashtable { { "CheckoutNo", "K1" }, { "CheckoutDate", now }, { "Cost", 100m }, { "Fee", 100m }, { "OperatorNo", "op" }, { "HospitalID", h } };
            // Details are quoted class, cost and fee entries; payments are quoted type and amount
            // entries; both end with pipes.
            Assert.True(PrePay_CheckOut_Query.InsertCheckOut_Deduction_New(h, "op", "K1", "Prepay_Deduction_Checkout_Master", master, "'A1',80,80|'A2',20,20|", "'预交金',100|", new[] { "-200" }, now));
            // The insert stamps bill -200 with K1.
            Assert.Equal("K1", Value("select CheckoutNo from Prepay_Deduction_Settle_Master where InvoiceNo='-200' and HospitalID='" + h + "'"));
            Assert.Equal("-200", PrePay_CheckOut_Query.GetData_Master_InvoiceNo(al).Rows[0]["UpobillID"]);
            Assert.Equal("K1", PrePay_CheckOut_Query.Get_Deduction_CheckOutNo("op", h));
            Assert.Equal("K1", PrePay_CheckOut_Query.Get_Deduction_CheckOutNo_Setting("op", h, now.AddMinutes(1)));
            Assert.Equal(100m, First(PrePay_CheckOut_Query.GetData_CancelCheck_CheckOutMasterInfo("K1", "op", h)).Rows[0]["总费用"]);
            Assert.Equal("化验收入", First(PrePay_CheckOut_Query.Get_CancelCheck_CheckOutDetail_Ifno("K1", h)).Select("会计科目代码='A1'")[0]["会计科目"]);
            Assert.Equal(100m, First(PrePay_CheckOut_Query.Get_CancelCheck_PayMnet_Info("K1", h)).Rows[0]["数额"]);

            // Deleting clears the bill's stamp and removes K1's master, detail and payment rows.
            Assert.True(PrePay_CheckOut_Query.Detele_Deduction_CheckOut(h, "K1", "op"));
            Assert.Equal(0, Count("Prepay_Deduction_Settle_Master", h, "CheckoutNo is not null") + Count("Prepay_Deduction_Checkout_Master", h)
                + Count("Prepay_Deduction_Checkout_Detail", h) + Count("Prepay_Deduction_Checkout_Payment", h));
        }

        [Fact]
        public void InpatientListAndDepartments()
        {
            string h = Db.NewHospital();
            Db.Exec("insert into G_B_Dept(DeptID,DeptName,HospitalID) values('D1',N'内科','" + h + "');"
                + "insert into G_B_Dept(DeptID,DeptName,HospitalID) values('W1',N'一病区','" + h + "');"
                + "insert into Pat_In_Hospital(PatientID,AdmissionID,HospitalID,Dept,Ward,RoomBedNo,AdmissionDate,Cost,Prepayment,PrepaymentLow) values('P1',1,'" + h + "','D1','W1','5','2026-12-01 09:30:00',300,1000,100)");
            // Reads inpatient P1 with its department and ward names joined in.
            DataRow row = First(PrePay_CheckOut_Query.GetData_CK_Info(new ArrayList { "PIH.HospitalID='" + h + "'" })).Rows[0];
            Assert.Equal("病人", row["姓名"]);
            Assert.Equal("一病区", row["病区"]);
            // The balance is Prepayment 1000 less Cost 300, which is 700.
            Assert.Equal(700m, row["余额"]);
            // Only the date part of the admission time is returned.
            Assert.Equal("2026-12-01", row["入院日期"]);
            // Both seeded rows, D1 and W1, are returned.
            Assert.Equal(2, PrePay_CheckOut_Query.getDeptTable(new ArrayList { "HospitalID='" + h + "'" }).Rows.Count);
        }
    }
}
