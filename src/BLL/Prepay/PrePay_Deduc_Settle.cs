/*
 * Builds and runs SQL batches for outpatient prepayment deductions: settling them into billing and
 * invoice records, cancelling a settlement, refunding deductions and moving prepayment between
 * outpatient and inpatient use. SettleDeduc and CancelDeduc call the Insert_/Update_/Dele_
 * helpers, which mostly return SQL text. The text is joined into one string and run in a single
 * CBase transaction, so the order of appends is the order of execution. Several helpers pick the
 * same deduction set: HandleType 1 rows in the given list that no HandleType 3 row in that list
 * points to through ReturnDeductionNo. Invoice numbers are derived as a base minus ROW_NUMBER over
 * DeductionNo, and that numbering is repeated in each helper so the rows line up across tables.
 * ListNames and ListParams must be built from the same list so that the @No0, @No1 names match
 * their values.
 */
using System;
using System.Linq;

using DAL;
using System.Data.SqlClient;
using System.Data;
using System.Collections;

namespace BLL.Prepay
{
    /// <summary>
    /// Has only static methods and no fields; each call gets its state through arguments and the
    /// database, and most queries are limited to one HospitalID.
    /// </summary>
    public class PrePay_Deduc_Settle
    {
        /// <summary>
        /// 结算扣款
        /// </summary>
        public static string SettleDeduc(string PatientID, string PreaPayNos, string DeducNos, string PrePayInfo, string oBill_Master, string oBill_Invoice, string oBill_Payment, string OperatorNo, string HospitalID, string oBillID, string InsurType, string InsurXml, string PatXml, string rollBack)
        {

            // Every helper returns statements ending in ";", so this string becomes one
            // multi-statement batch that runs only at the Execute below.
            string sqlStr = "";
            // The connection object is created outside the try, but the transaction starts inside
            // it; the finally block disposes it whether the batch commits or rolls back.
            DAL.CBase dbo = new DAL.CBase();

            // Taken before the transaction starts. Example: if the smallest settlement master
            // InvoiceNo is -400, the base is -600. In per-deduction mode the numbers issued are
            // -601, -602 and so on, one per qualifying deduction.
            string SettleInvoiceNo = GetDeducMasterInvocieNo(HospitalID);
            // If the parameter table has no "门诊收费发票生成原则" entry, the Hashtable indexer returns null
            // and the ToString call on the next line throws NullReferenceException before any
            // database write.
            System.Collections.Hashtable myHs = global::BLL.Admin.Parameter.getParameterInfo("oBILL", "", HospitalID);
            string InvoiceNoCreate = myHs["门诊收费发票生成原则"].ToString().Trim();
            // "0" selects mode 1, where one settlement invoice under the base number covers all
            // deductions and its amounts come from oBill_Invoice. Any other value selects mode 2,
            // where each qualifying deduction gets its own number.
            int DeductInvoiceNoCreate = InvoiceNoCreate == "0" ? 1 : 2;//1按存在的发票生成扣款发票 2结算一个发票对应一个扣款发票

            // One oBillID links the obill_master, recipe master, recipe detail, invoice and
            // payment rows written by this settlement.
            if (oBillID == "")//oBillID不存值计算一下
            {
                oBillID = BLL.GetTempID("oBillID", HospitalID);
            }

            string FeeDate, moreInvoice, PrePayInvoiceNo;
            // The same timestamp string is written as FeeDate, SettleDate and HandleDate in every
            // row of this settlement. GetoBillIDByInvoiceNo later matches on that exact value.
            FeeDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            moreInvoice = PrePayInvoiceNo = "";
            // Mode 2 works out beforehand the invoice numbers the inserts will generate, so they
            // can be returned to the caller. The filter and the ORDER BY DeductionNo match the
            // insert statements. Example: base -600 with deductions 3 and 5 qualifying gives
            // "-601,-602".
            if (DeductInvoiceNoCreate != 1)
            {
                // A deduction qualifies when it is still HandleType 1 and no HandleType 3 reversal
                // row in the same list names it as ReturnDeductionNo. A deduction whose refund is
                // also listed is therefore left out.
                string sqlStr2 = @"select  " + SettleInvoiceNo + @"-ROW_NUMBER() OVER(ORDER BY DeductionNo) as 'InvoiceNo' 
                                    from  Prepay_Deduction 
                                    where PatientID=@PatientID and DeductionNo in (" + ListNames(DeducNos) + ") and HospitalID=@HospitalID and HandleType=1 and DeductionNo not in (select ReturnDeductionNo from Prepay_Deduction e where e.PatientID=@PatientID and e.DeductionNo in (" + ListNames(DeducNos) + ") and e.HandleType=3 and e.HospitalID=@HospitalID)  order by DeductionNo asc ;";
                // ListNames and ListParams both split DeducNos the same way, so @No0..@NoN in the
                // text line up with the parameter values.
                System.Data.DataTable dt2 = DAL.CBase.myDataTable(sqlStr2, ListParams(DeducNos, new SqlParameter("@PatientID", PatientID), new SqlParameter("@HospitalID", HospitalID)));
                for (int i = 0; i < dt2.Rows.Count; i++)
                {
                    moreInvoice = moreInvoice + dt2.Rows[i]["InvoiceNo"].ToString() + ",";
                }
                if (moreInvoice != "")
                {
                    // Drops the trailing comma. The list stays empty when no deduction qualifies,
                    // and SettleDeduc then returns an empty invoice field in mode 2.
                    moreInvoice = moreInvoice.Substring(0, moreInvoice.Length - 1);
                }
            }
            try
            {
                // From here on GetPrePayInovoiceNo and InsuroBill receive dbo, so their work
                // shares this transaction. The other helpers only return text.
                dbo.BeginTransaction();

                //生成扣款结算发票
                sqlStr = sqlStr + Insert_Deduct_Settle_Master(PatientID, SettleInvoiceNo, oBill_Invoice, FeeDate, OperatorNo, HospitalID, DeductInvoiceNoCreate, DeducNos);

                //生成obill_Master
                sqlStr = sqlStr + Insert_oBill_Master(PatientID, oBillID, oBill_Master, FeeDate, OperatorNo, HospitalID);

                //生成obill_recipe_master
                sqlStr = sqlStr + Insert_oBill_Recipe_Master(PatientID, oBillID, DeducNos, SettleInvoiceNo, HospitalID, DeductInvoiceNoCreate);

                //生成obill_recipe_detail
                sqlStr = sqlStr + Insert_oBill_Recipe_Detail(PatientID, oBillID, DeducNos, HospitalID);

                //生成obill_invoice
                sqlStr += Insert_oBill_Invoice(PatientID, oBillID, oBill_Invoice, DeducNos, SettleInvoiceNo, HospitalID, DeductInvoiceNoCreate);
                //生成oBill_payMent
                sqlStr = sqlStr + Insert_oBill_PayMent2(PatientID, oBillID, oBill_Payment, HospitalID);
                //生成扣款结算明细和付款方式
                sqlStr = sqlStr + Insert_Deduc_Settle_Detail(PatientID, DeducNos, SettleInvoiceNo, HospitalID, DeductInvoiceNoCreate);
                // Writes one payment row per "type,fee" pair of oBill_Payment under the single
                // SettleInvoiceNo, numbered 1..n. The same string feeds Insert_oBill_PayMent2
                // above.
                sqlStr = sqlStr + Insert_Deduc_Settle_PayMent2(PatientID, SettleInvoiceNo, oBill_Payment, HospitalID);


                //更新预交金扣款表
                sqlStr = sqlStr + UpdatePrepay(PatientID, PreaPayNos, FeeDate, SettleInvoiceNo, OperatorNo, HospitalID);
                
                // Must come after every insert above. Those inserts select deductions with
                // HandleType 1, or below 5 in the mode 1 detail, and this statement sets the
                // listed deductions to 5. Inside the batch, moving it earlier would make them find
                // nothing.
                sqlStr = sqlStr + UpdatePrepayDeduc(PatientID, DeducNos, SettleInvoiceNo, FeeDate, OperatorNo, HospitalID, DeductInvoiceNoCreate);
                //处理保留预交金
                if (PrePayInfo != "")
                {
                    // PrePayInfo holds "cost,paymentType" for the balance that stays on account. A
                    // new prepayment receipt is issued for it with a number taken inside this
                    // transaction.
                    PrePayInvoiceNo = PrePay_Main.GetPrePayInovoiceNo(dbo, HospitalID, true);
                    sqlStr = sqlStr + Insert_Prepay(dbo, PatientID, PrePayInvoiceNo, PrePayInfo, FeeDate, OperatorNo, HospitalID);

                }
                //删除临时处方表
                sqlStr = sqlStr + Dele_oBill_Recipe_Temp(PatientID, DeducNos, HospitalID);
                //插入保险接口信息
                if (InsurType != "")
                {
                    // This query runs now, before the batch is executed, so the temporary recipe
                    // rows that the delete above will remove are still there to read.
                    string DiagDoctorItemList = GetInsurRecipeInfo(PatientID, DeducNos, HospitalID);//获取处方项目信息
                    sqlStr += AdminBLL.InsInt.Insur_Fee.InsuroBill(dbo, InsurXml, PatXml, rollBack, InsurType, "1", FeeDate, OperatorNo, HospitalID, "obill", DiagDoctorItemList);
                }
                // All collected statements run together. Any error rolls back every table written
                // by this settlement, including the insurance rows.
                dbo.Execute(sqlStr);
                dbo.Commit();
            }
            catch (Exception err)
            {
                // The wrapper message adds the inner exception text twice and keeps the original
                // exception as InnerException.
                dbo.RollBack();
                throw new ApplicationException("示例友情提示：门诊收费错误提示：" + err.Message + err.InnerException + "$\n" + err.InnerException, err);
            }
            finally
            {
                dbo.Dispose();
            }
            // In mode 2 there is no single settlement invoice, so the comma list worked out before
            // the transaction is returned in place of the base number.
            if (DeductInvoiceNoCreate != 1)
            {
                SettleInvoiceNo = moreInvoice;
            }
            // Returns "oBillID|invoice(s)|prepayInvoiceNo". The last field is empty when no
            // balance was retained, for example "X|-600|".
            return oBillID + "|" + SettleInvoiceNo + "|" + PrePayInvoiceNo;

        }
        //获取发票当前起始号
        public static string GetMaxoBillInvoiceNo(string HospitalID)
        {
            // Gives one less than the smallest numeric InvoiceNo in obill_invoice, or -1 when the
            // hospital has none. Example: a smallest value of -35 gives -36. A non-numeric
            // InvoiceNo makes convert(int) fail.
            string sqlStr = "select isnull(min(convert(int,isnull(InvoiceNo,0)))-1,-1) from obill_invoice where HospitalID='" + HospitalID + "'";
            System.Data.DataTable dt = DAL.CBase.myDataTable(sqlStr);
            return dt.Rows[0][0].ToString();
        }
        //更新预交金收费详细信息表
        public static string UpdatePrepay(string PatientID, string InvoiceNo, string SettleDate, string SettleInvoiceNo, string Operator, string HospitalID)
        {
            string sqlStr = "";

            // InvoiceNo is placed into the IN list as given, so the caller must pass text that is
            // already a valid SQL list. HandleType 5 and PrintFlag 2 mark the receipts as settled.
            sqlStr = sqlStr + "update Prepay_List set HandleType='5',SettleDate='" + SettleDate + "',SettleOperNo='" + Operator + "',PatInvoiceNo='" + SettleInvoiceNo + "',Memo='" + SettleInvoiceNo + "',PrintFlag=2 where PatientID='" + SqlText(PatientID) + "' and InvoiceNo in (" + InvoiceNo + ") and HospitalID='" + HospitalID + "' ;";
            return sqlStr;
        }
        //更新预交金扣款表
        public static string UpdatePrepayDeduc(string PatientID, string DeducNo, string SettleInvocieNo, string SettleDate, string Operator, string HospitalID, int InviceNoCreate)
        {
            string sqlStr = "";
            // Mode 1 gives every listed deduction the single settlement number, without the
            // HandleType filter used by the inserts.
            if (InviceNoCreate == 1)//按存在的发票生成扣款发票
            {
                sqlStr = "update Prepay_Deduction set HandleType='5',SettleDate='" + SettleDate + "',SettleOperNo='" + Operator + "',InvoiceNo='" + SettleInvocieNo + "' where PatientID='" + SqlText(PatientID) + "' and DeductionNo in (" + SqlList(DeducNo) + ") and HospitalID='" + HospitalID + "' ;";
            }
            else//一次结算生成一个扣款发票
            {
                // Runs at once, outside the batch, while the listed deductions still have
                // HandleType 1. It produces the same DeductionNo-to-number pairs as the master,
                // invoice and recipe inserts. Example: base -600, deductions 3 and 5 give -601 and
                // -602.
                sqlStr = "select DeductionNo," + SettleInvocieNo + "-ROW_NUMBER() OVER(ORDER BY DeductionNo) as 'invoiceno' from Prepay_Deduction  where  PatientID=@PatientID and DeductionNo in (" + ListNames(DeducNo) + ") and HospitalID=@HospitalID and HandleType=1 and DeductionNo not in (select ReturnDeductionNo from Prepay_Deduction e where e.PatientID=@PatientID and e.DeductionNo in (" + ListNames(DeducNo) + ") and e.HandleType=3 and e.HospitalID=@HospitalID) ;";
                DataTable dt = CBase.myDataTable(sqlStr, ListParams(DeducNo, new SqlParameter("@PatientID", PatientID), new SqlParameter("@HospitalID", HospitalID)));
                // First sets status, date and operator for all listed deductions. Each following
                // statement then writes the per-deduction InvoiceNo taken from the query rows.
                sqlStr = "update Prepay_Deduction set HandleType='5',SettleDate='" + SettleDate + "',SettleOperNo='" + Operator + "' where PatientID='" + SqlText(PatientID) + "' and DeductionNo in (" + SqlList(DeducNo) + ") and HospitalID='" + HospitalID + "' ;";
                foreach (DataRow dr in dt.Rows)
                {
                    sqlStr = sqlStr + "update Prepay_Deduction set InvoiceNo='" + dr["invoiceno"] + "' where PatientID='" + SqlText(PatientID) + "' and DeductionNo = " + dr["DeductionNo"] + " and HospitalID='" + HospitalID + "' ;";
                }
            }
            return sqlStr;
        }

        public static string Insert_Prepay(DAL.CBase dbo, string PatientID, string PrePayInvoiceNo, string PrepayInfo, string SettleDate, string Operator, string HospitalID)
        {
            string sqlStr = "";
            // PrepayInfo must have at least two comma parts, cost then payment type; with fewer,
            // arr[1] throws IndexOutOfRangeException before any SQL is built.
            string[] arr = PrepayInfo.Split(',');
            //生成保留预交金项
            sqlStr = "insert into Prepay_List(InvoiceNo,Cost,PaymentType,HandleType,PrintFlag,HandleDate,OperatorNo,PatientID,HospitalID,Memo,AdmissionFlag) values('" + PrePayInvoiceNo + "','" + arr[0] + "','" + arr[1] + "','1','0','" + SettleDate + "','" + Operator + "','" + SqlText(PatientID) + "','" + HospitalID + "','扣款结算保留预交金',0) ;";

            return sqlStr;
        }

        //更新发票号
        public static void UpdatePrintInvoiceNo(string oldInvoiceNo, string newInvoiceNo, string HospitalID)
        {
            string sqlStr = "";
            // Replaces one invoice number with another across the deduction, settlement master,
            // detail and payment tables, oBill_Invoice, oBill_Recipe_Master, and
            // Prepay_List.PatInvoiceNo. Only the settlement master gets InvoicePrintFlag 1. All
            // statements go out in one ExecuteNonQuery call.
            sqlStr = "update Prepay_Deduction set InvoiceNo='" + newInvoiceNo + "' where InvoiceNo='" + oldInvoiceNo + "' and HospitalID='" + HospitalID + "' ;";
            sqlStr = sqlStr + "update Prepay_Deduction_Settle_Master set InvoiceNo='" + newInvoiceNo + "',InvoicePrintFlag='1' where InvoiceNo='" + oldInvoiceNo + "' and HospitalID='" + HospitalID + "' ;";
            sqlStr = sqlStr + "update Prepay_Deduction_Settle_Detail set InvoiceNo='" + newInvoiceNo + "' where InvoiceNo='" + oldInvoiceNo + "' and HospitalID='" + HospitalID + "' ;";
            sqlStr = sqlStr + "update Prepay_Deduction_Settle_Payment set InvoiceNo='" + newInvoiceNo + "' where InvoiceNo='" + oldInvoiceNo + "' and HospitalID='" + HospitalID + "' ;";
            sqlStr = sqlStr + "update oBill_Invoice set InvoiceNo=@newInvoiceNo where InvoiceNo=@oldInvoiceNo and HospitalID=@HospitalID ;";
            sqlStr = sqlStr + "update oBill_Recipe_Master set InvoiceNo=@newInvoiceNo where InvoiceNo=@oldInvoiceNo and HospitalID=@HospitalID ;";
            sqlStr = sqlStr + "update Prepay_List set PatInvoiceNo=@newInvoiceNo where PatInvoiceNo=@oldInvoiceNo and HospitalID=@HospitalID ;";
            DAL.CBase.ExecuteNonQuery(sqlStr, new SqlParameter("@newInvoiceNo", newInvoiceNo), new SqlParameter("@oldInvoiceNo", oldInvoiceNo), new SqlParameter("@HospitalID", HospitalID));
        }


        //插入扣款记录表
        public static string Insert_Deduct_Settle_Master(string PatientID, string SettleInvoiceNo, string oBill_Invoice, string SettleDate, string Operator, string HospitalID, int InvoiceCreateFlag, string DeducNos)
        {
            string sqlStr = "";
            if (InvoiceCreateFlag == 1)//一个发票对应一个退款发票
            {
                // oBill_Invoice is "cost,fee"; part 0 becomes Cost and part 1 becomes Fee of the
                // one master row.
                string[] arrInvoice = oBill_Invoice.Split(',');
                sqlStr = "insert into Prepay_Deduction_Settle_Master(InvoiceNo,PatientID,SettleDate,Cost,Fee,FeeFlag,InvoicePrintFlag,OperatorNo,HospitalID) values('" + SettleInvoiceNo + "','" + SqlText(PatientID) + "','" + SettleDate + "','" + arrInvoice[0] + "','" + arrInvoice[1] + "',1,0,'" + Operator + "','" + HospitalID + "') ;";//收费大于0
            }
            else//一次结算产生一个退款发票
            {
                // Mode 2 copies Cost and Fee from each qualifying deduction into its own master
                // row numbered base minus ROW_NUMBER. FeeFlag is 1 and InvoicePrintFlag is 0 for
                // each row.
                sqlStr = @"insert into Prepay_Deduction_Settle_Master(InvoiceNo,PatientID,SettleDate,Cost,Fee,FeeFlag,InvoicePrintFlag,OperatorNo,HospitalID) 
                        select " + SettleInvoiceNo + @"-ROW_NUMBER() OVER(ORDER BY DeductionNo),PatientID,'" + SettleDate + @"',Cost,Fee,1,0,'" + Operator + @"',HospitalID 
                        from 
                            Prepay_Deduction 
                        where PatientID='" + SqlText(PatientID) + "' and DeductionNo in (" + SqlList(DeducNos) + @") and HospitalID='" + HospitalID + @"' and HandleType=1 and DeductionNo not in (select ReturnDeductionNo from Prepay_Deduction e where e.PatientID='" + SqlText(PatientID) + @"' and e.DeductionNo in (" + SqlList(DeducNos) + @") and e.HandleType=3 and e.HospitalID='" + HospitalID + @"')  order by DeductionNo asc ;";
            }
            return sqlStr;
        }
        //收费详细表
        public static string Insert_Deduc_Settle_Detail(string PatientID, string DeducNos, string SettleInvoice, string HospitalID, int InvoiceNoCreate)
        {
            string sqlStr = "";
            if (InvoiceNoCreate == 1)//<<一个发票对应一个扣款发票
            {
                // Mode 1 sums Cost and Fee per InvoiceClass into one detail set under the
                // settlement number. It selects rows by patient, source flags 12/22/32 and
                // deduction HandleType below 5, not by the DeducNos list.
                sqlStr = @"insert into Prepay_Deduction_Settle_Detail(InvoiceNo,FeeClassName,Cost,Fee,HospitalID) select '" + SettleInvoice + @"',InvoiceClass,sum(Cost),sum(Fee),'" + HospitalID + @"' from 
                        (
                            select InvoiceClass,d.Cost,d.Fee from obill_recipe_detail_temp d    
                             inner join obill_recipe_master_temp m on m.VisitNo=d.VisitNo and m.RecipeNo=d.RecipeNo and m.HospitalID=d.HospitalID 
                             inner join Prepay_Deduction n on  n.HospitalID=d.HospitalID and n.VisitNo=d.VisitNo and n.RecipeNo=d.RecipeNo 
                             where m.PatientID='" + SqlText(PatientID) + @"' and m.SourceFlag in ('12','22','32') and d.HospitalID='" + HospitalID + @"'  and n.HandleType<5 ) temp group by InvoiceClass ;";
            }
            else
            {
                // DENSE_RANK gives every invoice class of one deduction the same number. Example:
                // base -600, deduction 3 with two classes gives two rows at -601, and deduction 5
                // gives its rows at -602.
                sqlStr = "insert into Prepay_Deduction_Settle_Detail(InvoiceNo,FeeClassName,Cost,Fee,HospitalID) select " + SettleInvoice + @"-DENSE_RANK() OVER(ORDER BY d.DeductionNo),
                    InvoiceClass,sum(f.Cost) as 'Cost',sum(f.Fee) as 'Fee','" + HospitalID + @"' from obill_recipe_detail_temp f 
                    inner join Prepay_Deduction d on f.VisitNo=d.VisitNo and f.RecipeNo=d.RecipeNo and f.HospitalID=d.HospitalID 
                    where d.PatientID='" + SqlText(PatientID) + @"' and d.DeductionNo in (" + SqlList(DeducNos) + ") and d.HospitalID='" + HospitalID + @"' and d.HandleType=1 and d.DeductionNo not in (select ReturnDeductionNo from Prepay_Deduction e where e.PatientID='" + SqlText(PatientID) + @"' and e.DeductionNo in (" + SqlList(DeducNos) + @") and 
                       e.HandleType=3 and e.HospitalID='" + HospitalID + @"')
                    group by d.DeductionNo,InvoiceClass order by d.DeductionNo asc ;";
            }
            return sqlStr;
        }
        //插入预交金付款方式表
        public static string Insert_Deduc_Settle_PayMent(string PatientID, string DeducNos, string SettleInvoice, string oBill_Invoice, string HospitalID, int InvoiceNoCreate)
        {
            string sqlStr = "";
            // Splits "cost,fee"; mode 1 writes one '预交金' payment row with the fee part.
            // SettleDeduc uses Insert_Deduc_Settle_PayMent2 instead.
            string[] arrInvoice = oBill_Invoice.Split(',');
            if (InvoiceNoCreate == 1)
            {
                sqlStr = "insert into Prepay_Deduction_Settle_Payment(InvoiceNo,PaymentType,PaymentNo,Fee,RefundedFee,HospitalID) values('" + SettleInvoice + "','预交金',1,'" + arrInvoice[1] + "',0,'" + HospitalID + "') ;";//收费大于0                           
            }
            else
            {
                // Mode 2 writes one '预交金' payment row per qualifying deduction, carrying its Fee
                // and the base-minus-ROW_NUMBER invoice number. Here DeducNos goes into the IN
                // list as given.
                sqlStr = "insert into Prepay_Deduction_Settle_Payment(InvoiceNo,PaymentType,PaymentNo,Fee,RefundedFee,HospitalID) select " + SettleInvoice + "-ROW_NUMBER() OVER(ORDER BY DeductionNo),'预交金',1,Fee,0,HospitalID from Prepay_Deduction d where PatientID='" + PatientID + "' and DeductionNo in (" + DeducNos + @") and HospitalID='" + HospitalID + @"' and d.HandleType=1 
                       and d.DeductionNo not in (select ReturnDeductionNo from Prepay_Deduction e where e.PatientID='" + PatientID + "' and e.DeductionNo in (" + DeducNos + @") and 
                       e.HandleType=3 and e.HospitalID='" + HospitalID + @"') order by DeductionNo asc ;";
            }

            return sqlStr;
        }
        //插入预交金付款方式表(按收费金额)
        public static string Insert_Deduc_Settle_PayMent2(string PatientID, string SettleInvoice, string oBill_Payment, string HospitalID)
        {
            string sqlStr = "";
            // oBill_Payment is "type,fee|type,fee". Example: "A,10.00|B,5.00" gives PaymentNo 1
            // for A and 2 for B. An empty string leaves one part with no fee, and arrPayment[1]
            // throws.
            string[] arrPayments = oBill_Payment.Split('|');
            string[] arrPayment = null;
            for (int i = 0; i < arrPayments.Length; i++)
            {
                arrPayment = arrPayments[i].Split(',');
                sqlStr = sqlStr + "insert into Prepay_Deduction_Settle_Payment(InvoiceNo,PaymentType,PaymentNo,Fee,RefundedFee,HospitalID) values('" + SettleInvoice + "','" + arrPayment[0] + "'," + (i + 1).ToString() + ",'" + arrPayment[1] + "',0,'" + HospitalID + "') ;";//收费大于0 
            }
            return sqlStr;
        }
        //删除处方临时表
        public static string Dele_oBill_Recipe_Temp(string PatientID, string DeducNos, string HospitalID)
        {
            string sqlStr = "";
            // Details are deleted first because this statement joins the master temp table for
            // SourceFlag and PatientID. Deleting the masters first would leave the details
            // unmatched.
            sqlStr = @"delete obill_recipe_detail_temp from obill_recipe_detail_temp t inner join obill_recipe_master_temp m on t.VisitNo=m.VisitNo and t.RecipeNo=m.RecipeNo and t.HospitalID=m.HospitalID 
                    where m.SourceFlag in (12,22,32) and m.PatientID='" + SqlText(PatientID) + @"' and m.HospitalID='" + HospitalID + @"' and 
                    exists (
                        select VisitNo from prepay_deduction d where t.VisitNo=d.VisitNo and t.RecipeNo=d.RecipeNo and t.HospitalID=d.HospitalID and d.DeductionNo in (" + SqlList(DeducNos) + @") and 
                        d.HospitalID='" + HospitalID + @"' and d.PatientID='" + SqlText(PatientID) + @"'
                    ) ;";
            // Removes the temporary recipe headers of the listed deductions. It does not check
            // HandleType, so recipes of reversed deductions in the list are cleared too.
            sqlStr = sqlStr + @"delete obill_recipe_master_temp from obill_recipe_master_temp t where t.patientID='" + SqlText(PatientID) + @"' and t.HospitalID='" + HospitalID + @"' and t.SourceFlag in (12,22,32) and 
                    exists (
                        select VisitNo from prepay_deduction d where d.patientID=t.patientID and d.DeductionNo in (" + SqlList(DeducNos) + @") and d.HospitalID='" + HospitalID + @"' and 
                        d.VisitNo=t.VisitNo and d.RecipeNo=t.RecipeNo and d.HospitalID=t.HospitalID 
                    ) ;";
            return sqlStr;
        }
        //插入obill_master相关----------------------------------------------------------------
        public static string Insert_oBill_Master(string PatientID, string oBillID, string oBill_Master, string SettleDate, string Operator, string HospitalID)
        {
            string sqlStr = "";
            // Part 0 of oBill_Master is skipped; parts 1 to 3 are name, sex and fee type, so fewer
            // than four parts throws IndexOutOfRangeException.
            string[] arrMaster = oBill_Master.Split(',');
            sqlStr = "insert into obill_master(oBillID,PatientID,Name,Sex,FeeType,FeeDate,OperatorNo,HospitalID) values('" + oBillID + "','" + SqlText(PatientID) + "','" + arrMaster[1] + "','" + arrMaster[2] + "','" + arrMaster[3] + "','" + SettleDate + "','" + Operator + "','" + HospitalID + "') ;";
            return sqlStr;
        }
        //插入obill_Recipe_Master
        public static string Insert_oBill_Recipe_Master(string PatientID, string oBillID, string DeducNos, string SettleInvoiceNo, string HospitalID, int InvoiceNoCreate)
        {
            string sqlStr = "";
            if (InvoiceNoCreate == 1)//<<一个发票对应一个扣款发票
            {
                // Copies the temporary recipe header of each qualifying deduction into
                // oBill_Recipe_Master under this oBillID. Deductions with sourceFlag 3 are
                // skipped, and a null sourceFlag counts as 0.
                sqlStr = sqlStr + @"insert into oBill_Recipe_Master(VisitNo,RecipeNo,VisitDate,PatientID,OrderDept,OrderDoctor,ItemSet,oBillID,InvoiceNo,HospitalID) 
                            select m.VisitNo,m.RecipeNo,VisitDate,m.PatientID,OrderDept,OrderDoctor,ItemSet,'" + oBillID + @"','" + SettleInvoiceNo + @"',m.HospitalID 
                            from oBill_Recipe_Master_Temp m inner join PrePay_Deduction d 
                                on m.PatientID=d.PatientID and m.VisitNo=d.VisitNo and m.RecipeNo=d.RecipeNo and m.HospitalID=d.HospitalID 
                            where d.DeductionNo in (" + SqlList(DeducNos) + @") and m.SourceFlag in (12,22,32) and d.PatientID='" + SqlText(PatientID) + @"' and d.HospitalID='" + HospitalID + @"' and d.HandleType=1 and d.DeductionNo not in (select ReturnDeductionNo from Prepay_Deduction e where e.PatientID='" + SqlText(PatientID) + @"' and e.DeductionNo in (" + SqlList(DeducNos) + @") and e.HandleType=3 and e.HospitalID='" + HospitalID + @"') and isnull(d.sourceFlag,0)<>3  ;";
            }
            else
            {
                // Same copy as mode 1, but each joined recipe row gets base minus ROW_NUMBER
                // ordered by DeductionNo, so it carries its deduction's invoice number.
                sqlStr = sqlStr + @"insert into oBill_Recipe_Master(VisitNo,RecipeNo,VisitDate,PatientID,OrderDept,OrderDoctor,ItemSet,oBillID,InvoiceNo,HospitalID) 
                         select m.VisitNo,m.RecipeNo,VisitDate,m.PatientID,OrderDept,OrderDoctor,ItemSet,'" + oBillID + @"'," + SettleInvoiceNo + @"-ROW_NUMBER() OVER(ORDER BY DeductionNo),m.HospitalID 
                        from oBill_Recipe_Master_Temp m inner join PrePay_Deduction d 
                            on m.PatientID=d.PatientID and m.VisitNo=d.VisitNo and m.RecipeNo=d.RecipeNo and m.HospitalID=d.HospitalID where d.DeductionNo in (" + SqlList(DeducNos) + @") and m.SourceFlag in (12,22,32) and d.PatientID='" + SqlText(PatientID) + @"' and d.HospitalID='" + HospitalID + @"'and d.HandleType=1 and d.DeductionNo not in (select ReturnDeductionNo from Prepay_Deduction e where e.PatientID='" + SqlText(PatientID) + @"' and e.DeductionNo in (" + SqlList(DeducNos) + @") and e.HandleType=3 and e.HospitalID='" + HospitalID + @"') and isnull(d.sourceFlag,0)<>3   ;";
            }

            return sqlStr;
        }
        //插入obill_recipe_Detail
        public static string Insert_oBill_Recipe_Detail(string PatientID, string oBillID, string DeducNos, string HospitalID)
        {
            string sqlStr = "";//处方细表
            // Detail rows have no invoice column; they are tied to this settlement only through
            // oBillID and their VisitNo/RecipeNo. The inner query uses the same deduction filter
            // as the recipe master insert.
            sqlStr = sqlStr + @"insert into obill_recipe_detail(VisitNo,RecipeNo,No,PriceClass,PriceCode,PriceName,PriceSpec,Unit,PerformDept,
                            Price,Amount,ItemSet,Cost,Fee,InvoiceClass,oBillID,HospitalID) select t.VisitNo,t.RecipeNo,No,PriceClass,PriceCode,PriceName,PriceSpec,Unit,PerformDept,
                            Price,Amount,ItemSet,Cost,Fee,InvoiceClass,'" + oBillID + @"',t.HospitalID from obill_recipe_detail_temp d inner join 
                            (
                                select m.PatientID,m.VisitNo,m.RecipeNo,m.HospitalID from obill_recipe_master_temp m inner join prepay_deduction pd on m.PatientID=pd.PatientID and m.VisitNo=pd.VisitNo and 
                                m.RecipeNo=pd.RecipeNo and m.HospitalID=pd.HospitalID where pd.DeductionNo in (" + SqlList(DeducNos) + @") and (m.SourceFlag='12' or m.SourceFlag='22' or m.SourceFlag='32') and m.PatientID='" + SqlText(PatientID) + @"' and m.HospitalID='" + HospitalID + @"' and pd.HandleType=1 and pd.DeductionNo not in (select ReturnDeductionNo from Prepay_Deduction e where e.PatientID='" + SqlText(PatientID) + @"' and e.DeductionNo in (" + SqlList(DeducNos) + @") and e.HandleType=3 and e.HospitalID='" + HospitalID + @"') and isnull(pd.sourceFlag,0)<>3  ) t on d.VisitNo=t.VisitNo and d.RecipeNo=t.RecipeNo and d.HospitalID=t.HospitalID where t.PatientID='" + SqlText(PatientID) + @"' and d.HospitalID='" + HospitalID + @"' ;";
            return sqlStr;
        }
        //插入Obill_invoice
        public static string Insert_oBill_Invoice(string PatientID, string oBillID, string oBill_Invoice, string DeductsNo, string SettleInvoice, string HospitalID, int InviceNoCreate)
        {
            string sqlStr = "";
            if (InviceNoCreate == 1)
            {
                string[] arrInvoice = oBill_Invoice.Split(',');
                // Mode 1 builds the row as a Hashtable and lets DataOper.InsertTableSQL produce
                // the insert text; costSourceFlag is "1".
                Hashtable ht = Get_oBill_Invoice_Ht(oBillID, SettleInvoice, arrInvoice[0], arrInvoice[1], "1", HospitalID);
                sqlStr = sqlStr + DataOper.InsertTableSQL("oBill_Invoice", ht);
            }
            else
            {
                // Mode 2 writes one invoice row per qualifying deduction, carrying its Cost and
                // Fee, with CostSourceFlag 1.
                sqlStr = @"insert into obill_invoice(oBillID,InvoiceNo,Cost,Fee,FeeFlag,InvoicePrintFlag,CostSourceFlag,HospitalID) 
                        select '" + oBillID + "', " + SettleInvoice + @"-ROW_NUMBER() OVER(ORDER BY DeductionNo),Cost,Fee,1,0,1,HospitalID 
                        from 
                            Prepay_Deduction 
                        where PatientID='" + SqlText(PatientID) + "' and DeductionNo in (" + SqlList(DeductsNo) + ") and HospitalID='" + HospitalID + @"' and HandleType=1 and DeductionNo not in (select ReturnDeductionNo from Prepay_Deduction e where e.PatientID='" + SqlText(PatientID) + "' and e.DeductionNo in (" + SqlList(DeductsNo) + @") and e.HandleType=3 and e.HospitalID='" + HospitalID + @"')  order by DeductionNo asc ;";
            }
            return sqlStr;
        }
        //返回obill_Invoice的Hashtable
        public static Hashtable Get_oBill_Invoice_Ht(string oBillID, string InvoiceNo, string Cost, string Fee, string costSourceFlag, string HospitalID)
        {
            // FeeFlag "1" and InvoicePrintFlag "0" are fixed; only the identifiers, amounts and
            // cost source come from the caller.
            return new Hashtable { { "oBillID", oBillID }, { "InvoiceNo", InvoiceNo }, { "Cost", Cost }, { "Fee", Fee }, { "FeeFlag", "1" }, { "InvoicePrintFlag", "0" }, { "costSourceFlag", costSourceFlag }, { "HospitalID", HospitalID } };
        }
        //插入oBill_Payment
        public static string Insert_oBill_PayMent(string PatientID, string oBillID, string oBill_Invoice, string HospitalID)
        {
            // Writes one '预交金' payment row whose fee is part 0 of "cost,fee". SettleDeduc uses
            // Insert_oBill_PayMent2 instead.
            string[] arrInvoice = oBill_Invoice.Split(',');
            string sqlStr = "";
            sqlStr = sqlStr + "insert into obill_payment(oBillID,PaymentType,PaymentNo,Fee,HospitalID) values('" + oBillID + "','预交金','1','" + arrInvoice[0] + "','" + HospitalID + "') ;";//收费大于0   
            return sqlStr;
        }
        //插入oBill_Payment2
        public static string Insert_oBill_PayMent2(string PatientID, string oBillID, string oBill_Payment, string HospitalID)
        {
            // Same "type,fee|type,fee" format as Insert_Deduc_Settle_PayMent2. PaymentNo is the
            // 1-based position, written as a quoted string.
            string[] arrPayments = oBill_Payment.Split('|');
            string[] arrPayment = null;
            string sqlStr = "";
            for (int i = 0; i < arrPayments.Length; i++)
            {
                arrPayment = arrPayments[i].Split(',');
                sqlStr = sqlStr + "insert into obill_payment(oBillID,PaymentType,PaymentNo,Fee,HospitalID) values('" + oBillID + "','" + arrPayment[0] + "','" + (i + 1).ToString() + "','" + arrPayment[1] + "','" + HospitalID + "') ;";//收费大于0   
            }
            return sqlStr;
        }

        //结算作废
        public static string CancelDeduc(string PatientID, string InvoiceNo, string OperatorNo, string SettleDate, string f_OpeatorNo, string HospitalID, string InvoiceCost, string old_oBillID, string VisitNo)
        {
            string sqlStr = "";

            //生成新的结算发票号
            string newSettleInvoiceNo, FeeDate, old_RecipeNo, new_oBillID;
            // The reversal settlement invoice takes its number the same way as a new settlement,
            // below every existing master number.
            newSettleInvoiceNo = GetDeducMasterInvocieNo(HospitalID);
            FeeDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");//收费结算时间记录

            //结算发票作废
            sqlStr = sqlStr + "update Prepay_Deduction_Settle_Master set FeeFlag=3 where InvoiceNo='" + InvoiceNo + "' and HospitalID='" + HospitalID + "' ;";

            //插入结算发票数据
            sqlStr = sqlStr + "insert into Prepay_Deduction_Settle_Master(InvoiceNo,PatientID,SettleDate,Cost,Fee,FeeFlag,InvoicePrintFlag,OperatorNo,HospitalID,RefundInvoiceNo) select '" + newSettleInvoiceNo + "',PatientID,'" + FeeDate + "',-Cost,-Fee,3,0,'" + OperatorNo + "',HospitalID,InvoiceNo from Prepay_Deduction_Settle_Master where InvoiceNo='" + InvoiceNo + "' and HospitalID='" + HospitalID + "' ;";

            //扣款表修改
            sqlStr = sqlStr + "update Prepay_Deduction set InvoiceNo=null,SettleDate=null,SettleOperNo=null,\r\n" +
                "HandleType=(case when (d1.Cost > 0 and d2.ReturnDeductionNo is not null) then 3 when d1.Cost<0 then 3 else 1 end) \r\n" +
                "from Prepay_Deduction d1 left join (select * from Prepay_Deduction where patientID='" + PatientID + "' and HospitalID='" + HospitalID + "') d2 on d1.patientID=d2.patientID and d1.DeductionNo=d2.ReturnDeductionNo and d1.HospitalID=d2.HospitalID  \r\n" +
                "where d1.PatientID='" + PatientID + "' and d1.HospitalID='" + HospitalID + "' and d1.InvoiceNo='" + InvoiceNo + "'; ";
           
            //插入退费记录的发票信息
            string newInvoiceNo;
            // A fresh oBillID holds the negated copies of the original bill, so the original rows
            // stay unchanged apart from their FeeFlag.
            new_oBillID = BLL.GetTempID("oBillID", HospitalID);

            DAL.CBase dbo = new DAL.CBase();
            try
            {
                dbo.BeginTransaction();
                // The next recipe number is read through dbo inside the transaction. The negated
                // recipes copied by UpdateoBillPrePay start from it.
                old_RecipeNo = GetRecipeNoByVisitNo(dbo, VisitNo, HospitalID);
                // UpdateoBillPrePay reads the original recipe numbers right away, then returns
                // inserts that run later in this batch.
                sqlStr = sqlStr + UpdateoBillPrePay(InvoiceNo, newSettleInvoiceNo, old_oBillID, new_oBillID, OperatorNo, FeeDate, HospitalID, InvoiceCost, VisitNo, old_RecipeNo);
                // Puts the cancelled recipes back into the temporary tables under their original
                // numbers, so they can be settled again.
                sqlStr = sqlStr + Insert_oBill_Recipe_Temp(PatientID, old_oBillID, InvoiceNo, VisitNo, HospitalID);
                newInvoiceNo = PrePay_Main.GetPrePayInovoiceNo(dbo, HospitalID, true);
                // The settled amount goes back to the patient as a new cash prepayment receipt
                // worth InvoiceCost, numbered inside this transaction.
                sqlStr = sqlStr + Insert_Cancel_Prepay(PatientID, InvoiceCost, newInvoiceNo, OperatorNo, FeeDate, HospitalID, InvoiceNo);
                dbo.Execute(sqlStr);
                dbo.Commit();//提交事务
            }
            catch (Exception err)
            {
                dbo.RollBack();
                throw new ApplicationException("示例友情提示：" + err.Message + err.InnerException + "$\n" + err.InnerException, err);
            }
            finally
            {
                dbo.Dispose();//释放所有资源      
            }
            // Returns the new prepayment receipt number followed by "|1".
            return newInvoiceNo + "|1";
        }

        /// <summary>
        /// 获取就诊号的下一个处方号
        /// </summary>
        private static string GetRecipeNoByVisitNo(CBase dbo, string visitNo, string hospitalID)
        {
            string RecipeNo = "";
            // Takes the largest RecipeNo of the visit across six order, fee and request tables and
            // adds 1, or returns 1 when none exist. Example: maxima 7 and 9 give 10.
            string sqlStr = @" select  isnull(max(recipeNo),0)+1 from(select max(RecipeNo) as recipeNo from obill_recipe_detail where VisitNo='" + visitNo + "' and HospitalID='" + hospitalID + @"'union all select max(RecipeNo) from obill_recipe_detail_temp where VisitNo='" + visitNo + "' and HospitalID='" + hospitalID + @"' union all select max(RecipeNo) from oDoct_Order where VisitNo='" + visitNo + "' and HospitalID='" + hospitalID + @"' union all select max(RecipeNo) from oDoct_Fee_Detail where VisitNo='" + visitNo + "' and HospitalID='" + hospitalID + @"' union all select max(RecipeNo) from Exam_apply where VisitNo='" + visitNo + "' and HospitalID='" + hospitalID + @"' union all select max(RecipeNo) from Lis_apply where VisitNo='" + visitNo + "' and HospitalID='" + hospitalID + "'  ) as a ";
            DataTable dt = dbo.myDataTable(sqlStr, true);
            if (dt.Rows.Count == 0)
            {
                throw new ApplicationException("示例友情提示：该预交金结算记录未找到发票记录，不能取消结算！");
            }
            RecipeNo = dt.Rows[0][0].ToString().Trim();
            return RecipeNo;

        }
        /// <summary>
        /// 取消结算相关表更改
        /// </summary>
        public static string UpdateoBillPrePay(string old_InvoiceNo, string new_InvoiceNo, string old_oBillID, string new_oBillID, string OperatorNo, string OperDate, string HospitalID, string InvoiceCost, string VisitNo, string newRecipeNo)
        {
            string sqlStr = "";

            //obill
            sqlStr = sqlStr + " insert into oBill_Master(oBillID,PatientID,Name,Sex,FeeType,FeeDate,OperatorNo,Birthday,HospitalID) select '" + new_oBillID + "',PatientID,Name,Sex,FeeType,'" + OperDate + "','" + OperatorNo + "',Birthday,HospitalID from oBill_Master where oBillID='" + old_oBillID + "' and HospitalID='" + HospitalID + "' ;";
            // The reversal invoice negates Cost and Fee, takes FeeFlag 3, and records the original
            // oBillID and InvoiceNo in the Refund columns.
            sqlStr = sqlStr + " insert into oBill_Invoice(oBillID,InvoiceNo,Cost,Fee,FeeFlag,InvoicePrintFlag,CostSourceFlag,HospitalID,RefundoBillID,RefundInvoiceNo) select '" + new_oBillID + "','" + new_InvoiceNo + "',-Cost,-Fee,3,InvoicePrintFlag,CostSourceFlag,HospitalID,oBillID,InvoiceNo from oBill_Invoice where oBillID='" + old_oBillID + "' and InvoiceNo='" + old_InvoiceNo + "' and HospitalID='" + HospitalID + "' ;";
            // InvoiceCost is placed after a minus sign, so it must be a positive numeric literal
            // to give a negative payment.
            sqlStr = sqlStr + "insert into oBill_Payment(oBillID,PaymentType,PaymentNo,Fee,RefundFee,HospitalID) values( '" + new_oBillID + "','预交金',1,-" + InvoiceCost + ",0,'" + HospitalID + "') ;";

            // Runs now, outside the batch, to list the recipes the original invoice covers for
            // this visit.
            DataTable dt = DAL.CBase.myDataTable("select RecipeNo from oBill_Recipe_Master where VisitNo='" + VisitNo + "' and InvoiceNo='" + old_InvoiceNo + "' and oBillID='" + old_oBillID + "' and HospitalID='" + HospitalID + "'");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Recipe i is copied to number newRecipeNo+i. Example: newRecipeNo "10" with two
                // recipes gives 10 and 11. newRecipeNo must parse as an int.
                sqlStr = sqlStr + "insert into oBill_Recipe_Master(VisitNo,RecipeNo,VisitDate,PatientID,OrderDept,OrderDoctor,ItemSet,oBillID,InvoiceNo,HospitalID,ApplyClass,ApplyNo) select VisitNo," + (int.Parse(newRecipeNo) + i) + ",VisitDate,PatientID,OrderDept,OrderDoctor,ItemSet,'" + new_oBillID + "','" + new_InvoiceNo + "',HospitalID,ApplyClass,ApplyNo from oBill_Recipe_Master where VisitNo='" + VisitNo + "' and RecipeNo='" + dt.Rows[i]["RecipeNo"].ToString() + "' and InvoiceNo='" + old_InvoiceNo + "' and oBillID='" + old_oBillID + "' and HospitalID='" + HospitalID + "' ;";
                // Detail lines are copied to the same new recipe number with Amount, Cost and Fee
                // negated, so old and new lines sum to zero.
                sqlStr = sqlStr + "insert into oBill_Recipe_Detail(VisitNo,RecipeNo,No,PriceClass,PriceCode,PriceName,PriceSpec,Unit,PerformDept,Price,ItemSet,Amount,Cost,Fee,InvoiceClass,HospitalID,oBillID) select VisitNo," + (int.Parse(newRecipeNo) + i) + ",No,PriceClass,PriceCode,PriceName,PriceSpec,Unit,PerformDept,Price,ItemSet,-Amount,-Cost,-Fee,InvoiceClass,HospitalID,'" + new_oBillID + "' from oBill_Recipe_Detail where VisitNo='" + VisitNo + "' and HospitalID='" + HospitalID + "' and oBillID='" + old_oBillID + "' and RecipeNo ='" + dt.Rows[i]["RecipeNo"].ToString() + "' ;";
            }
            // Runs after the copies above have read the original invoice, and marks it FeeFlag 3
            // as cancelled.
            sqlStr = sqlStr + " update oBill_Invoice set FeeFlag=3  where oBillID='" + old_oBillID + "' and InvoiceNo='" + old_InvoiceNo + "' and HospitalID='" + HospitalID + "' ;";
            return sqlStr;
        }
        //代入临时数据表
        public static string Insert_oBill_Recipe_Temp(string PatientID, string oBillID, string InvoiceNo, string VisitNo, string HospitalID)
        {
            string sqlStr = "";
            // Rebuilds the temporary header for each recipe of the cancelled invoice. SourceFlag
            // is '12' when no outpatient exam or lab request matches, and '32' when one does.
            // ApplyClass is 1 for exam and 3 for lab.
            sqlStr = @"insert into oBill_Recipe_Master_Temp(RecipeNo,VisitDate,PatientID,Name,Sex,FeeType,OrderDept,OrderDoctor,ItemSet,InpFlag,SourceFlag,OperatorNo,VisitNo,HospitalID,ApplyNo,ApplyClass) 
                    select m1.RecipeNo,VisitDate,m1.PatientID,Name,Sex,FeeType,OrderDept,OrderDoctor,ItemSet,0,case when isnull(ExamLisNo,'')='' then '12' else '32' end,OperatorNo,m1.VisitNo,m1.HospitalID,ExamLisNo,ExamLisFlag
                    from oBill_Recipe_Master m1 inner join obill_master m2 on m1.obillID=m2.obillID and m1.PatientID=m2.PatientID and m1.HospitalID=m2.HospitalID left join  
                    (
                        select PatientID,VisitNo,RecipeNo,HospitalID,'ExamLisNo'=ExamNo,'ExamLisFlag'=1 from Exam_Apply where isnull(AdmissionID,0)='0' and HospitalID='" + HospitalID + @"' and PatientID='" + PatientID + @"'
                        union all 
                        select PatientID,VisitNo,RecipeNo,HospitalID,'ExamLisNo'=LisNo,'ExamLisFlag'=3 from Lis_Apply where isnull(AdmissionID,0)='0' and HospitalID='" + HospitalID + @"' and PatientID='" + PatientID + @"'
                    ) t on t.PatientID=m1.PatientID and t.VisitNo=m1.VisitNo and t.RecipeNo=m1.RecipeNo and t.HospitalID=m1.HospitalID where m1.PatientID='" + PatientID + "' and m1.InvoiceNo='" + InvoiceNo + "' and m1.oBillID='" + oBillID + "' and m1.HospitalID='" + HospitalID + "';";
            // Restores the detail lines with their original positive amounts. Only recipes of the
            // old oBillID are taken, so the negated copies inserted earlier in the batch are not
            // picked up.
            sqlStr = sqlStr + @"insert into oBill_Recipe_Detail_Temp(VisitNo,RecipeNo,No,PriceClass,PriceCode,PriceName,PriceSpec,Unit,PerformDept,Price,Amount,ItemSet,Cost,Fee,InvoiceClass,HospitalID)
                     select VisitNo,RecipeNo,No,PriceClass,PriceCode,PriceName,PriceSpec,Unit,PerformDept,Price,Amount,ItemSet,Cost,Fee,InvoiceClass,HospitalID from obill_recipe_detail 
                     where  VisitNo='" + VisitNo + "' and HospitalID='" + HospitalID + "' and oBillID='" + oBillID + "' and RecipeNo in (select RecipeNo from oBill_Recipe_Master where VisitNo='" + VisitNo + "' and  InvoiceNo='" + InvoiceNo + "' and oBillID='" + oBillID + "' and HospitalID='" + HospitalID + "') ;";
            return sqlStr;
        }
        //插入取消预交金转入的预交金
        public static string Insert_Cancel_Prepay(string PatientID, string InvoiceCost, string prepayInvoiceNo, string OperatorNo, string OperDate, string HospitalID, string InvoiceNo)
        {
            string sqlStr = "";
            // The new receipt is HandleType 1, paid in '现金', and its Memo names the cancelled
            // settlement invoice.
            sqlStr = sqlStr + "insert into Prepay_List(InvoiceNo,Cost,PaymentType,HandleType,PrintFlag,HandleDate,OperatorNo,PatientID,HospitalID,Memo,AdmissionFlag) values('" + prepayInvoiceNo + "','" + InvoiceCost + "','现金','1','0','" + OperDate + "','" + OperatorNo + "','" + PatientID + "','" + HospitalID + "','取消结算保留预交金" + InvoiceNo + "',0) ;";
            return sqlStr;
        }
        //恢复已结算的预交金
        public static string Insert_Cancel_Prepay2(string PatientID, string HospitalID, string InvoiceNo)
        {
            // Reopens receipts linked to the settlement through PatInvoiceNo: positive receipts go
            // back to HandleType 1 and negative ones to 3. A receipt with Cost 0 matches neither
            // statement.
            string sqlStr = "update Prepay_List set SettleDate=null,SettleOperNo=null,HandleType=1,PatInvoiceNo=null where PatInvoiceNo='" + InvoiceNo + "' and PatientID='" + PatientID + "' and HospitalID='" + HospitalID + "' and  Cost > 0;";
            sqlStr = sqlStr + "update Prepay_List set SettleDate=null,SettleOperNo=null,HandleType=3,PatInvoiceNo=null where PatInvoiceNo='" + InvoiceNo + "' and PatientID='" + PatientID + "' and HospitalID='" + HospitalID + "' and  Cost < 0;";
            return sqlStr;
        }
        //根据发票获取oBillID
        public static string GetoBillIDByInvoiceNo(DAL.CBase dbo, string InvoiceNo, string f_SettleDate, string f_OpeatorNo, string HospitalID)
        {
            // Finds the bill by invoice number, the exact FeeDate string and the operator. With no
            // match it throws, and with several it returns the first row's oBillID.
            string sqlStr = "select i.obillid from obill_invoice i inner join obill_master m on i.obillid=m.obillid and i.HospitalID=m.HospitalID  where i.invoiceNo='" + InvoiceNo + "' and m.FeeDate='" + f_SettleDate + "' and OperatorNo='" + f_OpeatorNo + "' and i.HospitalID='" + HospitalID + "' ;";
            System.Data.DataTable dt = dbo.myDataTable(sqlStr, true);
            if (dt.Rows.Count == 0)
            {
                throw new ApplicationException("示例友情提示：该预交金结算记录未找到发票记录，不能取消结算！");
            }
            return dt.Rows[0][0].ToString().Trim();
        }
        //门诊退款
        public static string DeducRefund(string PatientID, string VisitNo, string deductionNo, string RecipeNo, string Operator, string HospitalID)
        {
            string sqlStr = "";
            //退款前验证
            string isvalidrefund = ValidDeducRefund(PatientID, VisitNo, deductionNo, RecipeNo, Operator, HospitalID);
            if (isvalidrefund != "")
            {
                return isvalidrefund;
            }

            string RecordDate = System.DateTime.Now.ToString("yyy-MM-dd HH:mm:ss");
            // New reversal rows are numbered after the patient's highest DeductionNo. Example: max
            // 12 and deductions 4 and 7 give 13 (returning 4) and 14 (returning 7), both with
            // negated Cost and Fee and HandleType 3.
            sqlStr = @"declare @maxdeduc int;
                    select @maxdeduc=max(isnull(DeductionNo,0)) from prepay_deduction where patientID=@PatientID and hospitalID=@HospitalID
                    insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,DeductionDate,OperatorNo,RecipeNo,HospitalID,ReturnDeductionNo) 
                    select PatientID,@maxdeduc+ROW_NUMBER() OVER (ORDER BY DeductionNo asc),VisitNo,-Cost,-Fee,3,'" + RecordDate + "',@Operator,RecipeNo,HospitalID,DeductionNo from \r\n" +
                      "Prepay_Deduction where PatientID=@PatientID and DeductionNo in (" + ListNames(deductionNo) + ") and HospitalID=@HospitalID ;";
            // The originals also become HandleType 3. Together with the ReturnDeductionNo links,
            // this keeps both sides out of the qualifying set used by settlement.
            sqlStr += "update Prepay_Deduction set HandleType=3 where PatientID=@PatientID and DeductionNo in (" + ListNames(deductionNo) + ") and HospitalID=@HospitalID ;";
            DAL.CBase dbo = new DAL.CBase();
            try
            {
                dbo.BeginTransaction();
                dbo.Execute(sqlStr, ListParams(deductionNo, new SqlParameter("@PatientID", PatientID), new SqlParameter("@Operator", Operator), new SqlParameter("@HospitalID", HospitalID)));
                dbo.Commit();//提交事务
            }
            catch (Exception err)
            {
                dbo.RollBack();
                throw new ApplicationException("示例友情提示：" + err.Message + err.InnerException + "$\n" + err.InnerException, err);
            }
            finally
            {
                dbo.Dispose();//释放所有资源      
            }

            return "1";
        }
        //门诊结算退款验证
        public static string ValidDeducRefund(string PatientID, string VisitNo, string deductionNo, string RecipeNo, string Operator, string HospitalID)
        {
            // Drug cost is dispensed minus returned for the visit and recipe; a positive total
            // blocks the refund. Exam or lab requests with ResultFlag 4, 6 or 7 add further
            // messages. An empty string means the refund may go ahead.
            string sqlStrvalid = @"declare @drugcost decimal(8,2);declare @row int;
                            declare @str varchar(200);set @str ='';
                            select @drugcost=sum(Cost) from 
                            (
                                select 'Cost'=isnull(sum(Cost),0) from Drug_Recipe_Master where VisitNo='" + VisitNo + "' and RecipeNo='" + RecipeNo + @"' and HospitalID='" + HospitalID + @"' 
                                union all
                                select 'Cost'=-isnull(sum(Cost),0) from Drug_ReRecipe_Master where VisitNo='" + VisitNo + "' and RecipeNo='" + RecipeNo + @"' and HospitalID='" + HospitalID + @"' 
                            ) temp
                            if(@drugcost > 0)
                            begin set @str='药房已经发药不允许退费  '; end
                            select @row=count(*) from Exam_Apply where VisitNo='" + VisitNo + "' and RecipeNo='" + RecipeNo + @"' and HospitalID='" + HospitalID + @"' and ResultFlag in (4,6,7)
                            if (@row>0)
                            begin set @str = @str + '检查已做，不允许退费 ' end 
                            select @row=count(*) from Lis_Apply where VisitNo='" + VisitNo + "' and RecipeNo='" + RecipeNo + @"' and HospitalID='" + HospitalID + @"' and ResultFlag in (4,6,7)
                            if (@row>0)
                            begin set @str = @str + '检验已做，不允许退费' end 
                            select @str; ";
            System.Data.SqlClient.SqlDataReader dr = DAL.CBase.ExecuteReader(sqlStrvalid);
            // The batch ends with one SELECT of @str, so the reader always has one row to read
            // here.
            dr.Read();
            string str = dr[0].ToString();
            dr.Close();
            dr.Dispose();
            return str;
        }

        //获取结算扣款表发票号的最小值再减去二百，初始值为-200
        public static string GetDeducMasterInvocieNo(string HospitalID)
        {
            string sqlStr = "";
            string InvoiceNo = "";
            // New numbers go downward, below every existing master InvoiceNo for the hospital.
            // Every stored InvoiceNo must convert to int, or the query fails.
            sqlStr = "select 'InvoiceNo'=isnull(min(convert(int,isnull(InvoiceNo,0)))-200,-200) from Prepay_Deduction_Settle_Master where HospitalID='" + HospitalID + "' ";
            SqlDataReader dr = DAL.CBase.ExecuteReader(sqlStr);
            dr.Read();
            InvoiceNo = dr[0].ToString().Trim();
            dr.Close();
            dr.Dispose();
            return InvoiceNo;
        }
        //获取发票的结算记录
        public static DataTable GetSettleDeducDetail(string InvoiceNo, string HospitalID)
        {
            // Returns the detail lines of every bill that holds an invoice with this number, with
            // display headers aliased in the SELECT and the price class name looked up per row.
            string sqlStr = "select '就诊号'=VisitNo,'处方号'=RecipeNo,'处方类别'=(select ClassName from G_B_Price_Class where ClassCode=PriceClass and HospitalID='" + HospitalID + @"'),
                            '项目代码'=PriceCode,'项目名称'=PriceName,'项目规格'=PriceSpec,'单位'=Unit,'单价'=Price,'数量'=Amount,'付数'=ItemSet,
                            '费用'=Cost,'应付费用'=Fee from obill_recipe_Detail d  
                            where exists(select 1 from obill_invoice i where i.InvoiceNo='" + InvoiceNo + @"' and i.HospitalID=d.HospitalID and i.obillid=d.obillid ) and d.HospitalID='" + HospitalID + @"' ";

            DataTable dt = DAL.CBase.myDataTable(sqlStr);
            return dt;
        }
        public static string GetInsurNeedData(string VisitNoRecipeNo, string HospitalID)
        {
            string returnStr = "";
            // Expects "visit,recipe|visit,recipe|"; the loop stops one short, so the part after
            // the final "|" is ignored.
            string[] arrVisitNopRecipeNo = VisitNoRecipeNo.Split('|');
            string sqlStr1 = "";
            string sqlStr2 = "";
            for (int i = 0; i < arrVisitNopRecipeNo.Length - 1; i++)
            {
                string[] arr1 = arrVisitNopRecipeNo[i].Split(',');
                sqlStr1 = sqlStr1 + " select VisitNo,DiagNo,DiagCode,DiagDesc from oDoct_Diag where VisitNo='" + arr1[0] + "' and HospitalID='" + HospitalID + @"' union ";
                sqlStr2 = sqlStr2 + @" select VisitNo,RecipeNo,OrderDeptName=(select deptname from G_B_Dept where DeptID=a.OrderDept and HospitalID=a.HospitalID),OrderDept from obill_recipe_master_temp a where a.VisitNo='" + arr1[0] + "' and a.RecipeNo='" + arr1[1] + @"' and a.HospitalID='" + HospitalID + @"' union ";
            }
            // Cuts off the trailing " union" (six characters). Input without a trailing "|" and
            // only one pair leaves the string empty, and Substring throws
            // ArgumentOutOfRangeException.
            sqlStr1 = sqlStr1.Substring(0, sqlStr1.Length - 6) + " order by VisitNo desc,DiagNo asc";
            sqlStr2 = sqlStr2.Substring(0, sqlStr2.Length - 6) + " order by VisitNo desc,RecipeNo asc ";
            DataTable dt = DAL.CBase.myDataTable(sqlStr1);
            if (dt.Rows.Count > 0)
            {
                // Result is "diagCode,diagDesc,deptCode,deptName" from the first row of each
                // ordered query. Missing data leaves empty fields, so the comma count stays the
                // same.
                returnStr = returnStr + dt.Rows[0]["DiagCode"] + "," + dt.Rows[0]["DiagDesc"] + ",";
            }
            else
            {
                returnStr = returnStr + ",,";
            }
            dt = DAL.CBase.myDataTable(sqlStr2);
            if (dt.Rows.Count > 0)
            {
                returnStr = returnStr + dt.Rows[0]["OrderDept"] + "," + dt.Rows[0]["OrderDeptName"];
            }
            else
            {
                returnStr = returnStr + ",";
            }
            return returnStr;
        }
        public static string GetInsurRecipeInfo(string PatientID, string DeductsNo, string HospitalID, string PriceFlag)
        {
            string returnStr = "";
            string sqlStr = "";
            string HanderOrderDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Uses the same qualifying deduction filter as settlement and sends Amount multiplied
            // by ItemSet as the quantity. DeductsNo is placed into the IN lists as given.
            sqlStr = @"select b.VisitNo,b.PriceClass,b.PriceCode,b.PriceSpec,b.Unit,b.RecipeNo,b.Amount*b.ItemSet as Amount,b.[No] as 'RecipeSubNo',b.Cost,b.Fee,b.Price from (select * from (select * from Prepay_Deduction where PatientID='" + PatientID + "'   and HospitalID='" + HospitalID + "') p where  DeductionNo in (" + DeductsNo + ") and HandleType=1 and DeductionNo not in (select ReturnDeductionNo from  (select * from Prepay_Deduction where PatientID='" + PatientID + "'   and HospitalID='" + HospitalID + @"') e where e.DeductionNo in (" + DeductsNo + ") and e.HandleType=3 )) as a inner join obill_recipe_detail_temp b on a.VisitNo=b.VisitNo and a.RecipeNo=b.RecipeNo and a.HospitalID=b.HospitalID order by b.VisitNo,b.RecipeNo,b.[No]";
            System.Data.DataTable dt = DAL.CBase.myDataTable(sqlStr);

            //保险直接传项目信息到保险端的新方法
            Array arr_VisitNos = dt.AsEnumerable().Select(row => row["VisitNo"]).Distinct().ToArray();
            ArrayList arrayList_VisitNos = new ArrayList();
            foreach (string arr_VisitNo in arr_VisitNos)
            {
                arrayList_VisitNos.Add(arr_VisitNo);
            }
            foreach (DataRow dr in dt.Rows)
            {
                // With one visit the item key is RecipeNo followed by RecipeSubNo. With several
                // visits it is prefixed by the visit's 1-based position. Example: second visit,
                // recipe 3, sub-number 2 gives "232".
                if (arrayList_VisitNos.Count == 1)
                {
                    returnStr = returnStr + dr["PriceClass"].ToString() + "," + dr["PriceCode"].ToString() + ","
                        + dr["PriceSpec"].ToString() + "," + dr["Unit"].ToString() + "," +
                        dr["RecipeNo"].ToString() + dr["RecipeSubNo"].ToString() + "," + dr["Amount"].ToString() + ","
                        + dr["RecipeNo"].ToString() + "," + HanderOrderDate + ","
                        + dr["Cost"].ToString() + "," + dr["Fee"].ToString() + "," + PriceFlag + "," + dr["Price"].ToString() + "|";
                }
                else
                {
                    string No = "1";
                    for (int i = 0; i < arrayList_VisitNos.Count; i++)
                    {
                        if (dr["VisitNo"].ToString() == arrayList_VisitNos[i].ToString())
                        {
                            No = (i + 1).ToString();
                        }
                    }
                    returnStr = returnStr + dr["PriceClass"].ToString() + "," + dr["PriceCode"].ToString() + ","
                        + dr["PriceSpec"].ToString() + "," + dr["Unit"].ToString() + "," +
                        No + dr["RecipeNo"].ToString() + dr["RecipeSubNo"].ToString() + "," + dr["Amount"].ToString() + ","
                        + dr["RecipeNo"].ToString() + "," + HanderOrderDate + ","
                        + dr["Cost"].ToString() + "," + dr["Fee"].ToString() + "," + PriceFlag + "," + dr["Price"].ToString() + "|";
                }
            }
            if (returnStr != "")
            {
                // Items are joined with "|"; the trailing separator is removed, and no rows give
                // an empty string.
                return returnStr.Substring(0, returnStr.Length - 1);
            }
            return "";
        }


        /*
         * 传输到保险的新方法 项目信息
         */
        public static string GetInsurRecipeInfo(string PatientID, string DeductsNo, string HospitalID)
        {
            string returnStr = "";
            string HanderOrderDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Same selection as the four-argument overload, but parameterized and sending Amount
            // and ItemSet separately along with PriceName, PerformDept and InvoiceClass.
            string sqlStr = @"select b.VisitNo,b.PriceClass,b.PriceCode,b.PriceSpec,b.Unit,b.RecipeNo,b.Amount,b.ItemSet,b.[No] as 'RecipeSubNo',b.Cost,b.Fee,b.Price,b.PriceName,b.PerformDept,b.InvoiceClass from (select * from (select * from Prepay_Deduction where PatientID=@PatientID   and HospitalID=@HospitalID) p where  DeductionNo in (" + ListNames(DeductsNo) + ") and HandleType=1 and DeductionNo not in (select ReturnDeductionNo from  (select * from Prepay_Deduction where PatientID=@PatientID   and HospitalID=@HospitalID) e where e.DeductionNo in (" + ListNames(DeductsNo) + ") and e.HandleType=3 )) as a inner join obill_recipe_detail_temp b on a.VisitNo=b.VisitNo and a.RecipeNo=b.RecipeNo and a.HospitalID=b.HospitalID order by b.VisitNo,b.RecipeNo,b.[No]";
            System.Data.DataTable dt = DAL.CBase.myDataTable(sqlStr, ListParams(DeductsNo, new SqlParameter("@PatientID", PatientID), new SqlParameter("@HospitalID", HospitalID)));

            //保险直接传项目信息到保险端的新方法
            Array arr_VisitNos = dt.AsEnumerable().Select(row => row["VisitNo"]).Distinct().ToArray();
            ArrayList arrayList_VisitNos = new ArrayList();
            foreach (string arr_VisitNo in arr_VisitNos)
            {
                arrayList_VisitNos.Add(arr_VisitNo);
            }
            foreach (DataRow row in dt.Rows)
            {
                if (arrayList_VisitNos.Count == 1)
                {
                    // Fourteen comma fields per item, starting with the item key and ending with
                    // RecipeSubNo. The key is built the same way as in the other overload, with
                    // the visit position prefix in the multi-visit branch.
                    returnStr = returnStr + row["RecipeNo"].ToString() + "," + row["PriceClass"].ToString() + "," + row["PriceCode"].ToString() + ","
                        + row["PriceName"].ToString() + "," + row["PriceSpec"].ToString() + "," + row["Unit"].ToString() + ","
                        + row["PerformDept"].ToString() + "," + row["Price"].ToString() + "," + row["Amount"].ToString() + "," + row["ItemSet"].ToString() + ","
                        + row["Cost"].ToString() + "," + row["Fee"].ToString() + "," + row["InvoiceClass"].ToString() + "," + row["RecipeSubNo"].ToString() + "|";
                }
                else
                {
                    string No = "1";
                    for (int i = 0; i < arrayList_VisitNos.Count; i++)
                    {
                        if (row["VisitNo"].ToString() == arrayList_VisitNos[i].ToString())
                        {
                            No = (i + 1).ToString();
                        }
                    }
                    returnStr = returnStr + No + row["RecipeNo"].ToString() + "," + row["PriceClass"].ToString() + "," + row["PriceCode"].ToString() + ","
                        + row["PriceName"].ToString() + "," + row["PriceSpec"].ToString() + "," + row["Unit"].ToString() + ","
                        + row["PerformDept"].ToString() + "," + row["Price"].ToString() + "," + row["Amount"].ToString() + "," + row["ItemSet"].ToString() + ","
                        + row["Cost"].ToString() + "," + row["Fee"].ToString() + "," + row["InvoiceClass"].ToString() + "," + row["RecipeSubNo"].ToString() + "|";
                }
            }
            if (returnStr != "")
            {
                return returnStr.Substring(0, returnStr.Length - 1);
            }
            return "";
        }
        //预交金转换
        public static string ChangePrePay(string PatientID, string AdmissionID, string HospitalID, string oldPrePayFee, string newPrePayFee, string InvoiceNos, string Operator)
        {
            string returnStr = "";
            string[] arrInvoiceNos = null;
            // A list that starts with a comma has IndexOf 0 and is treated as a single receipt
            // number.
            if (InvoiceNos.IndexOf(",") > 0)
            {
                arrInvoiceNos = InvoiceNos.Split(',');
            }
            else
            {
                arrInvoiceNos = new string[] { InvoiceNos };
            }
            try
            {
                // Each selected receipt must still be HandleType 1. Because IN collapses
                // duplicates, a list with a repeated number returns fewer rows than entries and is
                // rejected.
                string sqlStr = "select 1 from PrePay_List where HandleType=1 and InvoiceNo in (" + ListNames(InvoiceNos) + ") and HospitalID=@HospitalID";
                if (DAL.CBase.myDataTable(sqlStr, ListParams(InvoiceNos, new SqlParameter("@HospitalID", HospitalID))).Rows.Count != arrInvoiceNos.Length)
                {
                    return "选中的预交金已被结算或作废，请重试";
                }
                // The new amount is compared as float against the balance returned by
                // dbo.fGetPatPrepay, and is rejected if it is larger.
                sqlStr = "select dbo.fGetPatPrepay('" + PatientID + "','" + AdmissionID + "','" + HospitalID + "')";
                DataTable dt = DAL.CBase.myDataTable(sqlStr);
                if (float.Parse(newPrePayFee) > float.Parse(dt.Rows[0][0].ToString()))
                {
                    return "转换金额大于病人预交金可用余额(" + dt.Rows[0][0].ToString() + ")";
                }

                // Later numbers are made by counting down from this one. Example: 1000 for the
                // transferred amount, 999 for the remainder, then 998 and 997 reversing two
                // receipts. Only the first two numbers go into the result, each followed by "|".
                string newPrePayInvoiceNo = PrePay_Main.GetPrePayInovoiceNo(null, HospitalID, false);
                returnStr = returnStr + newPrePayInvoiceNo + "|";
                string RecordDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // AdmissionID "0" means outpatient to inpatient. It requires exactly one admission
                // with SettleFlag 0, whose ID goes on the new receipt.
                if (AdmissionID == "0")
                {
                    string tmpAdmissionID = "";
                    dt = DAL.CBase.myDataTable("select AdmissionID from Pat_In_Hospital where SettleFlag=0 and PatientID='" + PatientID + "' and HospitalID='" + HospitalID + "'");
                    if (dt.Rows.Count == 1)
                    {
                        if (dt.Rows[0][0].ToString() == "")
                        {
                            return "该病人的住院次数为空，预交金无法转换";
                        }
                        tmpAdmissionID = dt.Rows[0][0].ToString() == "" ? "" : dt.Rows[0][0].ToString();
                    }
                    else
                    {
                        return "该病人未入院，请先入院再操作";
                    }
                    // The new receipt carries the inpatient admission with AdmissionFlag 1, while
                    // any remainder stays an outpatient receipt with flag 0.
                    sqlStr = "insert into Prepay_List(InvoiceNo,Cost,PaymentType,HandleType,PrintFlag,HandleDate,OperatorNo,PatientID,HospitalID,Memo,AdmissionID,AdmissionFlag) values('" + newPrePayInvoiceNo + "'," + newPrePayFee + ",'预交金','1','0','" + RecordDate + "','" + Operator + "','" + PatientID + "','" + HospitalID + "','门诊预交金转为住院'," + tmpAdmissionID + ",1) ;";
                    if (float.Parse(oldPrePayFee) - float.Parse(newPrePayFee) > 0)
                    {
                        newPrePayInvoiceNo = (int.Parse(newPrePayInvoiceNo) - 1).ToString();
                        returnStr = returnStr + newPrePayInvoiceNo + "|";
                        sqlStr = sqlStr + "insert into Prepay_List(InvoiceNo,Cost,PaymentType,HandleType,PrintFlag,HandleDate,OperatorNo,PatientID,HospitalID,Memo,AdmissionFlag) values('" + newPrePayInvoiceNo + "',convert(decimal(15,2)," + (float.Parse(oldPrePayFee) - float.Parse(newPrePayFee)).ToString() + "),'预交金','1','0','" + RecordDate + "','" + Operator + "','" + PatientID + "','" + HospitalID + "','门诊预交金转为住院时剩余',0) ;";
                    }
                    for (int i = 0; i < arrInvoiceNos.Length; i++)
                    {
                        newPrePayInvoiceNo = (int.Parse(newPrePayInvoiceNo) - 1).ToString();
                        // Each original receipt is offset by a negated copy with HandleType 3 and
                        // ReturnInvoiceNo set. @No i refers to the parameters built from
                        // InvoiceNos at the execute call.
                        sqlStr = sqlStr + @"insert into Prepay_List(InvoiceNo,Cost,PaymentType,HandleType,PrintFlag,HandleDate,OperatorNo,ReturnInvoiceNo,PatientID,HospitalID,Memo,AdmissionFlag) 
                        select '" + newPrePayInvoiceNo + "',-Cost,PaymentType,'3','0','" + RecordDate + "','" + Operator + "',InvoiceNo,PatientID,HospitalID,'门诊预交金转为住院时退费',0 from\r\n" +
                        "Prepay_List where InvoiceNo=@No" + i + " and HospitalID='" + HospitalID + "' ;";
                    }
                }
                else
                {
                    // The reverse direction gives the new receipt AdmissionFlag 0. Any remainder
                    // and the offsetting copies keep the admission and flag 1.
                    sqlStr = "insert into Prepay_List(InvoiceNo,Cost,PaymentType,HandleType,PrintFlag,HandleDate,OperatorNo,PatientID,HospitalID,Memo,AdmissionFlag) values('" + newPrePayInvoiceNo + "'," + newPrePayFee + ",'预交金','1','0','" + RecordDate + "','" + Operator + "','" + PatientID + "','" + HospitalID + "','住院预交金转为门诊',0) ;";
                    if (float.Parse(oldPrePayFee) - float.Parse(newPrePayFee) > 0)
                    {
                        newPrePayInvoiceNo = (int.Parse(newPrePayInvoiceNo) - 1).ToString();
                        returnStr = returnStr + newPrePayInvoiceNo + "|";
                        sqlStr = sqlStr + "insert into Prepay_List(InvoiceNo,Cost,PaymentType,HandleType,PrintFlag,HandleDate,OperatorNo,PatientID,HospitalID,Memo,AdmissionID,AdmissionFlag) values('" + newPrePayInvoiceNo + "',convert(decimal(15,2)," + (float.Parse(oldPrePayFee) - float.Parse(newPrePayFee)).ToString() + "),'预交金','1','0','" + RecordDate + "','" + Operator + "','" + PatientID + "','" + HospitalID + "','住院预交金转为门诊时剩余'," + AdmissionID + ",1) ;";
                    }
                    for (int i = 0; i < arrInvoiceNos.Length; i++)
                    {
                        newPrePayInvoiceNo = (int.Parse(newPrePayInvoiceNo) - 1).ToString();
                        sqlStr = sqlStr + @"insert into Prepay_List(InvoiceNo,Cost,PaymentType,HandleType,PrintFlag,HandleDate,OperatorNo,ReturnInvoiceNo,PatientID,HospitalID,Memo,AdmissionFlag,AdmissionID) 
                        select '" + newPrePayInvoiceNo + "',-Cost,PaymentType,'3','0','" + RecordDate + "','" + Operator + @"',InvoiceNo,PatientID,HospitalID,'住院预交金转为门诊时退费',1,'" + AdmissionID + @"' from
                        Prepay_List where InvoiceNo=@No" + i + " and HospitalID='" + HospitalID + "' ;";
                    }
                }
                // ListParams(InvoiceNos) supplies the @No values referenced in the offset inserts.
                // Errors are returned as message text instead of being thrown.
                DAL.CBase.ExecuteNonQuery(sqlStr, ListParams(InvoiceNos));
            }
            catch (Exception e2)
            {
                return e2.Message;
            }
            return returnStr;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Example: "a'b" becomes "a''b", so the value can sit inside a quoted SQL literal. A
            // null value gives null.
            return value == null ? null : value.Replace("'", "''");
        }

        //逗号分隔的编号列表：逐个转义并加引号
        private static string SqlList(string list)
        {
            // Example: "3,5" becomes "'3','5'", and an empty string becomes "''". A null list
            // throws on Split.
            return "'" + string.Join("','", list.Split(',').Select(SqlText)) + "'";
        }

        //逗号分隔的编号列表的参数名：@No0,@No1...
        private static string ListNames(string list)
        {
            // Example: "3,5,8" gives "@No0,@No1,@No2"; the values themselves go through
            // ListParams.
            return string.Join(",", list.Split(',').Select((v, i) => "@No" + i));
        }

        //逗号分隔的编号列表逐个作为参数 @No0,@No1...，其后接其余参数
        private static SqlParameter[] ListParams(string list, params SqlParameter[] more)
        {
            // Values are passed as strings in list order, followed by the extra parameters, whose
            // names must not clash with the @NoN names.
            return list.Split(',').Select((v, i) => new SqlParameter("@No" + i, v)).Concat(more).ToArray();
        }
    }
}
