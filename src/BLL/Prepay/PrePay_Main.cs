/*
 * Records patient prepayment deposits in Prepay_List and reads them against Prepay_Deduction. It
 * covers payments, refunds, voids, receipt reprints, balances and recipe lookups. Each money
 * operation writes a new Prepay_List row or alters one: HandleType '1' is a payment, '3' a refund
 * stored with negated Cost, and '9' a voided row. Balances are sums over those codes. Write paths
 * build SQL text quoted through SqlValue and run it either on a CBase instance that owns a
 * transaction or through static CBase and DataOper calls. Comma-separated info strings are split
 * by position, and the two GetPrePayHt overloads expect different field orders.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using DAL;


namespace BLL.Prepay
{
    /// <summary>
    /// 预交金模块
    /// </summary>
    public class PrePay_Main
    {
        /// <summary>
        /// Returns one JSON row with patient identity, age in years, Fee, Prepays and Fee_Left, or
        /// "" when the patient is not found. AdmissionID "0" selects the outpatient sums, which is
        /// also what GetMaxAdmissionID returns when a patient has no admission. Any other value
        /// selects the inpatient sums for that one admission. Left joins keep the patient row even
        /// when no fee or prepayment exists, and the isnull columns then turn the missing sums into
        /// 0.00.
        /// </summary>
        public static string GetPatientInfo(string PatientID, string AdmissionID, string HospitalID)
        {
            string Json = "";
            string TableName;
            ArrayList alParam = new ArrayList();
            // Both filters are ANDed by DBSelect.SeletView against Pat_Master_Info, so the patient
            // must exist in that hospital for a row to come back.
            alParam.Add("Pat_Master_Info.PatientID='" + SqlValue(PatientID) + "'");
            alParam.Add("Pat_Master_Info.HospitalID='" + SqlValue(HospitalID) + "'");

            // In the outpatient branch, Fee is the sum of Prepay_Deduction rows with HandleType up
            // to 3 across all visits. Prepays sums Prepay_List rows with AdmissionFlag=0 and
            // HandleType up to 3, so refunds (negative Cost) reduce it and voided '9' rows are
            // left out.
            if (AdmissionID == "0")
            {
                TableName = @"Pat_Master_Info left join 
                            (
                                select isnull(sum(Fee),0) as Fee,PatientID,HospitalID from Prepay_Deduction where PatientID='" + SqlValue(PatientID) + @"' and HandleType<=3 and HospitalID='" + SqlValue(HospitalID) + @"' group by PatientID,HospitalID
                            ) Temp on Pat_Master_Info.PatientID=Temp.PatientID and Pat_Master_Info.HospitalID=Temp.HospitalID 
                            left join 
                            (
                                select isnull(sum(Cost),0) as Perpays,PatientID,HospitalID from Prepay_List 
                                where AdmissionFlag=0 and PatientID='" + SqlValue(PatientID) + @"' and (HandleType<=3) and HospitalID='" + SqlValue(HospitalID) + @"' group by PatientID,HospitalID
                            ) Temp2 on Pat_Master_Info.PatientID=Temp2.PatientID and Pat_Master_Info.HospitalID=Temp2.HospitalID ";
            }
            else
            {
                // In the inpatient branch, Fee comes from pat_in_Hospital for this admission only.
                // Prepays is limited to AdmissionFlag=1 rows that carry the same AdmissionID.
                TableName = @"Pat_Master_Info left join 
                            (
                                select PatientID,HospitalID,isnull(sum(Fee),0)  as 'Fee' from pat_in_Hospital where PatientID='" + SqlValue(PatientID) + "' and AdmissionID='" + SqlValue(AdmissionID) + @"' and HospitalID='" + SqlValue(HospitalID) + @"' group by  PatientID,HospitalID
                            ) Temp3 on Pat_Master_Info.PatientID=Temp3.PatientID and Pat_Master_Info.HospitalID=Temp3.HospitalID 
                            left join 
                            (
                                select isnull(sum(Cost),0) as Perpays,PatientID,HospitalID from Prepay_List 
                                where AdmissionFlag=1 and PatientID='" + SqlValue(PatientID) + "' and AdmissionID='" + SqlValue(AdmissionID) + @"' and (HandleType<=3) and HospitalID='" + SqlValue(HospitalID) + @"' group by PatientID,HospitalID
                            ) Temp2 on Pat_Master_Info.PatientID=Temp2.PatientID and Pat_Master_Info.HospitalID=Temp2.HospitalID ";
            }
            // Fee_Left is computed by the database function fGetPatPrepay from the same three
            // keys. Its result is not derived from the Fee and Prepays columns of this query.
            string[] Colums = {
                "Pat_Master_Info.PatientID",
                "Name",
                "Sex",
                "datediff(yy,Birthday,getdate()) as Age",
                "FeeType",
                "isnull(Fee,0.00) as Fee",
                "isnull(Perpays,0.00) as Prepays",
                "dbo.fGetPatPrepay('"+SqlValue(PatientID)+"','"+SqlValue(AdmissionID)+"','"+SqlValue(HospitalID)+"') as Fee_Left"
            };

            try
            {
                DataTable dt = DBSelect.SeletView(TableName, Colums, alParam);
                dt.TableName = "PatientInfo";
                // No matching row leaves Json as "", so callers must treat an empty string as
                // "patient not found" rather than as empty JSON.
                if (dt.Rows.Count != 0)
                {
                    Json = BLL.DataTable2Json(dt);

                }
                return Json;
            }
            catch (Exception ex)
            {
                // The database error text and inner exception are joined with "$\n" behind a fixed
                // prefix. The original exception is kept as InnerException.
                throw new ApplicationException("星河友情提示：" + ex.Message + "$\n" + ex.InnerException, ex);
            }
        }
        /// <summary>
        /// 获取预交金SQL语句
        /// </summary>
        /// <param name="al"></param>
        /// <returns></returns>
        public static string GetPrePaySQL(ArrayList al)
        {
            try
            {
                // Each deposit row is joined to refund rows (HandleType '3') whose ReturnInvoiceNo
                // equals the deposit's InvoiceNo. This is the linkage Insert_PrePayList_SQL
                // writes. The refund's own number then surfaces as ReturnInvoiceNo in the result.
                // A deposit refunded more than once would appear once per matching refund row.
                string[] SqlTable = { "Prepay_List left join (select ReturnInvoiceNo,InvoiceNo as RefundInvoiceNo,PatientID,HospitalID from Prepay_List l where l.HandleType='3') Temp on Prepay_List.PatientID=Temp.PatientID and PrePay_List.HospitalID=Temp.HospitalID and Temp.ReturnInvoiceNo=PrePay_List.InvoiceNo " };//表名
                // The CASE columns turn stored codes into display labels. HandleType 1, 3, 5 and 9
                // map to payment, refund, settlement and void. PrintFlag 0, 1 and 2 map to not
                // printed, printed and taken back. Any other code gives NULL.
                string[] Colums = { 
            "HandleDate",
            "Cost",
            "PaymentType",
            "CheckNo",
            "Bank",
            "HandleType",
            "CheckoutNo",
            @"case HandleType when '1' then '交费' when '3' then '退费' when '5' then '结算' when '9' then '作废' end as HandleTypeName",
            "OperatorNo",
            "case OperatorNo when OperatorNo then (select Name from G_B_Worker where WorkerID=OperatorNo and G_B_Worker.HospitalID=Prepay_List.HospitalID) end as OperatorName",
            "PrintFlag",            
            "case PrintFlag when '1' then '打印' when '2' then '已收回' when '0' then '未打印' end as PrintFlagName", 
"SettleDate",
            "Memo",
            "InvoiceNo",
            "Temp.RefundInvoiceNo as ReturnInvoiceNo",
            "case AdmissionFlag when '0' then '门诊' else '住院' end as AdmissionFlag",
            "tempRowNumber"
        };//表列
                // Only the SQL text is returned; the caller's ArrayList of conditions is passed
                // through to DBSelect.GetSqlByCondition, which builds the WHERE part.
                return DBSelect.GetSqlByCondition(SqlTable, Colums, al);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("星河友情提示：" + ex.Message + "$\n" + ex.InnerException, ex);
            }
        }
        /// <summary>
        /// 获取预交金扣费记录SQL语句
        /// </summary>
        /// <param name="al"></param>
        /// <returns></returns>
        public static string GetPreDeductSQL(ArrayList al)
        {
            // Builds query text for deduction history. DeductionDate is cut to yyyy-mm-dd by style
            // 120, and HandleType is replaced by its label under the same column name, so callers
            // see text, not the code.
            string[] SqlTable = { "Prepay_Deduction" };//表名
            string[] Colums = {
            @"convert(nvarchar(10),DeductionDate,120) as DeductionDate",
            "case HandleType when '1' then '扣费' when '3' then '退费' when '5' then '结算' when '9' then '作废' end as HandleType",
            "Fee",
            "Cost",
            "DeductionNo",
            "VisitNo",
            "RecipeNo"
        };
            return DBSelect.GetSqlByCondition(SqlTable, Colums, al);
        }
        /// <summary>
        /// 交预交金
        /// </summary>
        /// <param name="Info">交费金额,门诊还是住院,银行，支票号，操作类型,PatientID,备注...</param>
        /// <param name="OperatorNo">操作员号</param>
        /// <param name="HospitalID">医院</param>
        public static string InsertPrePay(string Info, string OperatorNo, string HospitalID)
        {
            // Info must carry at least seven comma-separated fields in the GetPrePayHt(string[])
            // order, with PatientID at index 6. Fewer fields raise IndexOutOfRangeException before
            // anything is written.
            bool Flag = false;
            string[] PreInfo = Info.Split(',');
            Hashtable htInsert = GetPrePayHt(PreInfo, OperatorNo, HospitalID);
            string InvoiceNo = htInsert["InvoiceNo"].ToString();
            // The insert runs on its own through DataOper, outside any CBase transaction held by a
            // caller such as ReturnFee.
            Flag = DAL.DataOper.InsertTable("Prepay_List", htInsert);
            if (Flag)
                return InvoiceNo;
            // "0" signals a failed insert; on success the caller receives the number issued by
            // BLL.GetTempID.
            return "0";
        }
        /// <summary>
        /// 将传入数组转换为Hashlist
        /// </summary>
        /// <param name="Infors"></param>
        /// <param name="OperatorNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static Hashtable GetPrePayHt(string[] Infors, string OperatorNo, string HospitalID)
        {
            // Maps the positional array to Prepay_List columns: [0] Cost, [1] PaymentType, [2]
            // Bank, [3] CheckNo, [4] HandleType, [5] Memo, [6] PatientID. HandleType comes from
            // the caller rather than being fixed. AdmissionID and AdmissionFlag are not set here.
            Hashtable ht = new Hashtable();
            // A fresh invoice number is drawn on every call, so each row built here gets its own
            // number even within one refund.
            string InvoiceNo = BLL.GetTempID("PreFeeInvoiceNo", HospitalID); ;

            ht.Add("InvoiceNo", InvoiceNo);//发票号
            ht.Add("Cost", Infors[0]);//费用
            ht.Add("PayMentType", Infors[1]);//付款类型
            ht.Add("Bank", Infors[2]);//银行
            ht.Add("CheckNo", Infors[3]);//check
            ht.Add("HandleType", Infors[4]);//操作类型
            ht.Add("Memo", Infors[5]);//备注
            ht.Add("PatientID", Infors[6]);//病人ID
            ht.Add("PrintFlag", 0);//打印标识
            // HandleDate is the application server's local time in the current culture's string
            // format, not the database getdate().
            ht.Add("HandleDate", DateTime.Now.ToString());//操作时间
            ht.Add("OperatorNo", OperatorNo);//操作员编号
            ht.Add("HospitalID", HospitalID);//医院编号
            return ht;
        }
        /// <summary>
        /// 退费功能
        /// </summary>
        /// <param name="Old_KeyInfo">退费值</param>
        /// <param name="New_Info">退费之后的剩余预交金信息</param>
        /// <param name="Operator">操作员</param>
        /// <param name="PrintFlag"></param>
        /// <param name="Memo"></param>
        /// <param name="TotalFee">取消合计费用</param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string ReturnFee(string Old_KeyInfo, string New_Info, string Operator, string PrintFlag, string Memo, string TotalFee, string HospitalID)
        {
            // Refunds part or all of a patient's deposits. The new remainder deposit, if any, is
            // written first. Then each old invoice in Old_KeyInfo is cancelled by FeeSql with its
            // own new number. Failures are caught and reported as a message string instead of
            // being thrown.
            CBase dbo = new CBase();
            int Flag = 0;
            string ResultInfo = "";
            string New_Tui_InvoiceNo = "";
            try
            {
                dbo.BeginTransaction();
                //Old_KeyInfo：预交金发票号列表
                string[] NewPre = New_Info.Split(',');
                //取出预交金余款
                double LeftFee = GetLeftFee(NewPre[6], HospitalID);
                //判断余款和退款是否相同
                if (LeftFee < 0)
                {
                    Flag = 4;
                }
                else if (LeftFee - Convert.ToDouble(NewPre[0]) < 0)
                {
                    Flag = 3;
                }
                else if (LeftFee - Convert.ToDouble(NewPre[0]) == 0)
                {
                    Flag = 2;
                }
                else if (LeftFee - Convert.ToDouble(NewPre[0]) > 0)
                {
                    Flag = 1;
                }
                // Flags 3 and 4 only set a message and write nothing. The commit that follows
                // still runs on the empty transaction.
                switch (Flag)
                {
                    case 4:
                        ResultInfo = "当前没有没有可退金额";
                        break;
                    case 3:
                        ResultInfo = "此用户最大可退费金额为 " + LeftFee.ToString();
                        break;
                    case 2:
                    case 1:
                        //判断余额和退费是否是相等
                        if (Convert.ToDouble(NewPre[0]) < Convert.ToDouble(TotalFee))
                        {//向Prepay_List表中插入余额
                            New_Info = (Convert.ToDouble(TotalFee) - Convert.ToDouble(NewPre[0])).ToString();
                            for (int i = 1; i < NewPre.Length; i++)
                            {
                                New_Info = New_Info + "," + NewPre[i];
                            }
                            New_Tui_InvoiceNo = InsertPrePay(New_Info, Operator, HospitalID);
                        }
                        // Old_KeyInfo holds one invoice number or several joined by '|'. Each is
                        // cancelled in full by FeeSql, and each cancellation draws its own new
                        // refund number.
                        if (Old_KeyInfo.IndexOf("|") >= 0)
                        {//取消预交金

                            string[] KeyInfos = Old_KeyInfo.Split('|');
                            for (int i = 0; i < KeyInfos.Length; i++)
                            {
                                string FeeInvoiceNo = BLL.GetTempID("PreFeeInvoiceNo", HospitalID);
                                FeeSql(FeeInvoiceNo, KeyInfos[i], PrintFlag, Operator, Memo, HospitalID);
                            }
                        }
                        else
                        {
                            string FeeInvoiceNo = BLL.GetTempID("PreFeeInvoiceNo", HospitalID);
                            FeeSql(FeeInvoiceNo, Old_KeyInfo, PrintFlag, Operator, Memo, HospitalID);
                        }
                        if (New_Tui_InvoiceNo == "")
                        {
                            ResultInfo = "退费成功";
                        }
                        else
                        {
                            // A trailing '|' after the remainder row's invoice number tells the
                            // caller a new deposit receipt exists to print. "退费成功" means only
                            // cancellations were written.
                            ResultInfo = New_Tui_InvoiceNo + "|";
                        }
                        break;
                }
                dbo.Commit();
            }
            catch (Exception)
            {
                // Any exception rolls back the CBase transaction and returns the failure text.
                // Callers must therefore compare the returned string rather than catch exceptions.
                dbo.RollBack();
                ResultInfo = "退费失败";
            }
            finally
            {
                dbo.Dispose();
            }
            return ResultInfo;
        }
        /// <summary>
        /// 取消预交金
        /// </summary>
        /// <param name="FeeInvoiceNo"></param>
        /// <param name="Old_InvoiceNo"></param>
        /// <param name="PrintFlag"></param>
        /// <param name="Operator"></param>
        /// <param name="Memo"></param>
        /// <param name="HospitalID"></param>
        public static void FeeSql(string FeeInvoiceNo, string Old_InvoiceNo, string PrintFlag, string Operator, string Memo, string HospitalID)
        {
            // The original deposit is stamped with the new refund number in ReturnInvoiceNo. This
            // is the reverse direction from Insert_PrePayList_SQL, which stores the old number on
            // the refund row. The update changes only ReturnInvoiceNo, so the following insert
            // still copies the original Cost and other columns.
            string Sql = "update PrePay_List set ReturnInvoiceNo='" + SqlValue(FeeInvoiceNo) + "' where InvoiceNo='" + SqlValue(Old_InvoiceNo) + "' and HospitalID='" + SqlValue(HospitalID) + "'";
            CBase.ExecuteNonQuery(Sql);
            // Cost is negated, so a deposit and its refund sum to zero.
            Sql = "insert into PrePay_List(InvoiceNo,Cost,PaymentType,Bank,CheckNo,HandleType,PrintFlag,HandleDate,OperatorNo,SettleDate,SettleOperNo,ReturnInvoiceNo,PatInvoiceNo,CheckoutNo,PatientID,Memo,HospitalID,AdmissionID,AdmissionFlag) select '" + SqlValue(FeeInvoiceNo) + "',-Cost,PaymentType,Bank,CheckNo,'3','" + SqlValue(PrintFlag) + "',getdate(),'" + SqlValue(Operator) + "',null,null,null,null,null,PatientID,'" + SqlValue(Memo) + "',HospitalID,AdmissionID,AdmissionFlag from PrePay_List where InvoiceNo='" + SqlValue(Old_InvoiceNo) + "' and HospitalID='" + SqlValue(HospitalID) + "'";
            // The copy is a HandleType '3' row with SettleDate, ReturnInvoiceNo and CheckoutNo set
            // to null. If Old_InvoiceNo matches no row, neither statement changes anything and no
            // error is raised.
            CBase.ExecuteNonQuery(Sql);
        }
        /// <summary>
        /// 获取预交金余款
        /// </summary>
        /// <param name="PatientID">病人号</param>
        /// <param name="HospitalID">医院</param>
        /// <returns></returns>
        public static double GetLeftFee(string PatientID, string HospitalID)
        {
            // Payments ('1') are positive and refunds ('3') carry negated Cost, so this sum is the
            // net deposited amount. Voided '9' rows drop out. Example: payments of 1000 and a
            // refund of -300 give 700.
            string SqlFee = "select sum(Cost) from PrePay_List  where PatientID='" + SqlValue(PatientID) + "' and HospitalID='" + SqlValue(HospitalID) + "' and (HandleType='1' or HandleType='3')";
            DataTable dtFee = CBase.myDataTable(SqlFee);
            string Fee = dtFee.Rows[0][0].ToString();
            if (Fee == "")
            {
                Fee = "0.00";
            }
            SqlFee = "select sum(Fee) from Prepay_Deduction where PatientID='" + SqlValue(PatientID) + "' and HospitalID='" + SqlValue(HospitalID) + "' and (HandleType='1' or HandleType='3')";
            dtFee = CBase.myDataTable(SqlFee);
            string Deduction = dtFee.Rows[0][0].ToString();
            if (Deduction == "")
            {
                Deduction = "0.00";
            }
            // Example: net deposits 700 minus deductions 200 gives 500. Neither query filters on
            // AdmissionFlag, so outpatient and inpatient money are pooled.
            double LeftFee = Convert.ToDouble(Fee) - Convert.ToDouble(Deduction);
            return LeftFee;
        }
        /// <summary>
        /// 取消预交金交费记录
        /// </summary>
        /// <param name="KeyInfo">记录号</param>
        /// <param name="Memo"></param>
        /// <param name="PatientID"></param>
        /// <param name="HospitalID"></param>
        public static int CancelFee(string KeyInfo, string Memo, string PatientID, string HospitalID)
        {
            // Voids one payment receipt only if the remaining payments still cover the deductions.
            // Returns 1 when committed, 3 when rolled back because of that check, and 0 on an
            // exception.
            CBase dbo = new CBase();
            int Flag = 0;
            try
            {
                dbo.BeginTransaction();
                // The receipt is voided first, so both sums read through dbo below already exclude
                // it.
                string Sql = "update PrePay_List set HandleType=9 ,Memo='" + SqlValue(Memo) + "' where PatientID='" + SqlValue(PatientID) + "' and InvoiceNo='" + SqlValue(KeyInfo) + "' and HospitalID='" + SqlValue(HospitalID) + "'";
                dbo.Execute(Sql);
                // Only HandleType '1' rows count on both sides here, unlike GetLeftFee, which also
                // nets in refund rows.
                Sql = "select isnull(sum(cost),0) from PrePay_List where PatientID='" + SqlValue(PatientID) + "' and HospitalID='" + SqlValue(HospitalID) + "' and HandleType='1'"; ;
                DataTable dt = dbo.myDataTable(Sql, true);
                double PrePayFee = Convert.ToDouble(dt.Rows[0][0].ToString());
                Sql = "select isnull(sum(Fee),0) from Prepay_Deduction where PatientID='" + SqlValue(PatientID) + "' and HospitalID='" + SqlValue(HospitalID) + "' and HandleType='1'"; ;
                dt = dbo.myDataTable(Sql, true);
                double DeducFee = Convert.ToDouble(dt.Rows[0][0].ToString());
                // Example: payments of 1300, voiding a 500 receipt, leave 800. If deductions are
                // 900, the void is rolled back and 3 is returned.
                if (PrePayFee < DeducFee)
                {
                    dbo.RollBack();
                    Flag = 3;
                }
                else
                {
                    dbo.Commit();
                    Flag = 1;
                }
            }
            catch
            {
                dbo.RollBack();
                Flag = 0;
            }
            finally
            {
                dbo.Dispose();
            }
            return Flag;
        }

        /// <summary>
        /// 缴费收费作废
        /// </summary>
        /// <param name="InvoiceNo"></param>
        /// <param name="OperatorNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string CancelFees(string InvoiceNo, string OperatorNo, string HospitalID)
        {
            // Voids a receipt by setting HandleType 9 and stamping SettleDate and SettleOperNo
            // with the current time and operator. An unknown InvoiceNo updates nothing and still
            // returns "". Errors are rethrown wrapped after rollback.
            CBase dbo = new CBase();
            try
            {
                dbo.BeginTransaction();
                string Sql = "update PrePay_List set HandleType=9,SettleDate=getdate(),SettleOperNo='"
                    + SqlValue(OperatorNo) + "'" + " where InvoiceNo='" + SqlValue(InvoiceNo) + "' and HospitalID='" + SqlValue(HospitalID) + "'";
                dbo.Execute(Sql);
                dbo.Commit();
            }
            catch (Exception ex)
            {
                dbo.RollBack();
                throw new ApplicationException("星河友情提示：" + ex.Message + "$\n" + ex.InnerException, ex);
            }
            finally
            {
                dbo.Dispose();
            }
            return "";
        }

        /// <summary>
        /// 收费缴费作废重打印
        /// </summary>
        /// <param name="InvoiceNo"></param>
        /// <param name="OperatorNo"></param>
        /// <param name="Memo"></param>
        /// <param name="PatientID"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string Print(string InvoiceNo, string OperatorNo, string Memo, string PatientID, string HospitalID)
        {
            // Reissues a receipt under the operator's next invoice number. The row is copied
            // unchanged except for InvoiceNo, keeping its HandleType, PrintFlag and dates. The old
            // row is then voided with the given memo. It returns the new number, or "" when no
            // number is available or a step fails.
            CBase dbo = new CBase();
            string MaxInvoiceNo = "";

            try
            {
                dbo.BeginTransaction();
                //获取最大发票号
                MaxInvoiceNo = Econ.Worker_Info.getInvoiceNo(OperatorNo, HospitalID, "Prepay");

                if (MaxInvoiceNo.Length > 0)
                {
                    string Sql = "insert into Prepay_List(InvoiceNo,Cost,PaymentType,Bank,CheckNo,HandleType,PrintFlag,HandleDate,OperatorNo,SettleDate,SettleOperNo,ReturnInvoiceNo,CheckOutNo,CheckOutDate,PatientID,Memo,HospitalID,AdmissionID,AdmissionFlag) select '" + SqlValue(MaxInvoiceNo) + "',Cost,PaymentType,Bank,CheckNo,HandleType,PrintFlag,HandleDate,OperatorNo,SettleDate,SettleOperNo,ReturnInvoiceNo,CheckOutNo,CheckOutDate,PatientID,Memo,HospitalID,AdmissionID,AdmissionFlag from Prepay_List where PatientID='" + SqlValue(PatientID) + "' and InvoiceNo='" + SqlValue(InvoiceNo) + "' and HospitalID='" + SqlValue(HospitalID) + "' ";
                    dbo.Execute(Sql);
                    //将历史记录更新为作废
                    Sql = "update Prepay_List set HandleType='9',Memo='" + SqlValue(Memo) + "' where InvoiceNo='" + SqlValue(InvoiceNo) + "' and PatientID='" + SqlValue(PatientID) + "' and HospitalID='" + SqlValue(HospitalID) + "'";
                    // The update filters on the old number, so the copy inserted just before keeps
                    // its original HandleType.
                    dbo.Execute(Sql);
                }
                dbo.Commit();
            }
            catch
            {
                // Failures are swallowed here: the caller sees "" exactly as when no invoice
                // number was available.
                dbo.RollBack();
                MaxInvoiceNo = "";
            }
            finally
            {
                dbo.Dispose();
            }

            return MaxInvoiceNo;
        }
        /// <summary>
        /// 获取打印相关信息
        /// </summary>
        /// <param name="InvoiceNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static DataTable PrintInfo(string InvoiceNo, string HospitalID)
        {
            // Returns print data for every Prepay_List row with this invoice number. The inner
            // join to Pat_Master_Info drops rows whose patient is missing, and the other joins may
            // leave names null. HandleDate is also split into year, month and day columns for the
            // receipt layout.
            string SqlS = "";

            // @admissionflag limits SumPre to prepayments of the same kind (outpatient or
            // inpatient) as the receipt.
            SqlS = "  declare @admissionflag int\r\n                      select @admissionflag=admissionflag from prepay_list where InvoiceNo='" + SqlValue(InvoiceNo) + "' and HospitalID='" + SqlValue(HospitalID) + "' \r\n                      Select PL.InvoiceNo,PL.Cost,PL.PaymentType,PL.Bank,PL.CheckNo,PL.HandleType,PL.HandleDate,\r\n                      PL.PatientID,PL.Memo,pmi.inpno,pmi.Name,PEI.organization,GBH.HospitalName, year(PL.HandleDate) as YearTime,month(PL.HandleDate) as Monthtime,day(PL.HandleDate) as DayTime,\r\n                      GBD.DeptName as DeptName,GBK.Name as GBKName,Native=(select AreaName from G_S_Area where G_S_Area.AreaCode=pmi.Native),pmi.feeType,pmi.CertificateClass,pmi.CertificateNo ,SumPre=(select isnull(sum(Cost),0) from Prepay_List where PatientID=pmi.PatientID and (HandleType<=3) and HospitalID=pmi.HospitalID and AdmissionFlag = @admissionflag),PL.AdmissionFlag \r\n                    from Prepay_List as PL inner join Pat_Master_Info as pmi on PL.Hospitalid=pmi.HospitalID and PL.PatientID=pmi.patientId \r\n                    left join pat_extension_Info as PEI on PL.HospitalID=PEI.HospitalID and PL.PatientId=PEI.PatientID \r\n                    left join G_B_hospital as GBH on PL.HospitalID=GBH.HospitalID \r\n                    left join G_B_Worker as GBK on PL.HospitalID=GBK.HospitalID and PL.OperatorNo=GBK.WorkerID \r\n                    left Join Pat_In_Hospital as PIH  On PL.PatientID=PIH.PatientID And PL.HospitalID=PIH.HospitalID And PL.AdmissionID=PIH.AdmissionID \r\n                    left Join G_B_Dept as GBD on PIH.Dept=GBD.DeptID And PIH.HospitalID=GBD.HospitalID \r\n                    where PL.InvoiceNo='" + SqlValue(InvoiceNo) + "' and PL.HospitalID='" + SqlValue(HospitalID) + "'";
            // The batch first assigns @admissionflag and then selects. If no row matches, the
            // variable stays NULL, and the final WHERE on the same number returns an empty table
            // anyway.
            DataTable DT = CBase.myDataTable(SqlS);

            return DT;
        }
        /// <summary>
        /// 更新发票打印标记
        /// </summary>
        /// <param name="InvoiceNo"></param>
        /// <param name="OperatorNo"></param>
        /// <param name="HospitalID"></param>
        public static string Print(string InvoiceNo, string OperatorNo, string HospitalID)
        {
            // Unlike the five-argument Print, this renumbers the existing row in place and marks
            // it printed ('1'). No copy or void row is made, and no transaction is opened.
            string MaxInvoiceNo = "";
            MaxInvoiceNo = Econ.Worker_Info.getInvoiceNo(OperatorNo, HospitalID, "Prepay");

            // An empty number from getInvoiceNo leaves the row untouched and is returned as "".
            if (MaxInvoiceNo.Length > 0)
            {
                string SqlS = "update Prepay_List set PrintFlag='1',InvoiceNo='" + SqlValue(MaxInvoiceNo) + "' where InvoiceNo='" + SqlValue(InvoiceNo) + "' and HospitalID='" + SqlValue(HospitalID) + "'";

                CBase.ExecuteNonQuery(SqlS);
            }

            return MaxInvoiceNo;
        }

        /// <summary>
        /// 补打印
        /// </summary>
        /// <param name="old_InvoiceNo"></param>
        /// <param name="OperatorNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string RePrint(string old_InvoiceNo, string OperatorNo, string HospitalID)
        {
            CBase dbo = new CBase();
            string new_InvoiceNo_0 = "";
            string new_InvoiceNo = "";
            string Sql = "";

            try
            {
                // Both numbers are obtained before BeginTransaction. The internal one comes from
                // GetPrePayInovoiceNo with Flag false, whereas PrePay and ReturnFee pass true.
                new_InvoiceNo_0 = GetPrePayInovoiceNo(dbo, HospitalID, false);
                new_InvoiceNo = Econ.Worker_Info.getInvoiceNo(OperatorNo, HospitalID, "Prepay");
                dbo.BeginTransaction();
                // First a negative refund row is written under the internal number, pointing back
                // at the old invoice. Then a new printed deposit row is written under the
                // operator's invoice. The balance is unchanged, and the receipt carries the new
                // number. An operator without a free book number gets "" and nothing is written.
                if (new_InvoiceNo.Length > 0)
                {
                    Sql += Insert_PrePayList_SQL(old_InvoiceNo, new_InvoiceNo_0, OperatorNo, "", HospitalID);
                    Sql += ";";
                    Sql += Insert_PrePayList_SQL_New(old_InvoiceNo, new_InvoiceNo, OperatorNo, HospitalID);
                    // All three statements, the refund insert, the memo clearing and the new
                    // deposit insert, go to the database as one ';'-separated batch on dbo.
                    dbo.Execute(Sql);
                }
                dbo.Commit();
            }
            catch (Exception)
            {
                dbo.RollBack();
                new_InvoiceNo = "";
            }
            finally
            {
                dbo.Dispose();
            }
            // The operator invoice number is returned only when the statements committed.
            return new_InvoiceNo;
        }

        /// <summary>
        /// 获取InvoiceNo
        /// </summary>
        /// <param name="dbo"></param>
        /// <param name="HospitalID"></param>
        /// <param name="Flag"></param>
        /// <returns></returns>
        public static string GetPrePayInovoiceNo(CBase dbo, string HospitalID, bool Flag)
        {
            // Passes the call and the caller's CBase straight to
            // AdminBLL.PrePay.PrePay_Main.GetPrePayInovoiceNo; the meaning of Flag is decided
            // there.
            string InvoiceNo = AdminBLL.PrePay.PrePay_Main.GetPrePayInovoiceNo(dbo, HospitalID, Flag);
            return InvoiceNo;

        }
        /// <summary>
        /// 交预交金
        /// </summary>
        /// <param name="Info"></param>
        /// <param name="OperatorNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string PrePay(string Info, string OperatorNo, string HospitalID)
        {
            // Records one payment: draws the next number through dbo inside the transaction,
            // builds the row with the four-argument GetPrePayHt, and inserts it. Returns the
            // number, or throws a wrapped exception after rollback.
            CBase dbo = new CBase();
            string InvoiceNo = "";
            try
            {
                dbo.BeginTransaction();
                InvoiceNo = GetPrePayInovoiceNo(dbo, HospitalID, true);
                Hashtable ht = GetPrePayHt(InvoiceNo, Info, OperatorNo, HospitalID);
                dbo.Execute(DAL.DataOper.InsertTableSQL("Prepay_List", ht));
                dbo.Commit();
            }
            catch (Exception ex)
            {
                dbo.RollBack();
                throw new ApplicationException("星河友情提示：" + ex.Message + "$\n" + ex.InnerException, ex);
            }
            finally
            {
                dbo.Dispose();
            }
            return InvoiceNo;
        }
        /// <summary>
        /// 交预交金部分退费
        /// </summary>
        /// <param name="InvoiceNo"></param>
        /// <param name="PrePayInfo"></param>
        /// <param name="Memo"></param>
        /// <param name="OperatorNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string ReturnFee(string InvoiceNo, string PrePayInfo, string Memo, string OperatorNo, string HospitalID)
        {
            // Refunds one or more whole deposits and, when PrePayInfo is not empty, records a new
            // payment in the same transaction. Returns that payment's invoice number, or "" when
            // only refunds were written.
            string Info = "";
            string[] InvoiceNoArr = null;
            // IndexOf > 0 means a string that starts with '|' is not split and is treated as one
            // invoice number.
            if (InvoiceNo.IndexOf("|") > 0)
            {
                InvoiceNoArr = InvoiceNo.Split('|');
            }
            else
            {
                InvoiceNoArr = new string[] { InvoiceNo };
            }

            CBase dbo = new CBase();
            try
            {
                dbo.BeginTransaction();

                string InvoiceNo_PrePayList_SQL = "";
                int PrePayList_Invoice = 0;

                // Only the first refund draws a number. Later ones count down from it, so a drawn
                // 1000 gives 1000, 999, 998 for three invoices. The drawn number must parse as an
                // Int32, or Convert.ToInt32 throws and everything rolls back.
                for (int i = 0; i < InvoiceNoArr.Length; i++)
                {
                    if (i == 0)
                    {
                        PrePayList_Invoice = Convert.ToInt32(GetPrePayInovoiceNo(dbo, HospitalID, true));
                    }
                    else
                    {
                        PrePayList_Invoice--;
                    }
                    InvoiceNo_PrePayList_SQL = InvoiceNo_PrePayList_SQL + Insert_PrePayList_SQL(InvoiceNoArr[i], PrePayList_Invoice.ToString(), OperatorNo, Memo, HospitalID) + ";";
                }
                // All refund statements, each an insert plus a memo clear, run as one batch before
                // the optional new payment is inserted.
                dbo.Execute(InvoiceNo_PrePayList_SQL);



                if (PrePayInfo != "")//收钱
                {
                    Info = Insert_PrePayList(dbo, PrePayInfo, OperatorNo, HospitalID);
                }

                dbo.Commit();

            }
            catch (Exception ex)
            {
                dbo.RollBack();
                throw new ApplicationException("星河友情提示：" + ex.Message + "$\n" + ex.InnerException, ex);
            }
            finally
            {
                dbo.Dispose();
            }

            return Info;
        }

        public static string Insert_PrePayList(CBase dbo, string Info, string OperatorNo, string HospitalID)
        {
            // Must run inside a transaction the caller has begun on dbo. The number is drawn
            // through that same object, and committing is left to the caller.
            string strInvoiceNo = GetPrePayInovoiceNo(dbo, HospitalID, true);
            Hashtable ht = GetPrePayHt(strInvoiceNo, Info, OperatorNo, HospitalID);
            dbo.Execute(DAL.DataOper.InsertTableSQL("Prepay_List", ht));
            return strInvoiceNo;
        }
        /// <summary>
        /// 获取Hashtable
        /// </summary>
        /// <param name="InvoiceNo"></param>
        /// <param name="PrePayInfo"></param>
        /// <param name="OperatorNo"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static Hashtable GetPrePayHt(string InvoiceNo, string PrePayInfo, string OperatorNo, string HospitalID)
        {
            // Positional layout: [0] Cost, [1] PaymentType, [2] Bank, [3] CheckNo, [4] PatientID,
            // [5] Memo, [6] AdmissionID, [7] AdmissionFlag. At least eight fields are needed.
            // PatientID sits at index 4 here but at index 6 in the array overload.
            string[] PrePay = PrePayInfo.Split(',');
            Hashtable ht = new Hashtable();
            ht.Add("InvoiceNo", InvoiceNo);
            ht.Add("Cost", PrePay[0]);
            ht.Add("PaymentType", PrePay[1]);
            ht.Add("Bank", PrePay[2]);
            ht.Add("CheckNo", PrePay[3]);
            // Rows built here are always payments ('1') and not yet printed ('0'), whatever the
            // input holds.
            ht.Add("HandleType", "1");
            ht.Add("PrintFlag", "0");
            ht.Add("HandleDate", DateTime.Now.ToString());
            ht.Add("OperatorNo", OperatorNo);
            ht.Add("PatientID", PrePay[4]);
            ht.Add("Memo", PrePay[5]);
            // AdmissionID "0" means no admission. The column is then left out of the hashtable, so
            // the insert does not supply it. Example: "500,1,,,P01,,0,0" yields an outpatient
            // payment of 500 with no AdmissionID.
            if (PrePay[6] != "0")
            {
                ht.Add("AdmissionID", PrePay[6]);
            }
            ht.Add("AdmissionFlag", PrePay[7]);
            ht.Add("HospitalID", HospitalID);
            return ht;
        }

        /// <summary>
        /// Both statements end with ';', so callers can append further SQL directly. The refund row
        /// is unprinted ('0') and copies Cost negated, keeping the original AdmissionID and
        /// AdmissionFlag.
        /// </summary>
        public static string Insert_PrePayList_SQL(string InvoiceNo_Old, string InvoiceNo_New, string OperatorNo, string Memo, string HospitalID)
        {
            // Unlike FeeSql, this refund row stores the old invoice in its own ReturnInvoiceNo. The
            // old row's memo is then cleared.
            string SQL = "insert into PrePay_List(InvoiceNo,Cost,PaymentType,Bank,CheckNo,HandleType,PrintFlag,HandleDate,OperatorNo,SettleDate,SettleOperNo,ReturnInvoiceNo,PatInvoiceNo,CheckoutNo,PatientID,Memo,HospitalID,AdmissionID,AdmissionFlag) "
            + "select '" + SqlValue(InvoiceNo_New) + "',-Cost,PaymentType,Bank,CheckNo,'3','0',getdate(),'" + SqlValue(OperatorNo) + "',null,null,'" + SqlValue(InvoiceNo_Old) + "',null,null,PatientID,'" + SqlValue(Memo) + "',HospitalID,AdmissionID,AdmissionFlag from PrePay_List where InvoiceNo='" + SqlValue(InvoiceNo_Old) + "' and HospitalID='" + SqlValue(HospitalID) + "';";
            SQL += ("  update PrePay_List set memo='' where InvoiceNo='" + SqlValue(InvoiceNo_Old) + "' and HospitalID='" + SqlValue(HospitalID) + "' ; ");
            return SQL;
        }

        public static string Insert_PrePayList_SQL_New(string old_InvoiceNo, string new_InvoiceNo, string OperatorNo, string HospitalID)
        {
            // Copies the old row as a fresh printed payment ('1', PrintFlag '1') with the current
            // time and the given operator. In RePrint this runs after Insert_PrePayList_SQL has
            // already blanked the old row's memo, so the copied Memo is empty there.
            string SQL = "insert into PrePay_List(InvoiceNo,Cost,PaymentType,Bank,CheckNo,HandleType,PrintFlag,HandleDate,OperatorNo,SettleDate,SettleOperNo,ReturnInvoiceNo,PatInvoiceNo,CheckoutNo,PatientID,Memo,HospitalID,AdmissionID,AdmissionFlag) "
            + "select '" + SqlValue(new_InvoiceNo) + "',Cost,PaymentType,Bank,CheckNo,'1','1',getdate(),'" + SqlValue(OperatorNo) + "',null,null,null,null,null,PatientID,Memo,HospitalID,AdmissionID,AdmissionFlag from PrePay_List where InvoiceNo='" + SqlValue(old_InvoiceNo) + "' and HospitalID='" + SqlValue(HospitalID) + "'";
            return SQL;
        }


        #region 药品明细
        /// <summary>
        /// 查询处方药品明细
        /// </summary>
        /// <param name="strVisitNo"></param>
        /// <param name="strRecipeNo"></param>
        /// <param name="strHospital"></param>
        /// <param name="strSortExpression"></param>
        /// <param name="strSortDirection"></param>
        /// <returns></returns>
        public static DataTable getRecipeDetail(string strVisitNo, string strRecipeNo, string strHospital, string strSortExpression, string strSortDirection)
        {
            // The union covers both Drug_Recipe_Detail and Drug_Recipe_Detail_Temp. Each row gets
            // a DeptName from one department matching a StockDept in either master table, and TOP
            // 1 without an order leaves the choice among several to the server. UNION also drops
            // rows that are identical in every column.
            string Sql = "select *,DeptName=(select top 1 DeptName from G_B_Dept where DeptID "
            + "in (select StockDept from Drug_Recipe_Master where VisitNo='" + SqlValue(strVisitNo) + "' and RecipeNo='" + SqlValue(strRecipeNo) + "' and HospitalID='" + SqlValue(strHospital) + "' "
            + "union select StockDept from Drug_Recipe_Master_Temp  where VisitNo='" + SqlValue(strVisitNo) + "' and RecipeNo='" + SqlValue(strRecipeNo) + "' and HospitalID='" + SqlValue(strHospital) + "')) from [Drug_Recipe_Detail] "
            + " where VisitNo='" + SqlValue(strVisitNo) + "' and RecipeNo='" + SqlValue(strRecipeNo) + "' and HospitalID='" + SqlValue(strHospital) + "' "
            + "union select *,DeptName=(select top 1 DeptName from G_B_Dept where DeptID "
            + "in (select StockDept from Drug_Recipe_Master where VisitNo='" + SqlValue(strVisitNo) + "' and RecipeNo='" + SqlValue(strRecipeNo) + "' and HospitalID='" + SqlValue(strHospital) + "' "
            + "union select StockDept from Drug_Recipe_Master_Temp  where VisitNo='" + SqlValue(strVisitNo) + "' and RecipeNo='" + SqlValue(strRecipeNo) + "' and HospitalID='" + SqlValue(strHospital) + "')) from [Drug_Recipe_Detail_Temp] "
            + " where VisitNo='" + SqlValue(strVisitNo) + "' and RecipeNo='" + SqlValue(strRecipeNo) + "' and HospitalID='" + SqlValue(strHospital) + "'";

            #region 排序
            string strorderby = "";
            // The sort text is appended as given, and a direction is only added when an expression
            // is present. For example, "Price" and "desc" give " order by Price desc".
            if (strSortExpression != "")
            {
                strorderby = " order by " + strSortExpression;
                if (strSortDirection != "")//行排序属性
                    strorderby = strorderby + " " + strSortDirection;
            }
            #endregion

            try
            {
                return DAL.CBase.myDataTable(Sql + strorderby);
            }
            catch (Exception ex)
            {
                // Unlike the other wrappers in this class, the message and inner exception here
                // are joined with "\n" without the '$'.
                throw new ApplicationException("星河友情提示：" + ex.Message + "\n" + ex.InnerException, ex);
            }
        }
        #endregion

        #region 住院检查
        /// <summary>
        /// 判断病人是否有未结算的住院记录
        /// </summary>
        /// <param name="PatientID"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static bool IsInOutPat(string PatientID, string HospitalID)
        {
            bool Flag = false;
            string Num = "";

            //获取是否住院病人只有住院病人有预交金
            string Sql = "Select Count(*) From Pat_In_Hospital Where SettleFlag=0 and HospitalID='" + SqlValue(HospitalID) + "' And PatientID='" + SqlValue(PatientID) + "'";
            SqlDataReader DR = DAL.CBase.ExecuteReader(Sql);
            if (DR.HasRows == true)
            {
                while (DR.Read())
                {
                    Num = DR[0].ToString();
                }
                if (Num != "0")
                {
                    Flag = true;
                }
            }
            // The reader is closed only on this path; an exception from Read would leave it open
            // for the caller's connection handling.
            DR.Close();
            DR.Dispose();
            return Flag;
        }

        /// <summary>
        /// 获得最后一次入院次数
        /// </summary>
        /// <param name="PatientID"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static string GetMaxAdmissionID(string PatientID, string HospitalID)
        {
            string AdmissionID = "0";
            // Takes the highest AdmissionID by the column's own ordering. "0" is returned when the
            // patient has no admission rows, matching the outpatient value GetPatientInfo expects.
            string Sql = "Select Top 1 AdmissionID From Pat_In_Hospital Where HospitalID='" + SqlValue(HospitalID) + "' And PatientID='" + SqlValue(PatientID) + "' Order By AdmissionID Desc ";
            SqlDataReader DR = DAL.CBase.ExecuteReader(Sql);
            if (DR.HasRows == true)
            {
                while (DR.Read())
                {
                    AdmissionID = DR[0].ToString();
                }
            }
            DR.Close();
            DR.Dispose();

            return AdmissionID;
        }
        #endregion

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlValue(string value)
        {
            // Doubles each single quote so the value fits inside a '...' literal. For example, a'b
            // becomes a''b. A null input stays null, and concatenating it into the SQL yields an
            // empty literal.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
