/*
 * Tests the deposit functions of PrePay_Main, PrePay_Deduc and PrePay_PatList against a database
 * reached through Db, using patient P1. Each test takes a new hospital id from Db.NewHospital and
 * filters every query on it, so rows from other tests do not affect the figures. Rows are written
 * either by direct SQL or through PrePay and ReturnFee, then read back with Row, Db.Rows or the
 * library's own queries. Balances are checked with GetLeftFee after each step. Receipt numbers are
 * asserted exactly, so the order in which a test creates rows within one hospital matters.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using BLL.Prepay;
using Newtonsoft.Json.Linq;
using PrePayBLL;
using Xunit;

namespace PrePay.Tests
{
    /// <summary>Deposits of one patient, from collection to receipts and reports.</summary>
    public class DepositTests
    {
        /// <summary>Outpatient deposits 300 and refund -50 (plus a voided 999), deduction 100;
        /// admission 2 with deposit 800 and fee 200; unbilled cost 40.</summary>
        private static string SeedBalances()
        {
            // Expected figures: outpatient net deposit is 300 - 50 = 250, and the HandleType 9 row
            // of 999 is left out. The inpatient deposit is 800 and the deduction Fee is 100 (its
            // Cost of 120 is not used), so the balance is 250 + 800 - 100 = 950. Of the costs,
            // only the 40 without an InvoiceNo is unbilled.
            string h = Db.NewHospital();
            Db.Exec("insert into Prepay_List(InvoiceNo,Cost,HandleType,PatientID,HospitalID,AdmissionFlag) values('-1',300,1,'P1','" + h + "',0);"
                + "insert into Prepay_List(InvoiceNo,Cost,HandleType,ReturnInvoiceNo,PatientID,HospitalID,AdmissionFlag) values('-2',-50,3,'-9','P1','" + h + "',0);"
                + "insert into Prepay_List(InvoiceNo,Cost,HandleType,PatientID,HospitalID,AdmissionFlag) values('-3',999,9,'P1','" + h + "',0);"
                + "insert into Prepay_List(InvoiceNo,Cost,HandleType,PatientID,HospitalID,AdmissionFlag,AdmissionID) values('-4',800,1,'P1','" + h + "',1,2);"
                + "insert into Prepay_Deduction(PatientID,DeductionNo,Cost,Fee,HandleType,HospitalID) values('P1',1,120,100,1,'" + h + "');"
                + "insert into Pat_In_Hospital(PatientID,AdmissionID,HospitalID,Fee,SettleFlag) values('P1',1,'" + h + "',0,1);"
                + "insert into Pat_In_Hospital(PatientID,AdmissionID,HospitalID,Fee,SettleFlag) values('P1',2,'" + h + "',200,0);"
                + "insert into Pat_Cost_Detail(PatientID,HospitalID,Cost,Fee,InvoiceNo) values('P1','" + h + "',40,40,null);"
                + "insert into Pat_Cost_Detail(PatientID,HospitalID,Cost,Fee,InvoiceNo) values('P1','" + h + "',70,70,'5')");
            return h;
        }

        /// <summary>
        /// Reads one receipt by number within hospital h; Rows[0] throws if the number does not
        /// exist, so a missing receipt fails the test at that point.
        /// </summary>
        private static DataRow Row(string h, string invoiceNo) =>
            Db.Rows("select * from Prepay_List where InvoiceNo='" + invoiceNo + "' and HospitalID='" + h + "'").Rows[0];

        /// <summary>
        /// Gives operator op a receipt book from start to end with CurrentNo at start; Print and
        /// RePrint take their printed numbers from it and give nothing once it is used up.
        /// </summary>
        private static void Book(string h, int start, int end) =>
            Db.Exec("insert into G_Worker_Invoice(HospitalID,WorkerID,InvoiceType,StartNo,EndNo,CurrentNo) values('" + h + "','op','Prepay'," + start + "," + end + "," + start + ")");

        [Fact]
        public void PatientSummary()
        {
            // Outpatient view (admission id 0): Fee 100 is the deduction fee, Prepays 250 is the
            // net of 300 and -50, and Fee_Left is 250 - 100 = 150.
            string h = SeedBalances();
            JToken outp = JObject.Parse(PrePay_Main.GetPatientInfo("P1", "0", h))["PatientInfo"][0];
            Assert.Equal("病人", (string)outp["Name"]);
            Assert.Equal(100m, (decimal)outp["Fee"]);
            Assert.Equal(250m, (decimal)outp["Prepays"]);
            Assert.Equal(150m, (decimal)outp["Fee_Left"]);
            // Inpatient view of admission 2: Fee is that stay's 200 and Fee_Left is 800 - 200 =
            // 600; an unknown patient gives an empty string instead of JSON.
            JToken inp = JObject.Parse(PrePay_Main.GetPatientInfo("P1", "2", h))["PatientInfo"][0];
            Assert.Equal(200m, (decimal)inp["Fee"]);
            Assert.Equal(800m, (decimal)inp["Prepays"]);
            Assert.Equal(600m, (decimal)inp["Fee_Left"]);
            Assert.Equal("", PrePay_Main.GetPatientInfo("nobody", "0", h));

            Assert.True(PrePay_Main.IsInOutPat("P1", h));
            Assert.False(PrePay_Main.IsInOutPat("nobody", h));
            // The highest admission id comes back as text, and "0" when the patient has none.
            Assert.Equal("2", PrePay_Main.GetMaxAdmissionID("P1", h));
            Assert.Equal("0", PrePay_Main.GetMaxAdmissionID("nobody", h));
            // 950 = 250 + 800 - 100: outpatient and inpatient deposits are pooled, and only the
            // deduction fee is taken off, not the admission fee of 200.
            Assert.Equal(950d, PrePay_Main.GetLeftFee("P1", h));
        }

        [Fact]
        public void DepositBalances()
        {
            string h = SeedBalances();
            // Deposits and their refunds net out, as in PrePay_Main.GetLeftFee.
            Assert.Equal(1050d, PrePay_Deduc.GetSumPrePay("P1", h));
            // This is the deduction Fee of 100, not its Cost of 120.
            Assert.Equal(100d, PrePay_Deduc.GetSumoBillPreDedu("P1", h));
            // Only the 40 without an InvoiceNo counts; the 70 billed under invoice 5 is excluded.
            Assert.Equal(40d, PrePay_Deduc.GetSumiBillPrePay("P1", h));
            Hashtable fee = PrePay_Deduc.GetPatientDeducFee("P1", h);
            // The hashtable's LeftFee must equal GetLeftFee, so both paths agree on 950.
            Assert.Equal(PrePay_Main.GetLeftFee("P1", h), (double)fee["LeftFee"]);
            Assert.Equal(40d, (double)fee["SumiBillPrePay"]);
        }

        [Fact]
        public void CollectDeposit()
        {
            string h = Db.NewHospital();
            // The deposit string holds cost, pay type, bank, cheque number, patient, a label,
            // admission id and admission flag. Unprinted receipts are numbered downward from -1.
            Assert.Equal("-1", PrePay_Main.PrePay("100.00,现金,,,P1,门诊,0,0", "op", h));
            Assert.Equal("-2", PrePay_Main.PrePay("50.00,支票,中行,C9,P1,住院,2,1", "op", h));
            DataRow r = Row(h, "-2");
            Assert.Equal(50m, r["Cost"]);
            Assert.Equal("中行", r["Bank"]);
            Assert.Equal(2, Convert.ToInt32(r["AdmissionID"]));
            Assert.Equal(1, Convert.ToInt32(r["AdmissionFlag"]));
            Assert.Equal(1, Convert.ToInt32(r["HandleType"]));
            // An admission id of 0 is stored as NULL, not as 0.
            Assert.Equal(DBNull.Value, Row(h, "-1")["AdmissionID"]);

            // The other form numbers the receipt from the PreFeeInvoiceNo counter.
            Assert.Equal("1", PrePay_Main.InsertPrePay("70,现金,,,1,备注,P1", "op", h));
            // This receipt is numbered 1, not below zero; the balance is 100 + 50 + 70 = 220.
            Assert.Equal(70m, Row(h, "1")["Cost"]);
            Assert.Equal(220d, PrePay_Main.GetLeftFee("P1", h));
        }

        [Fact]
        public void RefundReceipts_AllAtOnce_ThenWithNewDeposit()
        {
            string h = Db.NewHospital();
            // Creates receipts -1 (100), -2 (50) and -3 (30).
            PrePay_Main.PrePay("100,现金,,,P1,,0,0", "op", h);
            PrePay_Main.PrePay("50,现金,,,P1,,0,0", "op", h);
            PrePay_Main.PrePay("30,现金,,,P1,,0,0", "op", h);

            // Pipe-separated receipts are refunded in list order, -4 for -1 and -5 for -2. Each
            // refund row has the negated cost, HandleType 3, the memo, and ReturnInvoiceNo
            // pointing to the original. An empty deposit string adds no new deposit and the call
            // returns an empty string.
            Assert.Equal("", PrePay_Main.ReturnFee("-1|-2", "", "退", "op", h));
            DataRow refund = Row(h, "-4");
            Assert.Equal(-100m, refund["Cost"]);
            Assert.Equal("-1", refund["ReturnInvoiceNo"]);
            Assert.Equal(3, Convert.ToInt32(refund["HandleType"]));
            Assert.Equal("退", refund["Memo"]);
            Assert.Equal("-2", Row(h, "-5")["ReturnInvoiceNo"]);

            // The rest of the refunded receipt goes back in as a new deposit, numbered below the refund.
            Assert.Equal("-7", PrePay_Main.ReturnFee("-3", "10.00,现金,,,P1,余额,0,0", "退", "op", h));
            // The refund row -6 holds -30, and ReturnFee returns the new deposit -7 of 10. The
            // balance is 180 - 150 - 30 + 10 = 10.
            Assert.Equal(-30m, Row(h, "-6")["Cost"]);
            Assert.Equal(10d, PrePay_Main.GetLeftFee("P1", h));
        }

        [Fact]
        public void RefundWithFeeSql_AndItsRefusals()
        {
            string h = Db.NewHospital();
            // One inpatient receipt, -1, of 100 on admission 1.
            PrePay_Main.PrePay("100,现金,,,P1,,1,1", "op", h);
            // Asking 150 back from a 100 receipt is refused with a message naming the limit, and
            // the balance does not change.
            Assert.Equal("此用户最大可退费金额为 100", PrePay_Main.ReturnFee("-1", "150,现金,,,1,退,P1", "op", "0", "m", "100", h));
            Assert.Equal(100d, PrePay_Main.GetLeftFee("P1", h));

            // Refund 60 of the 100 receipt: the 40 left is a new deposit, the receipt is refunded whole.
            Assert.Equal("1|", PrePay_Main.ReturnFee("-1", "60,现金,,,1,退,P1", "op", "0", "m", "100", h));
            // In this form the new rows take positive numbers: the 40 deposit is 1 and the -100
            // refund is 2. The result is the deposit number followed by a pipe, and the original
            // receipt points to the refund.
            Assert.Equal("2", Row(h, "-1")["ReturnInvoiceNo"]);
            Assert.Equal(-100m, Row(h, "2")["Cost"]);
            Assert.Equal(40m, Row(h, "1")["Cost"]);
            // 100 - 100 + 40 = 40.
            Assert.Equal(40d, PrePay_Main.GetLeftFee("P1", h));
            // The refund row stays on the inpatient receipt's admission.
            Assert.Equal(0m, (decimal)JObject.Parse(PrePay_Main.GetPatientInfo("P1", "1", h))["PatientInfo"][0]["Prepays"]);

            // A deduction of 100 brings the balance to 40 - 100 = -60, so nothing is refundable
            // and the refund of receipt 1 is refused.
            Db.Exec("insert into Prepay_Deduction(PatientID,DeductionNo,Cost,Fee,HandleType,HospitalID) values('P1',1,100,100,1,'" + h + "')");
            Assert.Equal("当前没有没有可退金额", PrePay_Main.ReturnFee("1", "10,现金,,,1,退,P1", "op", "0", "m", "40", h));
        }

        [Fact]
        public void VoidDeposits()
        {
            string h = Db.NewHospital();
            // Deposits of 100 and 50 against a deduction of 40, added below.
            PrePay_Main.PrePay("100,现金,,,P1,,0,0", "op", h);
            PrePay_Main.PrePay("50,现金,,,P1,,0,0", "op", h);
            Db.Exec("insert into Prepay_Deduction(PatientID,DeductionNo,Cost,Fee,HandleType,HospitalID) values('P1',1,40,40,1,'" + h + "')");
            // Voiding the 100 leaves 50 against the 40 deducted; voiding the 50 as well is refused.
            Assert.Equal(1, PrePay_Main.CancelFee("-1", "作废", "P1", h));
            // CancelFee returns 1 on success: the receipt becomes HandleType 9 with the memo,
            // which leaves 50 - 40 = 10.
            Assert.Equal(9, Convert.ToInt32(Row(h, "-1")["HandleType"]));
            Assert.Equal("作废", Row(h, "-1")["Memo"]);
            // Voiding -2 as well would leave 0 - 40 = -40, so CancelFee returns 3 and the receipt
            // stays at HandleType 1.
            Assert.Equal(3, PrePay_Main.CancelFee("-2", "作废", "P1", h));
            Assert.Equal(1, Convert.ToInt32(Row(h, "-2")["HandleType"]));
            Assert.Equal(10d, PrePay_Main.GetLeftFee("P1", h));
            // CancelFees voids without that check and records the operator and a settle date. It
            // returns an empty string, and the balance drops to -40.
            Assert.Equal("", PrePay_Main.CancelFees("-2", "op2", h));
            DataRow voided = Row(h, "-2");
            Assert.Equal(9, Convert.ToInt32(voided["HandleType"]));
            Assert.Equal("op2", voided["SettleOperNo"]);
            Assert.NotEqual(DBNull.Value, voided["SettleDate"]);
            Assert.Equal(-40d, PrePay_Main.GetLeftFee("P1", h));
        }

        [Fact]
        public void PrintReceipts()
        {
            string h = Db.NewHospital();
            // A book of two numbers, 1000 and 1001, for operator op.
            Book(h, 1000, 1001);
            Db.Exec("insert into G_B_Dept(DeptID,DeptName,HospitalID) values('D1',N'内科','" + h + "');"
                + "insert into G_B_Dept(DeptID,DeptName,HospitalID) values('D2',N'外科','" + h + "');"
                + "insert into Pat_In_Hospital(PatientID,AdmissionID,HospitalID,Dept,SettleFlag) values('P1',1,'" + h + "','D1',1);"
                + "insert into Pat_In_Hospital(PatientID,AdmissionID,HospitalID,Dept,SettleFlag) values('P1',2,'" + h + "','D2',0)");
            // Receipt -1: 100 on admission 1.
            PrePay_Main.PrePay("100,现金,,,P1,,1,1", "op", h);

            // Printing renumbers the receipt to the next book number rather than adding a row:
            // 1000 gets PrintFlag 1 and -1 no longer exists.
            Assert.Equal("1000", PrePay_Main.Print("-1", "op", h));
            Assert.Equal(1, Convert.ToInt32(Row(h, "1000")["PrintFlag"]));
            Assert.Equal(0, Db.Rows("select * from Prepay_List where InvoiceNo='-1' and HospitalID='" + h + "'").Rows.Count);
            // Unprinted receipts keep internal numbers below zero, apart from the book's numbers.
            Assert.Equal("-1", PrePay_Main.PrePay("60,现金,,,P1,,2,1", "op", h));

            // Void and reprint under the next number of the book: the deposit moves, the balance stays.
            Assert.Equal("1001", PrePay_Main.Print("1000", "op", "重打", "P1", h));
            Assert.Equal(9, Convert.ToInt32(Row(h, "1000")["HandleType"]));
            Assert.Equal(1, Convert.ToInt32(Row(h, "1001")["HandleType"]));
            Assert.Equal(100m, Row(h, "1001")["Cost"]);
            Assert.Equal(100m, (decimal)JObject.Parse(PrePay_Main.GetPatientInfo("P1", "1", h))["PatientInfo"][0]["Prepays"]);
            Assert.Equal(160d, PrePay_Main.GetLeftFee("P1", h));

            // The book is used up: nothing is printed, nothing is voided.
            Assert.Equal("", PrePay_Main.Print("-1", "op", h));
            // The failed Print leaves -1 with PrintFlag 0.
            Assert.Equal(0, Convert.ToInt32(Row(h, "-1")["PrintFlag"]));
            // Reprinting 1001 with no number left also fails and leaves it live.
            Assert.Equal("", PrePay_Main.Print("1001", "op", "重打", "P1", h));
            Assert.Equal(1, Convert.ToInt32(Row(h, "1001")["HandleType"]));
            // With the book empty, RePrint writes neither a refund row -2 nor a row with an empty
            // number.
            Assert.Equal("", PrePay_Main.RePrint("-1", "op", h));
            Assert.Equal(0, Db.Rows("select * from Prepay_List where InvoiceNo in ('','-2') and HospitalID='" + h + "'").Rows.Count);
            Assert.Equal(160d, PrePay_Main.GetLeftFee("P1", h));

            // A fresh book from 2000 to 2010.
            Book(h, 2000, 2010);
            // RePrint refunds the unprinted -1 into -2 (-60, linked back to -1) and issues a
            // printed 2000 for the same 60. Admission 2 nets 60 - 60 + 60 = 60.
            Assert.Equal("2000", PrePay_Main.RePrint("-1", "op", h));
            Assert.Equal(-60m, Row(h, "-2")["Cost"]);
            Assert.Equal("-1", Row(h, "-2")["ReturnInvoiceNo"]);
            Assert.Equal(1, Convert.ToInt32(Row(h, "2000")["PrintFlag"]));
            Assert.Equal(60m, (decimal)JObject.Parse(PrePay_Main.GetPatientInfo("P1", "2", h))["PatientInfo"][0]["Prepays"]);

            // One receipt gives one row, with the department of its own stay.
            DataTable info = PrePay_Main.PrintInfo("2000", h);
            // DeptName comes from D2, the department of admission 2, to which receipt 2000
            // belongs.
            Assert.Single(info.Rows);
            Assert.Equal("病人", info.Rows[0]["Name"]);
            Assert.Equal("外科", info.Rows[0]["DeptName"]);
            // 160 = 100 on 1001 (admission 1) + 60 net on admission 2; the voided 1000 would make
            // it 260 if it were counted.
            Assert.Equal(60m, info.Rows[0]["Cost"]);
            // SumPre counts the inpatient deposits of both stays.
            Assert.Equal(160m, info.Rows[0]["SumPre"]);
        }

        [Fact]
        public void GridSqlRunsAndPages()
        {
            string h = Db.NewHospital();
            // Receipts -1, -2 and -3, then a refund -4 of -1 with no new deposit, giving four
            // rows.
            PrePay_Main.PrePay("100,现金,,,P1,,0,0", "op", h);
            PrePay_Main.PrePay("50,现金,,,P1,,0,0", "op", h);
            PrePay_Main.PrePay("30,现金,,,P1,,0,0", "op", h);
            PrePay_Main.ReturnFee("-1", "", "", "op", h);

            // GetPrePaySQL only builds query text from the condition list; the test runs it
            // through Db.Rows.
            string sql = PrePay_Main.GetPrePaySQL(new ArrayList { "Prepay_List.HospitalID='" + h + "'" });
            DataTable all = Db.Rows(sql);
            Assert.Equal(4, all.Rows.Count);
            DataRow refund = all.Select("InvoiceNo='-4'")[0];
            // Codes are turned into text: HandleType 3 becomes 退费, AdmissionFlag 0 becomes 门诊, and
            // the operator appears by name.
            Assert.Equal("退费", refund["HandleTypeName"]);
            Assert.Equal("操作员", refund["OperatorName"]);
            Assert.Equal("门诊", refund["AdmissionFlag"]);
            // The original receipt shows the refund's number in ReturnInvoiceNo.
            Assert.Equal("-4", all.Select("InvoiceNo='-1'")[0]["ReturnInvoiceNo"]);
            // tempRowNumber numbers the rows, so a between filter returns one page, here rows 2
            // and 3.
            Assert.Equal(2, Db.Rows("select * from (" + sql + ") t where tempRowNumber between 2 and 3").Rows.Count);

            // A deduction and its refund on visit V1.
            Db.Exec("insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,DeductionDate,HospitalID) values('P1',1,'V1',20,20,1,'2026-01-02','" + h + "');"
                + "insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,DeductionDate,HospitalID) values('P1',2,'V1',-20,-20,3,'2026-01-03','" + h + "')");
            DataTable deducts = Db.Rows(PrePay_Main.GetPreDeductSQL(new ArrayList { "HospitalID='" + h + "'" }));
            // HandleType comes back as text; the OrderBy puts 扣费 first, so the check does not
            // depend on the query's row order.
            Assert.Equal(new[] { "扣费", "退费" }, deducts.Rows.Cast<DataRow>().Select(r => (string)r["HandleType"]).OrderBy(x => x == "退费").ToArray());
            // DeductionDate is returned as a date-only string.
            Assert.Equal("2026-01-02", deducts.Select("DeductionNo=1")[0]["DeductionDate"]);

            // This query pages on tempRownumber, with a lower-case n. Row 2 is the second of the
            // two deductions, joined to the patient's name.
            string detail = PrePay_Deduc.GetPraPayDeducDetail(new ArrayList { "Prepay_Deduction.HospitalID='" + h + "'" });
            DataTable page = Db.Rows("select * from (" + detail + ") t where tempRownumber=2");
            Assert.Single(page.Rows);
            Assert.Equal("病人", page.Rows[0]["Name"]);
        }

        [Fact]
        public void RecipeDrugDetail()
        {
            string h = Db.NewHospital();
            // The department id is unique per hospital. Recipe 1 of V1 has one line in
            // Drug_Recipe_Detail and two in Drug_Recipe_Detail_Temp; recipe 2 has one temp line.
            Db.Exec("insert into G_B_Dept(DeptID,DeptName,HospitalID) values('D" + h + "',N'西药房','" + h + "');"
                + "insert into Drug_Recipe_Master_Temp(VisitNo,RecipeNo,StockDept,HospitalID) values('V1',1,'D" + h + "','" + h + "');"
                + "insert into Drug_Recipe_Detail(VisitNo,RecipeNo,No,DrugName,Cost,HospitalID) values('V1',1,1,N'阿莫西林',12.5,'" + h + "');"
                + "insert into Drug_Recipe_Detail_Temp(VisitNo,RecipeNo,No,DrugName,Cost,HospitalID) values('V1',1,1,N'阿莫西林',12.5,'" + h + "');"
                + "insert into Drug_Recipe_Detail_Temp(VisitNo,RecipeNo,No,DrugName,Cost,HospitalID) values('V1',1,2,N'布洛芬',8,'" + h + "');"
                + "insert into Drug_Recipe_Detail_Temp(VisitNo,RecipeNo,No,DrugName,Cost,HospitalID) values('V1',2,1,N'别的处方',8,'" + h + "')");
            // Two rows come back: recipe 2 is excluded, and the amoxicillin line present in both
            // detail tables counts once. Each row carries the stock department's name.
            DataTable dt = PrePay_Main.getRecipeDetail("V1", "1", h, "", "");
            Assert.Equal(2, dt.Rows.Count);
            Assert.All(dt.Rows.Cast<DataRow>(), r => Assert.Equal("西药房", r["DeptName"]));
            // The sort column and direction are passed as text; Cost asc puts 8 before 12.5.
            dt = PrePay_Main.getRecipeDetail("V1", "1", h, "Cost", "asc");
            Assert.Equal(new[] { 8m, 12.5m }, dt.Rows.Cast<DataRow>().Select(r => (decimal)r["Cost"]).ToArray());
        }

        [Fact]
        public void DepositReports_WithAndWithoutOperator()
        {
            string h = Db.NewHospital();
            // An operator id unique to this hospital, so the per-operator report sees only these
            // receipts.
            string op = "pl" + h;
            // Renames the patient per hospital and adds an unbilled cost of 30 and two admissions
            // with fees of 500 and 800.
            Db.Exec("update Pat_Master_Info set Name=N'报表" + h + "' where HospitalID='" + h + "';"
                + "insert into Pat_Cost_Detail(PatientID,HospitalID,Cost,Fee) values('P1','" + h + "',30,30);"
                + "insert into Pat_Admission_Info(PatientID,AdmissionID,HospitalID,Fee) values('P1',1,'" + h + "',500);"
                + "insert into Pat_Admission_Info(PatientID,AdmissionID,HospitalID,Fee) values('P1',2,'" + h + "',800)");
            // Deposits of 100 and 50 by that operator, then the 50 is refunded.
            PrePay_Main.PrePay("100,现金,,,P1,,0,0", op, h);
            PrePay_Main.PrePay("50,现金,,,P1,,0,0", op, h);
            PrePay_Main.ReturnFee("-2", "", "", op, h);

            PrePay_PatList byOperator = new PrePay_PatList(DateTime.Today, DateTime.Today, op);
            // CollectFee is 150, counting both deposits before the refund; CostFee is the cost of
            // 30.
            Collect collect = byOperator.GetCollectFee().Single();
            Assert.Equal("报表" + h, collect.PatName);
            Assert.Equal(150m, collect.CollectFee);
            Assert.Equal(30m, collect.CostFee);
            Refund refund = byOperator.GetRefundFee().Single();
            // The refund is reported as negative, -50.
            Assert.Equal(-50m, refund.RefundFee);
            Assert.Equal(30m, refund.CostFee);

            foreach (PrePay_PatList report in new[] { byOperator, new PrePay_PatList(DateTime.Today, DateTime.Today, null) })
            {
                // With or without an operator, the DataTable forms give the same figures.
                // Collected is 150, and 住院费用 is 800 from admission 2, not 500 or 1300. The refund
                // appears as a positive 50.
                DataRow c = report.GetCollectFeeDt(h).Rows.Cast<DataRow>().Single();
                Assert.Equal(150m, c["收预缴金金额"]);
                Assert.Equal(800m, c["住院费用"]);
                Assert.Equal(50m, report.GetRefundFeeDt(h).Rows[0]["退预缴金金额"]);
            }
            // A range of tomorrow contains none of today's receipts.
            Assert.Empty(new PrePay_PatList(DateTime.Today.AddDays(1), DateTime.Today.AddDays(1), op).GetCollectFee());

            // Settlements with a supplement of 50 and a refund of 40, here and in another hospital;
            // a start date left at its default is no bound.
            string other = Db.NewHospital();
            // The same settlement rows go into both hospitals: HandleType 5 receipts of 200 and
            // 300, settled by payments of 250 and 260.
            foreach (string x in new[] { h, other })
            {
                Db.Exec("insert into Prepay_List(InvoiceNo,Cost,HandleType,PatientID,HospitalID,PatInvoiceNo) values('5',200,5,'P1','" + x + "','S1');"
                    + "insert into Prepay_List(InvoiceNo,Cost,HandleType,PatientID,HospitalID,PatInvoiceNo) values('6',300,5,'P1','" + x + "','S2');"
                    + "insert into Pat_Cost_Settle_Master(InvoiceNo,HospitalID,Payment,SettleDate) values('S1','" + x + "',250,getdate());"
                    + "insert into Pat_Cost_Settle_Master(InvoiceNo,HospitalID,Payment,SettleDate) values('S2','" + x + "',260,getdate())");
            }
            // The start date is default(DateTime) and the end date is today.
            PrePay_PatList unbounded = new PrePay_PatList(default, DateTime.Today, null);
            // Collected is 150 + 50 = 200, where 50 is S1's payment of 250 over its deposit of
            // 200; the other hospital's rows are not counted.
            Assert.Equal(200m, unbounded.GetCollectFeeDt(h).Rows.Cast<DataRow>().Single()["收预缴金金额"]);
            // Refunded is 50 + 40 = 90, where 40 is S2's deposit of 300 less its payment of 260.
            Assert.Equal(90m, unbounded.GetRefundFeeDt(h).Rows.Cast<DataRow>().Single()["退预缴金金额"]);
        }
    }
}
