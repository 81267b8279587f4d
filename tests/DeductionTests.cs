/*
 * Drives the prepay deduction flow end to end through the DAL database that Db sets up. It covers
 * deductions built from fee XML and their strikes, and settlement into invoices under both
 * invoice-generation rules. It also covers rollback of a failing settlement, cancellation, refunds
 * with their refusals, insurance item lists, and moving deposits between admissions. Each test
 * works in a fresh hospital from Db.NewHospital or SeedBill, and every count and lookup filters on
 * that hospital, so tests share the database but never each other's rows. Settle assumes
 * SeedBill's state: deductions 1 and 2 and deposit "-1" of 500.
 */
using System;
using System.Data;
using System.Linq;
using BLL.Prepay;
using DAL;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrePay.Tests
{
    /// <summary>Outpatient deductions from the deposit, their settlement, cancellation and refund.</summary>
    public class DeductionTests
    {
        /// <summary>
        /// The subclass gives the tests access to PrepayDeduc and PreDeducStrike. Both return SQL
        /// text rather than writing anything, so each test passes the result to Db.Exec.
        /// </summary>
        private class Deduc : PrePay_Deduc
        {
            /// <summary>
            /// The batch returned by Deduct can be joined with the one from Strike and run in a
            /// single Exec, as the tests do.
            /// </summary>
            public string Deduct(string xml, string h) => PrepayDeduc(xml, h);
            public string Strike(string xml, string h) => PreDeducStrike(xml, h);
        }

        /// <summary>
        /// Arguments come in pairs of cost and recipe number. For example, ("80","1","20","2")
        /// gives two fee elements: 80 on recipe 1 and 20 on recipe 2. An odd count fails at index i
        /// + 1.
        /// </summary>
        private static string FeeXml(params string[] costAndRecipe)
        {
            string items = "";
            for (int i = 0; i < costAndRecipe.Length; i += 2)
            {
                // The cost is written into both the cost and fee elements. The operator is "op",
                // the worker Db.NewHospital creates.
                items += "<fee><cost>" + costAndRecipe[i] + "</cost><fee>" + costAndRecipe[i] + "</fee><operdate>2026-12-01 08:00:00</operdate>"
                    + "<operator>op</operator><recipeno>" + costAndRecipe[i + 1] + "</recipeno></fee>";
            }
            // Patient P1 and visit V1 match the rows seeded by NewHospital and SeedBill.
            return "<root><patient id=\"P1\" visitno=\"V1\"/><data><item>" + items + "</item></data></root>";
        }

        /// <summary>Visit V1 with recipe 1 (30 + 50) and recipe 2 (20) waiting to be billed, deducted as
        /// deductions 1 (80) and 2 (20), and a deposit "-1" of 500.</summary>
        private static string SeedBill(string rule = "0")
        {
            // The rule argument is stored as the oBILL parameter. The tests pass "0" and expect
            // one invoice per settlement, or pass "1" and expect one invoice per deduction.
            string h = Db.NewHospital();
            Db.Exec("insert into G_Parameter(HospitalID,ModuleID,ParamName,ParamValue) values('" + h + "','oBILL',N'门诊收费发票生成原则','" + rule + "');"
                + "insert into G_B_Dept(DeptID,DeptName,HospitalID) values('D1',N'内科','" + h + "');"
                + "insert into oBill_Recipe_Master_Temp(VisitNo,RecipeNo,PatientID,Name,OrderDept,ItemSet,SourceFlag,HospitalID) values('V1',1,'P1',N'病人','D1',1,12,'" + h + "');"
                + "insert into oBill_Recipe_Master_Temp(VisitNo,RecipeNo,PatientID,Name,OrderDept,ItemSet,SourceFlag,HospitalID) values('V1',2,'P1',N'病人','D1',1,12,'" + h + "');"
                + Detail(h, 1, 1, "X1", "血常规", 30) + Detail(h, 1, 2, "X2", "尿常规", 50) + Detail(h, 2, 1, "X3", "注射", 20));
            // Deductions are made before the deposit, so the deposit is the hospital's first and
            // gets number "-1", which Settle passes in.
            Db.Exec(new Deduc().Deduct(FeeXml("80", "1", "20", "2"), h));
            // The deposit amount is the first comma-separated field and the patient ID is the
            // fifth.
            PrePay_Main.PrePay("500,现金,,,P1,,0,0", "op", h);
            return h;
        }

        /// <summary>
        /// Price, Cost and Fee all equal cost, with amount 1, and every row gets the same invoice
        /// class. The trailing semicolon lets several of these statements be joined into one Exec
        /// batch. The name goes into an N'' literal as it is, so it must not contain an apostrophe.
        /// </summary>
        private static string Detail(string h, int recipe, int no, string code, string name, int cost) =>
            "insert into oBill_Recipe_Detail_Temp(VisitNo,RecipeNo,No,PriceClass,PriceCode,PriceName,PriceSpec,Unit,PerformDept,Price,Amount,ItemSet,Cost,Fee,InvoiceClass,HospitalID) "
            + "values('V1'," + recipe + "," + no + ",'C1','" + code + "',N'" + name + "',N'次',N'次','D1'," + cost + ",1,1," + cost + "," + cost + ",N'检验费','" + h + "');";

        /// <summary>
        /// The hospital filter is always applied. The default where of 1=1 counts every row of that
        /// hospital.
        /// </summary>
        private static int Count(string table, string h, string where = "1=1") =>
            Convert.ToInt32(Db.Scalar("select count(*) from " + table + " where HospitalID='" + h + "' and " + where));

        private static object Value(string sql) => Db.Scalar(sql);

        /// <summary>
        /// The deposit list is already quoted as SQL, "'-1'". The defaults pay the 100 total of
        /// deductions 1 (80) and 2 (20) from the deposit, and record the remaining 500 - 100 = 400
        /// as a new deposit. The result reads as status|settlement invoices|new deposit, for
        /// example "1|-200|-2".
        /// </summary>
        private static string Settle(string h, string prePayInfo = "400,现金", string payment = "预交金,100", string insurType = "") =>
            PrePay_Deduc_Settle.SettleDeduc("P1", "'-1'", "1,2", prePayInfo, "P1,病人,男,自费", "100,100", payment, "op", h, "", insurType, "<insur a='1'/>", "<pat/>", "rb");

        [Fact]
        public void DeductionsFromFeeXml_AndTheirStrike()
        {
            string h = Db.NewHospital();
            Deduc deduc = new Deduc();
            Db.Exec(deduc.Deduct(FeeXml("30", "1", "50", "2"), h));
            Assert.Equal(2, Count("Prepay_Deduction", h, "HandleType=1"));
            Assert.Equal(50m, Value("select Fee from Prepay_Deduction where DeductionNo=2 and HospitalID='" + h + "'"));

            // The strike becomes deduction 3 and points back to deduction 1. The sum still waiting
            // afterwards is 80 - 30 = 50.
            Db.Exec(deduc.Strike(FeeXml("30", "1"), h));
            DataRow strike = Db.Rows("select * from Prepay_Deduction where DeductionNo=3 and HospitalID='" + h + "'").Rows[0];
            Assert.Equal(-30m, strike["Cost"]);
            Assert.Equal(1, strike["ReturnDeductionNo"]);
            Assert.Equal(3, Convert.ToInt32(strike["HandleType"]));
            Assert.Equal(50d, PrePay_Deduc.GetSumoBillPreDedu("P1", h));

            // Recipe 1 struck again: nothing left to reverse; recipe 7 with two rows: two reversals, two numbers.
            Db.Exec(deduc.Strike(FeeXml("30", "1"), h) + deduc.Deduct(FeeXml("5", "7", "6", "7"), h));
            // Recipe 7 holds deductions 4 (5) and 5 (6). The reversals, 6 and 7, take their
            // amounts from those rows (-5, -6), not from the 11 in the XML. That brings the total
            // to 7 rows, with nothing added by the second strike of recipe 1.
            Db.Exec(deduc.Strike(FeeXml("11", "7"), h));
            Assert.Equal(7, Count("Prepay_Deduction", h));
            Assert.Equal(1, Count("Prepay_Deduction", h, "DeductionNo=7 and Cost=-6"));
        }

        [Fact]
        public void SettleOneInvoicePerSettlement()
        {
            string h = SeedBill("0");
            // Under rule 0 both deductions go on invoice -200 for 100. The spent deposit -1 is
            // linked to it, and -2 holds the 400 left over.
            Assert.Equal("1|-200|-2", Settle(h));
            Assert.Equal(100m, Value("select Cost from Prepay_Deduction_Settle_Master where InvoiceNo='-200' and HospitalID='" + h + "'"));
            Assert.Equal(2, Count("Prepay_Deduction", h, "HandleType=5 and InvoiceNo='-200'"));
            Assert.Equal("-200", Value("select PatInvoiceNo from Prepay_List where InvoiceNo='-1' and HospitalID='" + h + "'"));
            Assert.Equal(400m, Value("select Cost from Prepay_List where InvoiceNo='-2' and HospitalID='" + h + "'"));
            Assert.Equal(3, Count("oBill_Recipe_Detail", h, "oBillID='1'"));
            Assert.Equal(0, Count("oBill_Recipe_Detail_Temp", h) + Count("oBill_Recipe_Master_Temp", h));
            Assert.Equal(400d, PrePay_Main.GetLeftFee("P1", h));

            Assert.Equal(100m, Value("select sum(Cost) from Prepay_Deduction_Settle_Detail where InvoiceNo='-200' and HospitalID='" + h + "'"));
            Assert.Equal(100m, Value("select Fee from Prepay_Deduction_Settle_Payment where InvoiceNo='-200' and PaymentType='预交金' and HospitalID='" + h + "'"));
            // After -200 has been used, the next invoice number reported is -201.
            Assert.Equal("-201", PrePay_Deduc_Settle.GetMaxoBillInvoiceNo(h));
            Assert.Equal("-400", PrePay_Deduc_Settle.GetDeducMasterInvocieNo(h));

            // Renaming the printed invoice to 8001 carries across the settlement master, which is
            // then flagged as printed, and across both deductions and the payment row. The three
            // detail lines are still found under the new number.
            PrePay_Deduc_Settle.UpdatePrintInvoiceNo("-200", "8001", h);
            Assert.Equal(1, Convert.ToInt32(Value("select InvoicePrintFlag from Prepay_Deduction_Settle_Master where InvoiceNo='8001' and HospitalID='" + h + "'")));
            Assert.Equal(2, Count("Prepay_Deduction", h, "InvoiceNo='8001'"));
            Assert.Equal(1, Count("Prepay_Deduction_Settle_Payment", h, "InvoiceNo='8001'"));
            Assert.Equal(3, PrePay_Deduc_Settle.GetSettleDeducDetail("8001", h).Rows.Count);
        }

        [Fact]
        public void SettleOneInvoicePerDeduction_WithInsurance()
        {
            string h = SeedBill("1");
            // An empty prePayInfo leaves the third part of the result empty, because no new
            // deposit is written. Rule 1 gives deduction 1 invoice -201 (80) and deduction 2
            // invoice -202 (20).
            Assert.Equal("1|-201,-202|", Settle(h, "", "预交金,100", "1"));
            Assert.Equal(80m, Value("select Cost from Prepay_Deduction_Settle_Master where InvoiceNo='-201' and HospitalID='" + h + "'"));
            Assert.Equal("-202", Value("select InvoiceNo from Prepay_Deduction where DeductionNo=2 and HospitalID='" + h + "'"));
            Assert.Equal(2, Count("oBill_Invoice", h));
            DataRow insur = Db.Rows("select * from Insur_oBill where HospitalID='" + h + "'").Rows[0];
            Assert.Equal("obill", insur["Source"]);
            // The insurance XML passed to SettleDeduc is stored as it is.
            Assert.Equal("<insur a='1'/>", insur["InsurXml"]);
            Assert.Contains("血常规", (string)insur["ItemList"]);

            // Recipe 2 struck and deducted again (3, 4) among the settled ones, recipe 1 of two invoice classes,
            // for a patient ID with an apostrophe.
            h = SeedBill("1");
            // The strike of deduction 2 becomes 3 (-20), and the new deduction on recipe 2 becomes
            // 4 (20).
            Db.Exec(new Deduc().Strike(FeeXml("20", "2"), h) + new Deduc().Deduct(FeeXml("20", "2"), h));
            Db.Exec("update Prepay_Deduction set PatientID='P''1' where HospitalID='" + h + "';update oBill_Recipe_Master_Temp set PatientID='P''1' where HospitalID='" + h + "';"
                + "update oBill_Recipe_Detail_Temp set InvoiceClass=N'治疗费' where PriceCode='X2' and HospitalID='" + h + "'");
            // Settling 1,2,3,4 still yields two invoices. The struck pair 2 and 3 nets to zero and
            // 4 takes -202. Recipe 1 keeps both of its lines on -201 even though they now have
            // different invoice classes, giving three detail rows in all.
            Assert.Equal("1|-201,-202|", PrePay_Deduc_Settle.SettleDeduc("P'1", "'-1'", "1,2,3,4", "", "P'1,病人,男,自费", "100,100", "预交金,100", "op", h, "", "1", "<insur/>", "<pat/>", "rb"));
            Assert.Equal("-202", Value("select InvoiceNo from Prepay_Deduction where DeductionNo=4 and HospitalID='" + h + "'"));
            Assert.Equal(2, Count("Prepay_Deduction_Settle_Detail", h, "InvoiceNo='-201'"));
            Assert.Equal(20m, Value("select sum(Cost) from Prepay_Deduction_Settle_Detail where InvoiceNo='-202' and HospitalID='" + h + "'"));
            Assert.Equal(3, Count("Prepay_Deduction_Settle_Detail", h));
            Assert.Equal(3, Count("oBill_Recipe_Detail", h));
        }

        [Fact]
        public void FailingSettlementWritesNothing()
        {
            string h = SeedBill("0");
            // The non-numeric payment amount fails the call. The assertions that follow show that
            // none of its earlier writes remain: no master, bill or settled deduction, the recipe
            // temp rows are still there, and the deposit is unchanged.
            Assert.Throws<ApplicationException>(() => Settle(h, "400,现金", "预交金,abc"));
            Assert.Equal(0, Count("Prepay_Deduction_Settle_Master", h) + Count("oBill_Master", h) + Count("Prepay_Deduction", h, "HandleType=5"));
            Assert.Equal(2, Count("oBill_Recipe_Master_Temp", h));
            Assert.Equal(1, Convert.ToInt32(Value("select HandleType from Prepay_List where InvoiceNo='-1' and HospitalID='" + h + "'")));
        }

        [Fact]
        public void CancelSettlementRestoresDeductions()
        {
            string h = SeedBill("0");
            Settle(h);
            PrePay_Deduc_Settle.UpdatePrintInvoiceNo("-200", "8801", h);
            // FeeDate is formatted to whole seconds before it is passed on as text.
            string feeDate = ((DateTime)Value("select FeeDate from oBill_Master where HospitalID='" + h + "'")).ToString("yyyy-MM-dd HH:mm:ss");
            string oBillID;
            // GetoBillIDByInvoiceNo takes a CBase with an open transaction, which is committed
            // once the ID has been read.
            using (CBase dbo = new CBase())
            {
                dbo.BeginTransaction();
                oBillID = PrePay_Deduc_Settle.GetoBillIDByInvoiceNo(dbo, "8801", feeDate, "op", h);
                dbo.Commit();
            }
            Assert.Equal("1", oBillID);

            // The first part of the result is the new deposit -3, which returns the 100 to the
            // patient. The deductions go back to HandleType 1 with no invoice, the original master
            // gets FeeFlag 3, and a refund master plus bill 2 carry -100. The recipes are rebuilt
            // in the temp tables so they can be settled again.
            Assert.Equal("-3|1", PrePay_Deduc_Settle.CancelDeduc("P1", "8801", "op", feeDate, "op", h, "100", oBillID, "V1"));
            Assert.Equal(2, Count("Prepay_Deduction", h, "HandleType=1 and InvoiceNo is null"));
            Assert.Equal(3, Convert.ToInt32(Value("select FeeFlag from Prepay_Deduction_Settle_Master where InvoiceNo='8801' and HospitalID='" + h + "'")));
            Assert.Equal(-100m, Value("select Cost from Prepay_Deduction_Settle_Master where RefundInvoiceNo='8801' and HospitalID='" + h + "'"));
            Assert.Equal(-100m, Value("select sum(Cost) from oBill_Recipe_Detail where oBillID='2' and HospitalID='" + h + "'"));
            Assert.Equal(2, Count("oBill_Recipe_Master_Temp", h, "SourceFlag=12"));
            Assert.Equal(3, Count("oBill_Recipe_Detail_Temp", h));
            Assert.Equal(100m, Value("select Cost from Prepay_List where InvoiceNo='-3' and HospitalID='" + h + "'"));

            // Insert_Cancel_Prepay2 returns SQL, like the Deduc methods. After it runs, deposit -1
            // has HandleType 1.
            Db.Exec(PrePay_Deduc_Settle.Insert_Cancel_Prepay2("P1", h, "8801"));
            Assert.Equal(1, Convert.ToInt32(Value("select HandleType from Prepay_List where InvoiceNo='-1' and HospitalID='" + h + "'")));
        }

        [Fact]
        public void RefundDeduction_AndRefusalsAfterDispensingOrExam()
        {
            string h = SeedBill();
            // A refund of deduction 1 (80) adds deduction 3 at -80, which points back to it, and
            // marks the original with HandleType 3.
            Assert.Equal("1", PrePay_Deduc_Settle.DeducRefund("P1", "V1", "1", "1", "op", h));
            DataRow refund = Db.Rows("select * from Prepay_Deduction where ReturnDeductionNo=1 and HospitalID='" + h + "'").Rows[0];
            Assert.Equal(3, refund["DeductionNo"]);
            Assert.Equal(-80m, refund["Cost"]);
            Assert.Equal(3, Convert.ToInt32(Value("select HandleType from Prepay_Deduction where DeductionNo=1 and HospitalID='" + h + "'")));

            Db.Exec("insert into Drug_Recipe_Master(VisitNo,RecipeNo,Cost,HospitalID) values('V1',2,20,'" + h + "')");
            // The exact refusal text is asserted, including its trailing spaces, so any change to
            // the message breaks this test.
            Assert.Equal("药房已经发药不允许退费  ", PrePay_Deduc_Settle.DeducRefund("P1", "V1", "2", "2", "op", h));
            Db.Exec("insert into Drug_ReRecipe_Master(VisitNo,RecipeNo,Cost,HospitalID) values('V1',2,20,'" + h + "');"
                + "insert into Exam_Apply(ExamNo,PatientID,VisitNo,RecipeNo,ResultFlag,HospitalID) values('E1','P1','V1',2,4,'" + h + "')");
            Assert.Equal("检查已做，不允许退费 ", PrePay_Deduc_Settle.ValidDeducRefund("P1", "V1", "2", "2", "op", h));
            // Neither refusal wrote a row, so only deductions 1, 2 and 3 exist.
            Assert.Equal(3, Count("Prepay_Deduction", h));

            Db.Exec("insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,RecipeNo,HospitalID) values('P''1',1,'V9',5,5,1,1,'" + h + "')");
            // The apostrophe in the patient ID checks that the refund quotes it when it builds its
            // SQL.
            Assert.Equal("1", PrePay_Deduc_Settle.DeducRefund("P'1", "V9", "1", "1", "op", h));
            Assert.Equal(-5m, Value("select Cost from Prepay_Deduction where PatientID='P''1' and ReturnDeductionNo=1 and HospitalID='" + h + "'"));
        }

        [Fact]
        public void InsuranceItemLists()
        {
            string h = SeedBill();
            Db.Exec("insert into oDoct_Diag(VisitNo,DiagNo,DiagCode,DiagDesc,HospitalID) values('V1',1,'J06',N'感冒','" + h + "')");
            // The result is the diagnosis code and description, then the ordering department's ID
            // and name. It is the same whether one or both V1 recipes are listed.
            Assert.Equal("J06,感冒,D1,内科", PrePay_Deduc_Settle.GetInsurNeedData("V1,1|", h));
            Assert.Equal("J06,感冒,D1,内科", PrePay_Deduc_Settle.GetInsurNeedData("V1,1|V1,2|", h));

            // Items are separated by '|' and their fields by ','. Deductions 1 and 2 give three
            // items, one for each recipe detail row.
            string[] items = PrePay_Deduc_Settle.GetInsurRecipeInfo("P1", "1,2", h).Split('|');
            Assert.Equal(3, items.Length);
            Assert.StartsWith("1,C1,X1,血常规,次,次,D1,", items[0]);
            // Deductions of two visits: each item still ends with its line number.
            Db.Exec("insert into oBill_Recipe_Master_Temp(VisitNo,RecipeNo,PatientID,OrderDept,ItemSet,SourceFlag,HospitalID) values('V2',1,'P1','D1',1,12,'" + h + "');"
                + Detail(h, 1, 1, "X4", "复诊", 7).Replace("'V1'", "'V2'")
                + "insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,RecipeNo,HospitalID) values('P1',3,'V2',7,7,1,1,'" + h + "')");
            // The expected last fields are the detail line numbers: recipe 1 gives 1 and 2, recipe
            // 2 gives 1, and V2's recipe gives 1.
            Assert.Equal(new[] { "1", "2", "1", "1" }, PrePay_Deduc_Settle.GetInsurRecipeInfo("P1", "1,2,3", h).Split('|').Select(i => i.Split(',').Last()).ToArray());
            // With a fourth argument the layout changes. The third item begins with the price
            // class instead of a line number and contains the value "9".
            string[] priced = PrePay_Deduc_Settle.GetInsurRecipeInfo("P1", "1,2", h, "9").Split('|');
            Assert.Equal(3, priced.Length);
            Assert.StartsWith("C1,X3,次,次,21,", priced[2]);
            Assert.Contains(",9,", priced[2]);
        }

        [Fact]
        public void MoveDepositsBothWays_AndRefusals()
        {
            string h = Db.NewHospital();
            PrePay_Main.PrePay("100,现金,,,P1,,0,0", "op", h);
            PrePay_Main.PrePay("50,现金,,,P1,,0,0", "op", h);
            // A move is refused while the patient has no Pat_In_Hospital row.
            Assert.Equal("该病人未入院，请先入院再操作", PrePay_Deduc_Settle.ChangePrePay("P1", "0", h, "150", "120", "-1,-2", "op"));
            Db.Exec("insert into Pat_In_Hospital(PatientID,AdmissionID,HospitalID,Fee,SettleFlag) values('P1',3,'" + h + "',0,0)");
            // Refused because 200 is more than the 100 + 50 available.
            Assert.Equal("转换金额大于病人预交金可用余额(150.00)", PrePay_Deduc_Settle.ChangePrePay("P1", "0", h, "150", "200", "-1,-2", "op"));

            // In every call the fourth argument is the total of the selected deposits and the
            // fifth is the amount moved. Of the 150, 120 goes to admission 3 and 30 stays, as new
            // deposits -3 and -4.
            Assert.Equal("-3|-4|", PrePay_Deduc_Settle.ChangePrePay("P1", "0", h, "150", "120", "-1,-2", "op"));
            Assert.Equal(30m, LeftOf(h, "0"));
            Assert.Equal(120m, LeftOf(h, "3"));

            PrePay_Main.CancelFees("-4", "op", h);
            // -4 is the 30 left at admission 0, and it is now cancelled. Using it again is
            // refused, and admission 0 drops to 0.
            Assert.Equal("选中的预交金已被结算或作废，请重试", PrePay_Deduc_Settle.ChangePrePay("P1", "0", h, "30", "30", "-4", "op"));

            // Moving deposit -3 back leaves admission 3 at 0 and admission 0 at 120.
            Assert.Equal("-7|", PrePay_Deduc_Settle.ChangePrePay("P1", "3", h, "120", "120", "-3", "op"));
            Assert.Equal(120m, LeftOf(h, "0"));
            Assert.Equal(0m, LeftOf(h, "3"));
        }

        /// <summary>
        /// The available balance comes from the first PatientInfo entry of GetPatientInfo's JSON
        /// for the given admission ID.
        /// </summary>
        private static decimal LeftOf(string h, string admissionID) =>
            (decimal)JObject.Parse(PrePay_Main.GetPatientInfo("P1", admissionID, h))["PatientInfo"][0]["Fee_Left"];
    }
}
