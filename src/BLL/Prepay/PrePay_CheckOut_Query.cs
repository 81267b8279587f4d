/*
 * Builds and runs SQL for settling (结账) hospital prepayment (预交金) records and prepayment
 * deductions (扣费), and for the summary and detail reports read before and after a settlement.
 * Query methods pass SQL text to DBSelect.SeletMutDS along with a list of condition strings:
 * either a select list without the SELECT keyword, or a parenthesised derived table aliased tmp.
 * Write methods join several statements into one batch and run it through a single CBase
 * transaction, so the batch is committed or rolled back as a whole. Settling stamps a checkout
 * number and time on source rows that have none yet, and cancelling deletes the checkout rows and
 * clears those stamps again. Caller condition strings and DetailInfo rows go into the SQL exactly
 * as given, while single id and number arguments pass through SqlText first. Several methods only
 * forward their arguments to AdminBLL.PrePay.PrePay_CheckOut_Query.
 */
using AdminBLL;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Linq;
using DAL;


namespace BLL.Prepay
{
    /// <summary>
    /// 【结账】之【预交金】查询类
    /// </summary>
    public class PrePay_CheckOut_Query
    {
        /// <summary>
        /// 将单引号转义后再拼入SQL字符串
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Doubles each single quote so the value stays inside the '...' literal it is placed
            // in, e.g. O'Brien becomes O''Brien. Null input returns null, and C# string
            // concatenation turns a null into empty text, so a null id produces ''.
            return value == null ? null : value.Replace("'", "''");
        }

        #region 预交金结账
        /// <summary>
        /// 获取“本日结账单”信息（最大、最小、总发票张数和总费用）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet Get_MinMax_InvoiceAndTime_Count_Cost(ArrayList AL)
        {
            // The same Prepay_list table backs the invoice, refund, unprinted and voided counts
            // below. The select lists are almost the same, so which rows a call counts depends
            // entirely on the conditions the caller puts in AL.
            string[] strTable = { " Prepay_list  " };
            string[] strInfo = { Get_MinMax_InvoiceAndTime_Count_Cost_SQL() };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;

        }

        //获取“本日结账单”信息（最大、最小、总发票张数和总费用） 的SQL语句
        protected static string Get_MinMax_InvoiceAndTime_Count_Cost_SQL()
        {
            // Min and Max give NULL when no row matches. Sum is wrapped in Isnull, so 总费用 is 0 for
            // an empty set, and Count(InvoiceNo) is also 0 because it skips NULL invoice numbers.
            string strSQL = "";
            strSQL
            = " '最小发票号'=Min(InvoiceNo),'最大发票号'=Max(InvoiceNo),'最早时间'=Min(HandleDate),";
            strSQL += "'最晚时间'=Max(HandleDate),'发票张数'=Count(InvoiceNo),'总费用'=Isnull(Sum(Cost),0)";
            return strSQL;
        }

        /// <summary>
        /// 获取“本日结账单”信息（退发票张数和退费金额）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet Get_ReInvoice_CountAndSum(ArrayList AL)
        {
            // Returns one aggregate row. The caller's conditions in AL choose the refund rows that
            // it counts and sums.
            string[] strTable = { " Prepay_list  " };
            string[] strInfo = { Get_ReInvoice_CountAndSum_SQL() };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;

        }

        //获取“本日结账单”信息（退发票张数和退费金额） 的SQL语句
        protected static string Get_ReInvoice_CountAndSum_SQL()
        {
            string strSQL = "";
            strSQL
            = " '退费发票张数'=Count(InvoiceNo),";
            strSQL += " '退费金额'=Isnull(Sum(Cost),0)";
            return strSQL;
        }

        /// <summary>
        /// 获取“本日结账单”信息（未打发票票号、张数、费用）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet Get_NoPrint_CountAndSum(ArrayList AL)
        {
            // Uses the same count-and-sum pattern as the refund query. Which rows count as
            // unprinted is decided by the conditions in AL.
            string[] strTable = { " Prepay_list  " };
            string[] strInfo = { Get_NoPrint_CountAndSum_SQL() };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;

        }

        //获取“本日结账单”信息（未打发票票号、张数、费用） 的SQL语句
        protected static string Get_NoPrint_CountAndSum_SQL()
        {
            string strSQL = "";

            strSQL
            = " '未打发票张数'=Count(InvoiceNo),";
            strSQL += " '未打票费用'=IsNull(Sum(Cost),0)";
            return strSQL;
        }

        /// <summary>
        /// 获取“本日结账单”信息（作废票号、张数）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet Get_ZF_Count(ArrayList AL)
        {
            string[] strTable = { " Prepay_list  " };
            // The select list is inline and holds only a count, so this call returns no money
            // total for voided invoices.
            string[] strInfo = { " '作废张数'=Count(InvoiceNo) " };

            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;

        }

        /// <summary>
        /// Reads Prepay_Deduction instead of Prepay_list and returns the number of deductions and
        /// their total Cost, with 0 when none match.
        /// </summary>
        public static DataSet Get_Deduction_CountAndSum(ArrayList AL)
        {
            string[] strTable = { " Prepay_Deduction  " };
            string[] strInfo = { " '扣款笔数'=Count(DeductionNo),'扣款金额'=Isnull(Sum(Cost),0) " };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;

        }


        /// <summary>
        /// 获取“本日结账单”信息（支付方式与金额）
        /// </summary>
        /// <param name="ArrCondition">查询条件数组</param>
        /// <returns></returns>
        public static DataSet Get_Payment_Info(ArrayList ArrCondition)
        {

            // Joins the conditions with " and " and removes the trailing five characters. For
            // example, ["A='1'", "B='2'"] becomes "A='1' and B='2' and " and is then cut to "A='1'
            // and B='2'".
            string strWhereInfo = "";
            if (ArrCondition != null)
            {
                foreach (object itemValue in ArrCondition)
                {
                    strWhereInfo = strWhereInfo + Convert.ToString(itemValue) + " and ";
                }

                if (strWhereInfo.Length > 0)
                {
                    // Runs only when at least one condition was added. This keeps Substring from
                    // getting a negative length when the text is empty.
                    strWhereInfo = strWhereInfo.Substring(0, strWhereInfo.Length - 5);
                }
            }
            //目录形成SQL条件和语句(父查询)
            string psql = "( " + Get_Payment_Info_SQL() + " WHERE " + strWhereInfo + " GROUP BY PaymentType  ) AS tmp";
            // These names must match the column and aliases produced by Get_Payment_Info_SQL,
            // because the outer select reads them from tmp by name.
            string ptable = " PaymentType, 支付方式,金额 ";


            string[] strTable = { psql };
            string[] strInfo = { ptable };
            // Conditions are already inside psql, so no condition list is passed here.
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, false);

            return ds;

        }

        //获取“本日结账单”信息（支付方式与金额） 的SQL语句
        protected static string Get_Payment_Info_SQL()
        {
            string strSQL = "";

            // PaymentType is selected twice, once plain and once aliased 支付方式, so the outer column
            // list can expose both. The statement has no WHERE, and the caller appends WHERE and
            // GROUP BY.
            strSQL = " Select PaymentType,";
            strSQL += " '支付方式'=PaymentType,";
            strSQL += " '金额'=IsNull(Sum(Cost),0) ";
            strSQL += " From prepay_list ";

            return strSQL;
        }




        /// <summary>
        /// 获取“预交金收费方式统计”信息
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet Get_SJ_Info(ArrayList AL)
        {
            string[] strTable = { " Prepay_list  " };
            string[] strInfo = { Get_SJ_Info_SQL() };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;

        }

        //获取“预交金收费方式统计”信息 的SQL语句
        protected static string Get_SJ_Info_SQL()
        {
            // Returns one row per prepayment record rather than an aggregate. The CASE turns
            // HandleType into a label, and any HandleType other than 1, 3, 5 or 9 gives NULL.
            string strSQL = "";
            strSQL = " '操作日期'=HandleDate,";
            strSQL += " '金额'=cost,";
            strSQL += " '支付方式'=PayMentType, ";
            strSQL += " '支票号'=CheckNo,";
            strSQL += " '开户银行'=Bank, ";
            strSQL += " '操作类型'=( Case HandleType";
            strSQL += " when '1' then '交费' ";
            strSQL += " when '3' then '退费' ";
            strSQL += " when '5'  then '结算' ";
            strSQL += " when '9' then '作废' ";
            strSQL += " end ), ";
            // Looks up the operator's name in G_B_Worker, matching on both worker id and hospital.
            // top 1 keeps a duplicate worker row from turning the column into an error.
            strSQL += " '操作员'=(SELECT top 1 G_B_Worker.Name FROM G_B_Worker WHERE G_B_Worker.WorkerID=Prepay_list.OperatorNo And G_B_Worker.HospitalID=Prepay_list.HospitalID) ";


            return strSQL;
        }


        /// <summary>
        /// 获取“扣款统计:累计公费报销”信息
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet Get_Deduction_Info(ArrayList AL)
        {
            // The alias D is required, because the correlated name lookups in
            // Get_Deduction_Info_SQL refer to D.PatientID, D.HospitalID and D.OperatorNo.
            string[] strTable = { " Prepay_Deduction AS D  " };
            string[] strInfo = { Get_Deduction_Info_SQL() };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;

        }

        //获取“扣款统计:累计公费报销”信息 的SQL语句
        protected static string Get_Deduction_Info_SQL()
        {
            string strSQL = "";

            // Lists each deduction with its labelled HandleType, its Cost and its Fee. Patient and
            // operator names come from correlated top 1 lookups scoped by hospital.
            strSQL = " '扣款日期'=DeductionDate,";
            strSQL += " '操作类型'=( Case HandleType";
            strSQL += " when '1' then '交费' ";
            strSQL += " when '3' then '退费' ";
            strSQL += " when '5'  then '结算' ";
            strSQL += " when '9' then '作废' ";
            strSQL += " end ), ";
            strSQL += " '费用'=Cost,";
            strSQL += " '应付费用'=Fee, ";
            strSQL += " '就诊号'=VisitNo,";
            strSQL += " '姓名'=(Select top 1 Pat_master_Info.Name From Pat_master_Info  Where Pat_master_Info.PatientID=D.PatientID And Pat_master_Info.HospitalID=D.HospitalID), ";
            strSQL += " '退扣款号'=ReturnDeductionNo,";
            strSQL += " '扣款员'=(SELECT top 1 G_B_Worker.Name FROM G_B_Worker WHERE G_B_Worker.WorkerID=D.OperatorNo And G_B_Worker.HospitalID=D.HospitalID ) ";

            return strSQL;
        }


        public static DataSet Get_CheckOutNo_FromPrepay_list(ArrayList AL)
        {
            // Forwards directly to the AdminBLL method of the same name.
            DataSet dt = AdminBLL.PrePay.PrePay_CheckOut_Query.Get_CheckOutNo_FromPrepay_list(AL);
            return dt;
        }


        public static DataSet Get_DeductionNo_FromPrePay_Deduction(ArrayList AL)
        {
            string[] strTable = { " PrePay_Deduction " };
            // Aliases DeductionNo as UpDeductionNo. Callers then gather these numbers into the
            // DeductionNO array that InsertCheckOut stamps.
            string[] strInfo = { " DeductionNo AS UpDeductionNo " };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;
        }


        protected static string Update_CheckOut_Prepay_List(string[] InvoiceNo, string chkNo, DateTime chkDatetime, string HId, string OperatorNo)
        {
            // Produces one UPDATE per invoice number. Every UPDATE touches only rows with no
            // checkout number yet, and only for the given hospital and operator, so a row already
            // in another checkout keeps its stamp.
            string strSQL1 = string.Empty;

            if (InvoiceNo[0] != "" || InvoiceNo[0] != null)
            {
                for (int i = 0; i < InvoiceNo.Length; i++)
                {
                    // chkDatetime is written with DateTime's default ToString and placed in
                    // quotes, so the database has to parse that text as a date.
                    strSQL1 += " UPDATE prepay_list SET CheckOutNo='" + SqlText(chkNo) + "', CheckOutDate='" + chkDatetime + "'";
                    strSQL1 = strSQL1 + "  WHERE ( CheckOutNo=''OR CheckOutNo is Null) ";
                    strSQL1 = strSQL1 + " AND InvoiceNo ='" + SqlText(InvoiceNo[i].ToString()) + "'";
                    strSQL1 = strSQL1 + " AND HospitalID ='" + SqlText(HId) + "'";
                    strSQL1 = strSQL1 + " AND OperatorNo ='" + SqlText(OperatorNo) + "'";
                    // Each statement ends with a semicolon, so the result can be added to the rest
                    // of the InsertCheckOut batch.
                    strSQL1 += " ;";



                }
            }
            return strSQL1;
        }


        protected static string Update_CheckOut_Prepay_Deduction(string[] DeductionNo, string chkNo, DateTime chkDatetime, string HId, string OperatorNo)
        {
            // Builds the deduction half of a settlement, again one UPDATE per deduction number and
            // only on rows that have no checkout yet.
            string strSQL1 = string.Empty;

            if (DeductionNo[0] != "" || DeductionNo[0] != null)
            {
                for (int i = 0; i < DeductionNo.Length; i++)
                {
                    strSQL1 += " UPDATE Prepay_Deduction SET CheckoutNo='" + SqlText(chkNo) + "', SettleDate='" + chkDatetime + "'";
                    // Besides stamping the checkout, this marks the deduction as settled
                    // (HandleType '5', labelled 结算 elsewhere in this class) and records the
                    // settling operator. Update_checkout_Prepay_Deduction reverses these three
                    // changes.
                    strSQL1 = strSQL1 + "  , HandleType='5', SettleOperNo='" + SqlText(OperatorNo) + "'";
                    strSQL1 = strSQL1 + "  WHERE ( CheckoutNo='' OR CheckOutNo is Null ) ";
                    strSQL1 = strSQL1 + " AND DeductionNo ='" + SqlText(DeductionNo[i].ToString()) + "'";
                    strSQL1 = strSQL1 + " AND HospitalID ='" + SqlText(HId) + "'";
                    strSQL1 = strSQL1 + " AND OperatorNo ='" + SqlText(OperatorNo) + "'";
                    strSQL1 += " ;";



                }
            }
            return strSQL1;
        }


        protected static bool Insert_Prepay_CheckOut(string tabName, Hashtable hTb, bool transFlag)
        {
            try
            {
                // Performs the insert right away through DAL.DataOper, apart from the CBase
                // transaction used by the batch methods.
                return DAL.DataOper.InsertTable(tabName, hTb);
            }
            catch (Exception err)
            {
                // Keeps the original exception as InnerException and also puts its message and
                // inner exception text into the new message.
                throw (new ApplicationException("中科友情提示：" + err.Message + "$\n" + err.InnerException, err));
            }
        }


        protected static string Insert_Prepay_CheckOut_SQL(string tabName, Hashtable hTb)
        {
            string strSQL1 = string.Empty;
            // Asks DAL.DataOper for the INSERT text instead of running it, and adds ";" so it can
            // open a transaction batch.
            strSQL1 = strSQL1 + DAL.DataOper.InsertTableSQL(tabName, hTb) + ";";

            return strSQL1;
        }


        protected static string Insert_Prepay_CheckOut_Payment(string hID, string chkNo, string DetailInfo)
        {
            string strSQL0 = String.Empty;
            // DetailInfo is a list of rows, each ended by '|'. The loop stops before the last
            // piece, which is the empty text after the final '|'. For example, "'A',100|'B',50|"
            // splits into three pieces and produces two INSERTs.
            string[] rows = DetailInfo.Split('|');
            if (rows[0] != null || rows[0] != "")
            {
                for (int j = 0; j < rows.Length - 1; j++)
                {
                    strSQL0 += " INSERT INTO prepay_Checkout_Payment(CheckoutNo,PaymentType,Fee,HospitalID) VALUES( ";
                    // Each row is placed raw between the checkout number and the hospital id. It
                    // must already be SQL text for PaymentType and Fee, such as 'A',100, giving
                    // VALUES('chkNo','A',100,'hID').
                    strSQL0 += "'" + SqlText(chkNo) + "'," + rows[j] + ",'" + SqlText(hID) + "' )";
                    strSQL0 += "; ";
                }
            }
            return strSQL0;
        }


        public static bool InsertCheckOut(string hID, string OperatorID, string chkNo, string MainTableName, Hashtable MainHTB, string PaymentDetail, string[] InvoiceNO, string[] DeductionNO, DateTime checkoutTime)
        {
            string strSQL = string.Empty;
            // The transaction starts before any SQL is built, and everything built is sent in one
            // Execute call. The main row, the payment rows and the stamps on list and deduction
            // rows therefore succeed or fail together.
            CBase tran = new CBase();
            try
            {
                tran.BeginTransaction();
                // The batch order is: main checkout row, payment split, then the stamps on
                // prepay_list invoices and on deductions. Both stamping steps use the same chkNo
                // as the inserted rows.
                strSQL += Insert_Prepay_CheckOut_SQL(MainTableName, MainHTB);

                strSQL += Insert_Prepay_CheckOut_Payment(hID, chkNo, PaymentDetail);

                strSQL += Update_CheckOut_Prepay_List(InvoiceNO, chkNo, checkoutTime, hID, OperatorID);

                strSQL += Update_CheckOut_Prepay_Deduction(DeductionNO, chkNo, checkoutTime, hID, OperatorID);

                tran.Execute(strSQL);

                tran.Commit();
                return true;
            }
            catch (Exception err)
            {
                // Any failure, including one while building the SQL, rolls back everything in the
                // batch. The error is then rethrown with the same wrapping used throughout this
                // class.
                tran.RollBack();
                throw (new ApplicationException("中科友情提示：" + err.Message + "$\n" + err.InnerException, err));
            }
            finally
            {
                // The connection wrapper is disposed on every path, whether the commit succeeded
                // or the method threw.
                tran.Dispose();
            }

        }

        /// <summary>
        /// Runs the same batch as InsertCheckOut but without the deduction step. Only prepay_list
        /// invoices are stamped, and Prepay_Deduction is left unchanged.
        /// </summary>
        public static bool InsertCheckOut_AMD_PrePay(string hID, string OperatorID, string chkNo, string MainTableName, Hashtable MainHTB, string PaymentDetail, string[] InvoiceNO, DateTime checkoutTime)
        {
            string strSQL = string.Empty;
            CBase tran = new CBase();
            try
            {
                tran.BeginTransaction();
                strSQL += Insert_Prepay_CheckOut_SQL(MainTableName, MainHTB);

                strSQL += Insert_Prepay_CheckOut_Payment(hID, chkNo, PaymentDetail);

                strSQL += Update_CheckOut_Prepay_List(InvoiceNO, chkNo, checkoutTime, hID, OperatorID);



                tran.Execute(strSQL);

                tran.Commit();
                return true;
            }
            catch (Exception err)
            {
                tran.RollBack();
                throw (new ApplicationException("中科友情提示：" + err.Message + "$\n" + err.InnerException, err));
            }
            finally
            {
                tran.Dispose();
            }

        }


        /// <summary>
        /// Cancels a settlement in one transaction. It deletes the checkout master and its payment
        /// rows, clears the stamps on prepay_list, and returns the deductions to their
        /// pre-settlement state.
        /// </summary>
        public static bool DeteleCheckOut(string hID, string chkNo, string operatorID)
        {
            string strSQL = string.Empty;
            CBase tran = new CBase();
            try
            {
                tran.BeginTransaction();

                // The master delete also requires the operator to match. A checkout number
                // belonging to another operator therefore leaves the master row in place, while
                // the later statements, some of which only check the hospital, still run.
                strSQL += Delete_CheckOut_Prepay_Checkout(chkNo, operatorID, hID);



                strSQL += Delete_CheckOut_Prepay_checkout_payment(chkNo, hID);

                strSQL += Update_checkout_Prepay_list(chkNo, hID, operatorID);

                // Includes the deduction reset, so this method undoes a checkout made by
                // InsertCheckOut.
                strSQL += Update_checkout_Prepay_Deduction(chkNo, hID);

                tran.Execute(strSQL);
                tran.Commit();
                return true;
            }
            catch (Exception err)
            {
                tran.RollBack();
                throw (new ApplicationException("中科友情提示：" + err.Message + "$\n" + err.InnerException, err));
            }
            finally
            {
                tran.Dispose();

            }
        }

        /// <summary>
        /// Undoes a checkout made by InsertCheckOut_AMD_PrePay or InsertCheckOut_New. It leaves
        /// Prepay_Deduction alone, just as those methods did.
        /// </summary>
        public static bool DeteleCheckOut_AMD_PrePay(string hID, string chkNo, string operatorID)
        {
            string strSQL = string.Empty;
            CBase tran = new CBase();
            try
            {
                tran.BeginTransaction();

                strSQL += Delete_CheckOut_Prepay_Checkout(chkNo, operatorID, hID);



                strSQL += Delete_CheckOut_Prepay_checkout_payment(chkNo, hID);

                strSQL += Update_checkout_Prepay_list(chkNo, hID, operatorID);


                tran.Execute(strSQL);
                tran.Commit();
                return true;
            }
            catch (Exception err)
            {
                tran.RollBack();
                throw (new ApplicationException("中科友情提示：" + err.Message + "$\n" + err.InnerException, err));
            }
            finally
            {
                tran.Dispose();

            }
        }

        /// <summary>
        /// 获取 结账单号码 针对不用时段
        /// </summary>
        /// <param name="oPID">操作员</param>
        /// <param name="hID">医院编号</param>
        public static string Get_CheckOutNo(string oPID, string hID)
        {
            // Forwards to AdminBLL, which works out the operator's checkout number.
            string strchkNo = AdminBLL.PrePay.PrePay_CheckOut_Query.Get_CheckOutNo(oPID, hID);
            return strchkNo;
        }
        /// <summary>
        /// 根据结帐时间，获取结账单号码 针对不用时段
        /// </summary>
        /// <param name="oPID">操作员</param>
        /// <param name="hID">医院编号</param>
        public static string Get_CheckOutNo_Setting(string oPID, string hID, DateTime CurrentTime)
        {
            // Passes the reference time on to AdminBLL, which picks the checkout number for the
            // period around it.
            string strchkNo = AdminBLL.PrePay.PrePay_CheckOut_Query.Get_CheckOutNo_Setting(oPID, hID, CurrentTime);

            return strchkNo;
        }

        /// <summary>
        /// 获取 结账单号码 针对 checkDate1时段
        /// </summary>
        /// <param name="oPID">操作员</param>
        /// <param name="hID">医院编号</param>
        /// <param name="checkDate1">下班时间</param>

        public static string Get_CheckOutNo(string oPID, string hID, string checkDate1)
        {
            // An overload that adds one time bound and forwards it unchanged to AdminBLL.
            string strchkNo = AdminBLL.PrePay.PrePay_CheckOut_Query.Get_CheckOutNo(oPID, hID, checkDate1);
            return strchkNo;
        }

        /// <summary>
        /// 获取 结账单号码 针对 checkDate1至checkDate2时段
        /// </summary>
        /// <param name="oPID">操作员</param>
        /// <param name="checkDate1">下班时间</param>
        /// <param name="checkDate2">上班时间</param>
        /// <param name="hID">医院编号</param>
        public static string Get_CheckOutNo(string oPID, string hID, string checkDate1, string checkDate2)
        {
            // An overload that adds both time bounds and forwards them unchanged to AdminBLL.
            string strchkNo = AdminBLL.PrePay.PrePay_CheckOut_Query.Get_CheckOutNo(oPID, hID, checkDate1, checkDate2);
            return strchkNo;

        }

        public static DataSet GetData_From_Prepay_Checkout_payment(ArrayList AL)
        {
            string[] strTable = { " prepay_checkout_payment " };
            string[] strInfo = { GetData_From_Prepay_Checkout_payment_SQL() };
            // Returns the payment split saved for a checkout, one row per payment type, plus the
            // joined cheque details built by the SQL below.
            DataSet dt = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return dt;
        }
        protected static string GetData_From_Prepay_Checkout_payment_SQL()
        {
            string strSQL = "";
            // For cheque rows, 支付说明 joins each matching prepay_list record's Bank，CheckNo into one
            // string with FOR XML PATH(''). Entries at even row numbers (ordered by invoiceNo) end
            // with the \r\n text and odd ones with '；', so entries come in pairs. HandleType<9
            // leaves out voided rows, and other payment types get an empty string.
            strSQL = " '结帐号'=CheckoutNo, '支付方式'=paymentType,'支付说明'=(select case when l.PaymentType='支票' then (case when row_number() over (order by invoiceNo) %2 =0 then (Bank+'，'+CheckNo + '\\r\\n') else (Bank+'，'+CheckNo + '；') end) else '' end from prepay_List l where l.PaymentType=prepay_checkout_payment.PaymentType and l.hospitalID=prepay_checkout_payment.HospitalID and l.PaymentType='支票' and l.HandleType<9 and l.checkoutNo=prepay_checkout_payment.checkoutNo for xml path('') ), \r\n                         '金额'=Fee, '医院ID'=HospitalID ";

            return strSQL;
        }

        public static DataSet GetData_From_Prepay_CheckOut(ArrayList AL)
        {
            string[] strTable = { " Prepay_Checkout " };
            string[] strInfo = { GetData_From_Prepay_CheckOut_SQL() };
            // Reads saved Prepay_Checkout rows with their stored figures. The conditions in AL
            // choose which checkouts are returned.
            DataSet dt = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return dt;
        }


        protected static string GetData_From_Prepay_CheckOut_SQL()
        {
            string strSQL = "";


            // Most columns are values stored when the checkout was written. Only 押金总支出 and the
            // three name lookups are computed at query time.
            strSQL = " '结帐号'=CheckoutNo,";
            strSQL += " '结帐日期'=CheckoutDate,";
            strSQL += " '发出最小发票号'=InvoiceNoMin, ";
            strSQL += " '发出最大发票号'=InvoiceNoMax, ";
            strSQL += " '发出最早时间'=StartTime,";
            strSQL += " '发出最晚时间'=StopTime,";
            strSQL += " '发出发票张数'=InvoiceNum,";
            strSQL += " '发出总费用'=Cost,";
            strSQL += " '发出未打发票张数'=NoInvoiceNum,";
            strSQL += " '发出未打票费用'=NoInvoiceCost,";
            strSQL += " '作废张数'=BlankOutNum,";
            strSQL += " '回收最小发票号'=RInvoiceNoMin,";
            strSQL += " '回收最大发票号'=RInvoiceNoMax, ";
            strSQL += " '回收最早时间'=RStartTime, ";
            strSQL += " '回收最晚时间'=RStopTime,";
            strSQL += " '回收发票张数'=RInvoiceNum,";

            // Sums Cost live from prepay_list rows of this checkout and hospital that have
            // PrintFlag 2, the flag the detail query labels 打印已回收. The value can change if those
            // rows change after the checkout, and it is 0.00 when there are none.
            strSQL += " '押金总支出'=(select isnull(sum(Cost),0.00) from prepay_List where checkoutNo=Prepay_Checkout.CheckoutNo and PrintFlag=2 and HospitalID=Prepay_Checkout.HospitalID),";
            strSQL += " '回收总费用'=RRefundFee,";


            strSQL += " '回收未打发票张数'=RNoInvoiceNum,";
            strSQL += " '回收未打票费用'=RNoInvoiceCost, ";
            strSQL += " '收款员号'=OperatorNo, ";
            strSQL += " '收款员'=(SELECT top 1 G_B_Worker.Name FROM G_B_Worker WHERE G_B_Worker.WorkerID=Prepay_Checkout.OperatorNo And G_B_Worker.HospitalID=Prepay_Checkout.HospitalID),";

            strSQL += " '记帐日期'=TallyDate, ";
            strSQL += " '记帐会计'=TallyOperator, ";
            // Looks up the accounting clerk's name the same way as the cashier's. It stays NULL
            // until TallyOperator is set.
            strSQL += " '记帐会计姓名'=(SELECT top 1 G_B_Worker.Name FROM G_B_Worker WHERE G_B_Worker.WorkerID=Prepay_Checkout.TallyOperator And G_B_Worker.HospitalID=Prepay_Checkout.HospitalID), ";
            strSQL += " '医院ID'=HospitalID ";



            return strSQL;
        }


        protected static string Delete_CheckOut_Prepay_Checkout(string chkNo, string oPID, string hID)
        {
            string strSQL1 = string.Empty;

            // The master delete is restricted to the operator. The payment delete below matches
            // only checkout number and hospital.
            strSQL1 += " DELETE FROM prepay_CheckOut ";
            strSQL1 = strSQL1 + " WHERE CheckOutNo='" + SqlText(chkNo) + "'";
            strSQL1 = strSQL1 + " AND OperatorNo='" + SqlText(oPID) + "'";
            strSQL1 = strSQL1 + " AND HospitalID='" + SqlText(hID) + "'";
            strSQL1 += ";";

            return strSQL1;
        }

        protected static string Delete_CheckOut_Prepay_checkout_payment(string chkNo, string hID)
        {
            string strSQL1 = string.Empty;

            strSQL1 += " DELETE FROM prepay_Checkout_Payment ";
            strSQL1 = strSQL1 + " WHERE CheckOutNo='" + SqlText(chkNo) + "'";
            strSQL1 = strSQL1 + " AND HospitalID='" + SqlText(hID) + "'";
            strSQL1 += ";";


            return strSQL1;
        }

        protected static string Update_checkout_Prepay_list(string chkNo, string hID, string oPID)
        {
            string strSQL1 = string.Empty;

            // Setting the columns back to NULL makes these rows match the "CheckOutNo='' OR
            // CheckOutNo is Null" test again, so a later checkout can stamp them.
            strSQL1 += " UPDATE prepay_list SET CheckOutNo=null, CheckOutDate=null ";
            strSQL1 = strSQL1 + " WHERE CheckOutNo='" + SqlText(chkNo) + "'";
            strSQL1 = strSQL1 + " AND HospitalID='" + SqlText(hID) + "'";
            strSQL1 = strSQL1 + " AND OperatorNo='" + SqlText(oPID) + "'";
            strSQL1 += ";";

            return strSQL1;
        }


        protected static string Update_checkout_Prepay_Deduction(string chkNo, string hID)
        {

            string strSQL1 = string.Empty;

            // Clears the settlement stamp and operator, then recomputes HandleType from Fee.
            // Fee>=0 gives '1' (交费) and a negative Fee gives '3' (退费), so a deduction with Fee -20
            // goes back to '3'.
            strSQL1 += " UPDATE prepay_deduction SET SettleDate=null, SettleOperNo=null,CheckoutNo=null, ";
            strSQL1 += " handletype=( ";
            strSQL1 += " case when Fee>=0 then '1' else '3' end ) ";
            // Matches on checkout number and hospital only, with no operator filter.
            strSQL1 = strSQL1 + " WHERE CheckOutNo='" + SqlText(chkNo) + "'";
            strSQL1 = strSQL1 + " AND HospitalID='" + SqlText(hID) + "'";
            strSQL1 += ";";

            return strSQL1;
        }

        /// <summary>
        /// 按组合条件查询[预交金日志表],[已结算汇总表]
        /// </summary>
        /// <param name="ArrCondition">组装查询条件</param>
        /// <returns>DataSet</returns>
        public static DataSet GetData_Query_ByPrepay(System.Collections.ArrayList ArrCondition)
        {

            //查询条件
            string strWhereInfo = "";
            // Joins the condition list with " and " in the same way as Get_Payment_Info.
            if (ArrCondition != null)
            {
                foreach (object itemValue in ArrCondition)
                {
                    strWhereInfo = strWhereInfo + Convert.ToString(itemValue) + " and ";
                }

                if (strWhereInfo.Length > 0)
                {
                    strWhereInfo = strWhereInfo.Substring(0, strWhereInfo.Length - 5);
                }
            }
            //目录形成SQL条件和语句(父查询)
            string psql = "( SELECT I.PatientID AS '病人ID',Y.DeptName AS '住院科室','病人姓名'=I.Name," + Get_QueryPrePay_SQLstring() + " WHERE " + strWhereInfo + " GROUP BY I.PatientID,I.Name,Y.DeptName  ) AS tmp";
            // Every name here must be an alias produced inside psql, because the outer select
            // reads them from tmp.
            string ptable = " 病人ID, 病人姓名,住院科室,开始日期,结束日期,交退费费用,已结算费用,作废费用";
            //查询执行
            string[] strTable = { psql };
            string[] strInfo = { ptable };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, false);

            return ds;
        }

        protected static string Get_QueryPrePay_SQLstring()
        {
            string strSql = "";

            // Each prepay_list row is tagged by HandleType: '13' for 1 or 3, '5' for 5 and '9' for
            // 9. The CASE sums then add up Cost per tag. For example, rows with HandleType 1
            // (100), 5 (80) and 9 (20) give 交退费费用 100, 已结算费用 80 and 作废费用 20. The start and end
            // dates come only from '13' rows.
            strSql = @"'开始日期'=MIN(Case status When '13' Then TempTab.HandleDate End),"
                + @" '结束日期'=MAX(Case status When '13' Then TempTab.HandleDate End),"
                + @" '交退费费用'=ISNULL(SUM( Case status When '13' THEN TempTab.Cost End ),0), "
                + @" '已结算费用'=ISNULL(SUM(Case status When '5' THEN TempTab.Cost End ),0),"
                + @" '作废费用'  =ISNULL(SUM( Case status When '9' THEN TempTab.Cost End ),0)"
                + @" FROM "
                + @" ( "
                + @" select '13' as status,* from prepay_list WHERE (HandleType='1' OR HandleType='3') "
                + @" UNION ALL"
                + @" select '5' as status,* from prepay_list WHERE (HandleType='5')"
                + @" UNION ALL "
                + @" select '9' as status,* from prepay_list WHERE (HandleType='9')"
                + @" ) AS TempTab "
                + @" Inner JOIN Pat_master_Info  AS I "
                + @" ON  TempTab.PatientID=I.PatientID AND  TempTab.HospitalID=I.HospitalID "
                + @" Left JOIN Pat_In_Hospital  AS X "
                + @" ON  I.PatientID=X.PatientID  AND I.HospitalID=X.HospitalID "
                + @" Left JOIN G_B_Dept  AS Y "
                + @" ON  X.Dept=Y.DeptID  AND X.HospitalID=Y.HospitalID ";

            return strSql;
        }


        /// <summary>
        /// 按组合条件查询[预交金日志表],[已结算汇总表]
        /// </summary>
        /// <param name="ArrCondition">组装查询条件</param>
        /// <returns>DataSet</returns>
        public static DataSet GetData_Query_ByPrepay_Time59(System.Collections.ArrayList ArrCondition)
        {

            //查询条件
            string strWhereInfo = "";
            if (ArrCondition != null)
            {
                foreach (object itemValue in ArrCondition)
                {
                    strWhereInfo = strWhereInfo + Convert.ToString(itemValue) + " and ";
                }

                if (strWhereInfo.Length > 0)
                {
                    strWhereInfo = strWhereInfo.Substring(0, strWhereInfo.Length - 5);
                }
            }
            //目录形成SQL条件和语句(父查询)
            string psql = "( SELECT I.PatientID AS '病人ID','病人姓名'=I.Name,Y.DeptName AS '住院科室'," + Get_QueryPrePay_SQLstring_Time59() + " WHERE " + strWhereInfo + " GROUP BY I.PatientID,I.Name,Y.DeptName ) AS tmp";
            string ptable = " 病人ID, 病人姓名,住院科室,开始日期,结束日期,交退费费用,已结算费用,作废费用";
            //查询执行
            string[] strTable = { psql };
            string[] strInfo = { ptable };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, false);

            return ds;
        }


        protected static string Get_QueryPrePay_SQLstring_Time59()
        {
            string strSql = "";

            // Rows with HandleType 5 or 9 appear twice, once as '5' or '9' and once as '59'. The
            // sums only look at '13', '5' and '9', so nothing is counted twice. The '59' copies
            // feed only the SettleDate minimum and maximum.
            strSql = @"'开始日期'=MIN(Case status When '59' Then TempTab.SettleDate End),"
                + @" '结束日期'=MAX(Case status When '59' Then TempTab.SettleDate End),"
                + @" '交退费费用'=ISNULL(SUM( Case status When '13' THEN TempTab.Cost End ),0), "
                + @" '已结算费用'=ISNULL(SUM(Case status When '5' THEN TempTab.Cost End ),0),"
                + @" '作废费用'=ISNULL(SUM( Case status When '9' THEN TempTab.Cost End ),0)"
                + @" FROM "
                + @" ( "
                + @" select '13' as status,* from prepay_list WHERE (HandleType='1' OR HandleType='3') "
                + @" UNION ALL"
                + @" select '5' as status,* from prepay_list WHERE (HandleType='5')"
                + @" UNION ALL "
                + @" select '9' as status,* from prepay_list WHERE (HandleType='9')"
                + @" UNION ALL "
                + @" select '59' as status,* from prepay_list WHERE (HandleType='5' OR HandleType='9')"
                + @" ) AS TempTab "
                + @" Inner JOIN Pat_master_Info  AS I "
                + @" ON  TempTab.PatientID=I.PatientID AND  TempTab.HospitalID=I.HospitalID "
                + @" Left JOIN Pat_In_Hospital  AS X "
                + @" ON  I.PatientID=X.PatientID  AND I.HospitalID=X.HospitalID "
                + @" Left JOIN G_B_Dept  AS Y "
                + @" ON  X.Dept=Y.DeptID  AND X.HospitalID=Y.HospitalID ";

            return strSql;
        }


        /// <summary>
        /// 按组合条件查询[预交金扣费日志表],[已结算汇总表]
        /// </summary>
        /// <param name="ArrCondition">组装查询条件</param>
        /// <returns>DataSet</returns>
        public static DataSet GetData_Query_ByNoCheckOut(System.Collections.ArrayList ArrCondition)
        {

            //查询条件
            string strWhereInfo = "";
            if (ArrCondition != null)
            {
                foreach (object itemValue in ArrCondition)
                {
                    strWhereInfo = strWhereInfo + Convert.ToString(itemValue) + " and ";
                }

                if (strWhereInfo.Length > 0)
                {
                    strWhereInfo = strWhereInfo.Substring(0, strWhereInfo.Length - 5);
                }
            }

            //目录形成SQL条件和语句(父查询)
            string psql = "( select I.PatientID AS '病人ID','病人姓名'=I.Name,'住院科室'=Y.DeptName, " + Get_QueryDeduction_SQL() + " WHERE " + strWhereInfo + " GROUP BY I.PatientID,I.Name,Y.DeptName,GBK.Name  ) AS tmp";
            string ptable = " 病人ID, 病人姓名,住院科室,开始日期,结束日期,费用,应付费用,预交金余额,扣款员";
            //查询执行
            string[] strTable = { psql };
            string[] strInfo = { ptable };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, false);

            return ds;
        }


        protected static string Get_QueryDeduction_SQL()
        {

            string strSql = "";
            // L is a single row per patient and hospital holding the total Cost of HandleType 1
            // and 3 records. It repeats on every joined deduction row, so MAX(L.Cost) gives that
            // one total back. For example, with L.Cost 500 and three deductions, the result is
            // 500, not 1500.
            strSql = @"'开始日期'=MIN(D.DeductionDate),"
                       + @" '结束日期'=MAX(D.DeductionDate),"
                       + @" '费用'=ISNULL(SUM(D.Cost),0), "
                       + @" '应付费用'=ISNULL(SUM(D.Fee),0),"
                       + @" '预交金余额'=ISNULL(MAX(L.Cost),0),"
                       + @" GBK.Name AS '扣款员' "
                       + @" FROM "
                       + @" prepay_deduction AS D INNER JOIN Pat_master_info AS I "
                       + @" ON D.PatientID=I.PatientID AND D.HospitalID=I.HospitalID "
                       + @" inner join (select PatientID,HospitalID,'Cost'=SUM(case when HandleType='1' OR HandleType='3' then Cost else 0 end) from prepay_list GROUP BY PatientID,HospitalID) AS L "
                       + @" ON D.PatientID=L.PatientID AND D.HospitalID=L.HospitalID "
                       + @" Left JOIN Pat_In_Hospital  AS X "
                       + @" ON  I.PatientID=X.PatientID  AND I.HospitalID=X.HospitalID "
                       + @" Left JOIN G_B_Dept  AS Y "
                       + @" ON  X.Dept=Y.DeptID  AND X.HospitalID=Y.HospitalID "
                       + @" Left Join G_B_Worker AS GBK  "
                       + @" ON  D.OperatorNo=GBK.WorkerID  AND D.HospitalID=GBK.HospitalID ";
            return strSql;
        }

        /// <summary>
        /// 按组合条件查询[预交金日志表],[已结算汇总表]
        /// </summary>
        /// <param name="ArrCondition">组装查询条件</param>
        /// <returns>DataSet</returns>
        public static DataSet GetData_QuerySub_ByPrepay(System.Collections.ArrayList ArrCondition)
        {
            //查询条件
            string strWhereInfo = "";
            if (ArrCondition != null)
            {
                foreach (object itemValue in ArrCondition)
                {
                    strWhereInfo = strWhereInfo + Convert.ToString(itemValue) + " and ";
                }

                if (strWhereInfo.Length > 0)
                {
                    strWhereInfo = strWhereInfo.Substring(0, strWhereInfo.Length - 5);
                }
            }

            //目录形成SQL条件和语句(父查询)
            string psql = "( " + Get_QuerySubPrepay_SQL() + " WHERE " + strWhereInfo + "  ) AS tmp";
            // SettleDate and HandleType appear under their own column names because the inner
            // select leaves them without an alias.
            string ptable = " 病人ID, 姓名,住院科室,性别,年龄,费别,预交金收据号,操作类型,交退费日期,金额,收据打印标志,支付方式,开户银行,支票号,收款员,说明,SettleDate,HandleType";
            //查询执行
            string[] strTable = { psql };
            string[] strInfo = { ptable };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, false);

            return ds;
        }
        protected static string Get_QuerySubPrepay_SQL()
        {
            string strSql = "";

            strSql = " Select '病人ID'=I.PatientID,'姓名'=I.Name,'住院科室'=Y.DeptName,'性别'=I.Sex,";
            // Age is counted from calendar years only, plus one. A birth year 30 years before the
            // current year gives 31, whatever the birthday.
            strSql += "'年龄'=(YEAR(getdate())-YEAR(I.Birthday)+1),";
            strSql += " '费别'=I.FeeType, ";
            strSql += "  '预交金收据号'=L.InvoiceNo,";
            strSql += " '操作类型'=( Case L.HandleType";
            strSql += " when '1' then '交费' ";
            strSql += " when '3' then '退费' ";
            strSql += " when '5'  then '结算' ";
            strSql += " when '9' then '作废'";
            strSql += "end ";
            strSql += " ), ";
            strSql += " '交退费日期'=L.HandleDate,";
            strSql += " '金额'=L.Cost, ";
            // PrintFlag values 1, 2 and 0 become labels, and any other value gives NULL.
            strSql += " '收据打印标志'=(Case L.PrintFlag";
            strSql += " when '1' then '打印' ";
            strSql += " when '2' then '打印已回收'";
            strSql += " when '0'  then '没打印' ";
            strSql += " end ";
            strSql += " ), ";
            strSql += " '支付方式'=L.PaymentType,";
            strSql += " '开户银行'=L.Bank, ";
            strSql += " '支票号'=L.CheckNo, ";
            strSql += " '收款员'=(SELECT top 1 G_B_Worker.Name FROM G_B_Worker WHERE G_B_Worker.WorkerID=L.OperatorNo And G_B_Worker.HospitalID=L.HospitalID), ";
            strSql += " '说明'=L.Memo,L.SettleDate,HandleType ";
            strSql += " From prepay_list AS L Inner Join Pat_master_info AS I ";
            strSql += " On L.patientID=I.patientID AND L.HospitalID=I.HospitalID ";
            strSql += " Left JOIN Pat_In_Hospital  AS X ";
            strSql += " ON  I.PatientID=X.PatientID  AND I.HospitalID=X.HospitalID ";
            strSql += " Left JOIN G_B_Dept  AS Y ";
            strSql += " ON  X.Dept=Y.DeptID  AND X.HospitalID=Y.HospitalID ";

            return strSql;
        }


        /// <summary>
        /// 按组合条件查询[预交金日志表],[已结算汇总表]
        /// </summary>
        /// <param name="ArrCondition">组装查询条件</param>
        /// <returns>DataSet</returns>
        public static DataSet GetData_QuerySub_ByNoCheckOut(System.Collections.ArrayList ArrCondition)
        {
            //查询条件
            string strWhereInfo = "";
            if (ArrCondition != null)
            {
                foreach (object itemValue in ArrCondition)
                {
                    strWhereInfo = strWhereInfo + Convert.ToString(itemValue) + " and ";
                }

                if (strWhereInfo.Length > 0)
                {
                    strWhereInfo = strWhereInfo.Substring(0, strWhereInfo.Length - 5);
                }
            }

            //目录形成SQL条件和语句(父查询)
            string psql = "( " + Get_QuerySubNocheckOut_SQL() + " WHERE " + strWhereInfo + "  ) AS tmp";
            string ptable = " 病人ID, 姓名,住院科室,性别,年龄,费别,就诊号,操作类型,扣款日期,费用,应付费用,扣款员,处方序号";
            //查询执行
            string[] strTable = { psql };
            string[] strInfo = { ptable };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, false);

            return ds;
        }
        protected static string Get_QuerySubNocheckOut_SQL()
        {
            string strSql = "";

            strSql = " Select '病人ID'=I.PatientID,'姓名'=I.Name,'住院科室'=Y.DeptName,'性别'=I.Sex,";
            strSql += "'年龄'=(YEAR(getdate())-YEAR(I.Birthday)+1),";
            strSql += " '费别'=I.FeeType, ";
            strSql += "  '就诊号'=D.VisitNo,";
            // Uses the same HandleType labels as the prepay_list queries, here applied to the
            // deduction's own HandleType.
            strSql += " '操作类型'=( Case D.HandleType";
            strSql += " when '1' then '交费' ";
            strSql += " when '3' then '退费' ";
            strSql += " when '5'  then '结算' ";
            strSql += " when '9' then '作废'";
            strSql += "end ";
            strSql += " ), ";
            strSql += " '扣款日期'=D.DeductionDate,";
            strSql += " '费用'=D.Cost, ";
            strSql += " '应付费用'=D.Fee,";
            strSql += " '扣款员'=(SELECT top 1 G_B_Worker.Name FROM G_B_Worker WHERE G_B_Worker.WorkerID=D.OperatorNo And G_B_Worker.HospitalID=D.HospitalID), ";
            strSql += " '处方序号'=D.RecipeNo ";
            strSql += " From prepay_Deduction AS D Inner Join Pat_master_info AS I ";
            strSql += " On D.patientID=I.patientID AND D.HospitalID=I.HospitalID";
            strSql += " Left JOIN Pat_In_Hospital  AS X ";
            strSql += " ON  I.PatientID=X.PatientID  AND I.HospitalID=X.HospitalID ";
            strSql += " Left JOIN G_B_Dept  AS Y ";
            strSql += " ON  X.Dept=Y.DeptID  AND X.HospitalID=Y.HospitalID ";

            return strSql;
        }
        /// <summary>
        /// 获取“本日结账单”信息（最大、最小、总发票张数和总费用）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet GetData_Prepay_List_MinMaxCountSum_New(ArrayList AL)
        {

            // Reads Prepay_list aggregates in one call, using the conditions in AL.
            string[] strTable = { " Prepay_list " };
            string[] strInfo = { GetData_Prepay_List_MinMaxCountSum_New_SQL() };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;

        }

        //获取“本日结账单”信息（最大、最小、总发票张数和总费用） 的SQL语句
        private static string GetData_Prepay_List_MinMaxCountSum_New_SQL()
        {
            string strSQL = "";
            // Within one call, 发票张数, 作废张数 and 未打发票张数 are the same Count, and 总费用 and 未打票金额 are the
            // same Sum. Which rows they describe depends only on AL.
            strSQL = " '最小发票号'=Min(InvoiceNo),";
            strSQL += " '最大发票号'=Max(InvoiceNo),";
            strSQL += " '最早时间'=Min(HandleDate), ";
            strSQL += " '最晚时间'=Max(HandleDate),";
            strSQL += " '发票张数'=Isnull(Count(InvoiceNo),0),";
            strSQL += " '总费用'=Isnull(Sum(Cost),0),";
            strSQL += " '作废张数'=Isnull(Count(InvoiceNo),0), ";
            strSQL += " '未打发票张数'=Isnull(Count(InvoiceNo),0),";
            strSQL += " '未打票金额'=ISnull(Sum(Cost),0)";
            return strSQL;
        }

        /// <summary>
        /// 获取“本日结账单”信息（支付方式与金额）
        /// </summary>
        /// <param name="ArrCondition">查询条件数组</param>
        /// <returns></returns>
        public static DataSet GetData_Prepay_List_Payment_New(ArrayList ArrCondition)
        {
            // string.Join gives the same " and " joining as the loops in the other methods. A null
            // list gives an empty string.
            string strWhereInfo = ArrCondition == null ? "" : string.Join(" and ", ArrCondition.ToArray());
            // Has the same derived-table shape as Get_Payment_Info, built from the identical inner
            // SQL in GetData_Prepay_List_Payment_New_SQL.
            string[] strTable = { "( " + GetData_Prepay_List_Payment_New_SQL() + " WHERE " + strWhereInfo + " GROUP BY PaymentType  ) AS tmp" };
            string[] strInfo = { " PaymentType, 支付方式,金额 " };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, false);
            return ds;
        }

        //获取“本日结账单”信息（支付方式与金额） 的SQL语句
        private static string GetData_Prepay_List_Payment_New_SQL()
        {

            string strSQL = "";

            strSQL = " Select PaymentType,";
            strSQL += " '支付方式'=PaymentType,";
            strSQL += " '金额'=IsNull(Sum(Cost),0) ";
            strSQL += " From prepay_list ";

            return strSQL;
        }
        /// <summary>
        /// 调用AdminBLL 方法
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet GetData_Prepay_List_InvoiceInfoOrDeductionInfo_New(ArrayList AL)
        {
            // Forwards directly to AdminBLL.
            DataSet ds = AdminBLL.PrePay.PrePay_CheckOut_Query.GetData_Prepay_List_InvoiceInfoOrDeductionInfo_New(AL);
            return ds;
        }
        /// <summary>
        /// 调用AdminBLL 方法
        /// </summary>
        /// <returns></returns>
        public static string GetData_Prepay_List_InvoiceInfoOrDeductionInfo_New_SQL()
        {
            // Returns the SQL text that AdminBLL builds, without running it.
            string strSql = AdminBLL.PrePay.PrePay_CheckOut_Query.GetData_Prepay_List_InvoiceInfoOrDeductionInfo_New_SQL();
            return strSql;
        }


        /// <summary>
        /// 预交金结账-计入“其他收费方式”情况
        /// </summary>
        /// <param name="hID"></param>
        /// <param name="OperatorID"></param>
        /// <param name="chkNo"></param>
        /// <param name="MainTableName"></param>
        /// <param name="MainHTB"></param>
        /// <param name="PaymentDetail"></param>
        /// <param name="InvoiceNO"></param>
        /// <param name="checkoutTime"></param>
        /// <returns></returns>
        public static bool InsertCheckOut_New(string hID, string OperatorID, string chkNo, string MainTableName, Hashtable MainHTB, string PaymentDetail, string[] InvoiceNO, DateTime checkoutTime)
        {
            // Runs the same batch as InsertCheckOut_AMD_PrePay: main row, payment split and
            // invoice stamps, with deductions left unchanged.
            string strSQL = string.Empty;
            CBase tran = new CBase();
            try
            {
                tran.BeginTransaction();
                strSQL += Insert_Prepay_CheckOut_SQL(MainTableName, MainHTB);

                strSQL += Insert_Prepay_CheckOut_Payment(hID, chkNo, PaymentDetail);

                strSQL += Update_CheckOut_Prepay_List(InvoiceNO, chkNo, checkoutTime, hID, OperatorID);

                // All statements run in one Execute call inside the transaction opened above.
                tran.Execute(strSQL);

                tran.Commit();
                return true;
            }
            catch (Exception err)
            {
                tran.RollBack();
                throw (new ApplicationException("中科友情提示：" + err.Message + "$\n" + err.InnerException, err));
            }
            finally
            {
                tran.Dispose();
            }

        }
        #endregion 预交金结账

        #region 预交金扣费结账
        /// <summary>
        /// 获取“预交金扣费结账”信息（最大、最小发票号、最早、最晚时间）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet GetData_PrePay_Deduction_MinMax(ArrayList AL)
        {
            // The deduction-settlement figures come from PrePay_Deduction_Settle_Master, which has
            // its own InvoiceNo, SettleDate, Cost and Fee. They do not come from Prepay_list.
            string[] strTable = { " PrePay_Deduction_Settle_Master  " };
            string[] strInfo = { GetData_PrePay_Deduction_MinMax_SQL() };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;
        }

        private static string GetData_PrePay_Deduction_MinMax_SQL()
        {
            string strSQL = "";

            // The time range here uses SettleDate, while the prepay_list version uses HandleDate.
            strSQL = " '最小发票号'=Min(InvoiceNo),";
            strSQL += " '最大发票号'=Max(InvoiceNo),";
            strSQL += " '最早时间'=Min(SettleDate), ";
            strSQL += " '最晚时间'=Max(SettleDate), ";
            strSQL += " '发票张数'=Isnull(Count(InvoiceNo),0) ";

            return strSQL;

        }

        /// <summary>
        /// 获取“预交金扣费结账”信息（作废发票张数）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet GetData_PrePay_Deduction_ZFInvoinceCounts(ArrayList AL)
        {
            string[] strTable = { " PrePay_Deduction_Settle_Master  " };
            // Returns just a count. The caller's conditions in AL decide which invoices count as
            // voided.
            string[] strInfo = { " '作废发票张数'=Isnull(Count(InvoiceNo),0) " };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;
        }

        /// <summary>
        /// 获取“预交金扣费结账”信息（退费发票张数、退费金额）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet GetData_PrePay_Deduction_ReInvoiceCountAndCost(ArrayList AL)
        {
            string[] strTable = { " PrePay_Deduction_Settle_Master  " };
            string[] strInfo = { " '退费发票张数'=Isnull(Count(InvoiceNo),0),'退费金额'=Isnull(Sum(Cost),0) " };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;
        }


        /// <summary>
        /// 获取“预交金扣费结账”信息（未打发票张数、费用）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet GetData_PrePay_Deduction_NoPrintInvoiceCountAndCost(ArrayList AL)
        {
            string[] strTable = { " PrePay_Deduction_Settle_Master  " };
            // Besides the count and Cost, returns 未打票收入 as the sum of Fee. Both sums give 0 when
            // no row matches.
            string[] strInfo = { " '未打发票张数'=Isnull(Count(InvoiceNo),0),'未打票费用'=Isnull(Sum(Cost),0), '未打票收入'=Isnull(Sum(Fee),0)" };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;
        }


        /// <summary>
        /// 获取“预交金扣费结账”信息（总费用及总收入）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet GetData_PrePay_Deduction_AllCostAndFee(ArrayList AL)
        {
            string[] strTable = { " PrePay_Deduction_Settle_Master  " };
            // Returns one aggregate row of total Cost and total Fee, each 0 when no row matches.
            string[] strInfo = { " '总费用'=Isnull(Sum(Cost),0),'总收入'=Isnull(Sum(Fee),0) " };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;
        }

        /// <summary>
        /// 获取“预交金扣费结账”信息（打印结账单时处方明细各项）
        /// </summary>
        /// <param name="ArrCondition"></param>
        /// <param name="HID">医院ID</param>
        /// <returns></returns>
        public static DataSet GetData_PrePay_Deduction_DetailInfo(System.Collections.ArrayList ArrCondition, string HID)
        {


            string strWhereInfo = "";
            if (ArrCondition != null)
            {
                foreach (object itemValue in ArrCondition)
                {
                    strWhereInfo = strWhereInfo + Convert.ToString(itemValue) + " and ";
                }

                if (strWhereInfo.Length > 0)
                {
                    strWhereInfo = strWhereInfo.Substring(0, strWhereInfo.Length - 5);
                }
            }
            // The SQL from GetData_PrePay_Deduction_DetailInfo_SQL stops inside an open "IN (
            // Select InvoiceNo From PrePay_Deduction_Settle_master". Here the WHERE is added to
            // that subquery, ")" closes the IN, and the GROUP BY and ") AS tmp" close the derived
            // table. The caller's conditions therefore pick settle-master invoices, not deduction
            // rows.
            string[] strTable = { "( " + GetData_PrePay_Deduction_DetailInfo_SQL(HID) + " WHERE " + strWhereInfo + " ) Group BY PL.AccountantClass ) AS tmp" };

            // The columns are passed as four separate entries rather than one string. Each must
            // match an alias in the inner select.
            string[] strInfo = { "费用", "应收费用", " 会计科目代码", " 会计科目 " };

            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, true);

            return ds;
        }

        /// <summary>
        /// 获取“预交金扣费结账”信息（打印结账单时处方明细各项）
        /// </summary>
        /// <param name="HID">医院ID</param>
        /// <returns></returns>
        private static string GetData_PrePay_Deduction_DetailInfo_SQL(string HID)
        {
            string strSQL = "";

            // Deductions are linked to recipe lines and then to the price entry valid on the
            // deduction date, to find their accounting class. A NULL StopDate is replaced by a
            // fixed far-future date, so an open-ended price still matches. The left joins keep
            // deductions that match no price entry, and they are grouped under a NULL class.
            strSQL = " select "
                + " '会计科目'=(SELECT top 1 G_B_Accountant_Class.ClassName from G_B_Accountant_Class WHERE G_B_Accountant_Class.ClassCode=PL.AccountantClass And G_B_Accountant_Class.HospitalID='" + SqlText(HID) + "'),"
                + " '会计科目代码'=PL.AccountantClass,"
                + " '费用'=Isnull(sum(PD.Cost),0), "
                + "  '应收费用'=Isnull(Sum(PD.Fee),0) "
                + "  FROM "
                + "  PrePay_Deduction AS PD Left Join obill_Recipe_Detail AS ORD "
                + "  On "
                + "  PD.HospitalID=ORD.HospitalID "
                + "  And PD.VisitNo=ORD.VisitNo And PD.RecipeNo=ORD.RecipeNo And PD.RecipeSubNo=ORD.No "
                + "  left Join Price_List AS PL   "
                + " ON "
                + " ORD.HospitalID=PL.HospitalID And ORD.PriceClass=PL.Class  "
                + " And ORD.PriceCode=PL.Code And ORD.PriceSpec=PL.Specification And ORD.Unit=PL.Unit "
                + " AND (PL.StartDate <=PD.DeductionDate And isnull(PL.StopDate,'2099-9-9')>PD.DeductionDate )  "
                + "  Where PD.HospitalID='" + SqlText(HID) + "'"
                + " And PD.InvoiceNo IN ("
                + "  Select InvoiceNo From PrePay_Deduction_Settle_master "
                ;
            return strSQL;
        }

        /// <summary>
        /// 获取“预交金扣费结账”信息（打印结账单时处方明细支付方式各项）
        /// </summary>
        /// <param name="ArrCondition"></param>
        /// <param name="HID">医院ID</param>
        /// <param name="PayMentType">支付方式</param>
        /// <returns></returns>
        public static DataSet GetData_Prepay_Deduction_PayMentInfo(System.Collections.ArrayList ArrCondition, string HID, string PayMentType)
        {
            string strWhereInfo = "";
            if (ArrCondition != null)
            {
                foreach (object itemValue in ArrCondition)
                {
                    strWhereInfo = strWhereInfo + Convert.ToString(itemValue) + " and ";
                }

                if (strWhereInfo.Length > 0)
                {
                    strWhereInfo = strWhereInfo.Substring(0, strWhereInfo.Length - 5);
                }
            }
            // Closes the open IN subquery and the derived table in the same way as
            // GetData_PrePay_Deduction_DetailInfo, giving one row per payment type.
            string[] strTable = { "(" + GetData_Prepay_Deduction_PayMentInfo_SQL(HID, PayMentType) + " WHERE " + strWhereInfo + " ) Group BY PDSP.PaymentType ) AS tmp " };
            string[] strInfo = { "支付方式", "数额", "数据张数" };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, true);
            return ds;
        }

        /// <summary>
        /// 获取“预交金扣费结账”信息（打印结账单时处方明细支付方式各项）
        /// </summary>
        /// <param name="HID">医院ID</param>
        /// <returns></returns>
        private static string GetData_Prepay_Deduction_PayMentInfo_SQL(string HID, string PaymentType)
        {
            string strSQL = "";
            strSQL = " select "
            + " '支付方式'=PDSP.PaymentType,"
            + " '数额'=Isnull(Sum(Fee),0),"
            + " '数据张数'=Isnull(Count(Fee),0) "
            + "  FROM "
            + "  Prepay_Deduction_Settle_Payment As PDSP  "
            + "  Where PDSP.HospitalID='" + SqlText(HID) + "'";
            // The payment-type filter is added only when a non-empty value is given. Otherwise
            // every payment type for the hospital is summed.
            if (PaymentType != "" && PaymentType != null)
            {
                strSQL = strSQL + "  And  PDSP.PaymentType='" + SqlText(PaymentType) + "'";
            }
            strSQL += " And PDSP.InvoiceNo IN ( ";
            // Left open on purpose: the caller's WHERE and the closing brackets finish this
            // subquery.
            strSQL += "  Select InvoiceNo From PrePay_Deduction_Settle_master "
            ;
            return strSQL;
        }

        /// <summary>
        /// 获取“预交金扣费结账”信息（打印结账单时处方明细加载详情与扣费对比）
        /// </summary>
        /// <param name="ArrCondition"></param>
        /// <param name="HID">医院ID</param>
        /// <returns></returns>
        public static DataSet GetData_PrePay_Deduction_Detail_Disp(System.Collections.ArrayList ArrCondition, string HID)
        {
            string strWhereInfo = "";
            if (ArrCondition != null)
            {
                foreach (object itemValue in ArrCondition)
                {
                    strWhereInfo = strWhereInfo + Convert.ToString(itemValue) + " and ";
                }

                if (strWhereInfo.Length > 0)
                {
                    strWhereInfo = strWhereInfo.Substring(0, strWhereInfo.Length - 5);
                }
            }
            // Here the suffix is ") ) AS tmp", which closes the IN and the derived table. This
            // query has no GROUP BY, so each deduction line gives one row.
            string[] strTable = { "(" + GetData_PrePay_Deduction_Detail_Disp_SQL(HID) + " WHERE " + strWhereInfo + " ) ) AS tmp " };
            string[] strInfo = { "项目序号", "项目类别", "项目名称", "费用", "开单科室", "执行科室", "计费日期" };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, null, null, true);
            return ds;
        }

        /// <summary>
        /// 获取“预交金扣费结账”信息（打印结账单时处方明细加载详情与扣费对比）
        /// </summary>
        /// <param name="HID">医院ID</param>
        /// <returns></returns>
        private static string GetData_PrePay_Deduction_Detail_Disp_SQL(string HID)
        {
            string strSQL = "";

            // The inner joins keep only deductions that have both a recipe detail line and a
            // recipe master. 规格, 单价, 数量 and 应付费用 are computed but are not among the columns the
            // caller reads from tmp.
            strSQL = " select "
            + " '项目序号'=PD.RecipeSubNo,"
            + " '项目类别'=(Select top 1 ClassName from G_B_Price_Class Where G_B_Price_Class.ClassCode=ORD.PriceClass),"
            + " '项目名称'=ORD.PriceName,'规格'=ORD.PriceSpec,'单价'=ORD.Price,'数量'=ORD.Amount, "
            + "  '费用'=ORD.Cost,'应付费用'=ORD.Fee, "
            + " '开单科室'=(Select top 1 G_B_Dept.DeptName From G_B_Dept Where G_B_Dept.DeptID=ORM.OrderDept And G_B_Dept.HospitalID=ORM.HospitalID),"
            + " '执行科室'=(Select top 1 G_B_Dept.DeptName From G_B_Dept Where G_B_Dept.DeptID=ORD.PerformDept And G_B_Dept.HospitalID=ORD.HospitalID),"
            + " '计费日期'=Convert(varchar(10),PD.DeductionDate,120) "
            + "  FROM "
            + "  PrePay_Deduction AS PD Inner Join obill_Recipe_Detail AS ORD  "
            + "  On PD.HospitalID=ORD.HospitalID And PD.VisitNo=ORD.VisitNo And PD.RecipeNo=ORD.RecipeNo And PD.RecipeSubNo=ORD.No  "
            + "  Inner Join obill_Recipe_Master AS ORM  "
            + "  On PD.HospitalID=ORM.HospitalID And PD.VisitNo=ORM.VisitNo  And PD.RecipeNo=ORM.RecipeNo  "
            + "  Where PD.HospitalID='" + SqlText(HID) + "'"
            + " And PD.InvoiceNo In ("
            + "  Select InvoiceNo From PrePay_Deduction_Settle_master "
            ;
            return strSQL;
        }

        /// <summary>
        /// 【扣费】结账
        /// </summary>
        /// <param name="hID"></param>
        /// <param name="OperatorID"></param>
        /// <param name="chkNo"></param>
        /// <param name="MainTableName"></param>
        /// <param name="MainHTB"></param>
        /// <param name="DetailInfo"></param>
        /// <param name="PaymentDetail"></param>
        /// <param name="InvoiceNO"></param>
        /// <param name="checkoutTime"></param>
        /// <returns></returns>
        public static bool InsertCheckOut_Deduction_New(string hID, string OperatorID, string chkNo, string MainTableName, Hashtable MainHTB, string DetailInfo, string PaymentDetail, string[] InvoiceNO, DateTime checkoutTime)
        {
            // Works like InsertCheckOut but for deduction settlements. The batch inserts the main
            // row, the accounting-class detail rows and the payment rows, then stamps the
            // settle-master invoices, all in one transaction.
            string strSQL = "";
            CBase tran = new CBase();
            try
            {
                tran.BeginTransaction();
                strSQL += Insert_Prepay_CheckOut_SQL(MainTableName, MainHTB);

                strSQL += Insert_Prepay_DeductionCheckOut_DetailInfo(hID, chkNo, DetailInfo);

                strSQL += Insert_Prepay_DeductionCheckOut_Payment(hID, chkNo, PaymentDetail);

                // Stamps PrePay_Deduction_Settle_Master rows, not prepay_list.
                // Detele_Deduction_CheckOut clears these stamps again.
                strSQL += Update_DeductionCheckOut_Prepay_Master(InvoiceNO, chkNo, checkoutTime, hID, OperatorID);

                tran.Execute(strSQL);

                tran.Commit();
                return true;
            }
            catch (Exception err)
            {
                tran.RollBack();
                throw (new ApplicationException("中科友情提示：" + err.Message + "$\n" + err.InnerException, err));
            }
            finally
            {
                tran.Dispose();
            }

        }

        /// <summary>
        /// 向[预交金扣费结帐表 - Prepay_Deduction_Checkout_Payment]附表中，插入数据 sql
        /// </summary>
        /// <param name="hID"></param>
        /// <param name="chkNo"></param>
        /// <param name="DetailInfo"></param>
        /// <returns></returns>
        protected static string Insert_Prepay_DeductionCheckOut_Payment(string hID, string chkNo, string DetailInfo)
        {
            string strSQL0 = String.Empty;
            // Uses the same '|'-ended row format as Insert_Prepay_CheckOut_Payment. Each row is
            // raw SQL text for PaymentType and Fee, and the last, empty piece is skipped.
            string[] rows = DetailInfo.Split('|');
            if (rows[0] != null || rows[0] != "")
            {
                for (int j = 0; j < rows.Length - 1; j++)
                {
                    strSQL0 += " INSERT INTO Prepay_Deduction_Checkout_Payment( CheckoutNo,PaymentType,Fee,HospitalID) VALUES( ";
                    strSQL0 += "'" + SqlText(chkNo) + "'," + rows[j] + ",'" + SqlText(hID) + "' )";
                    strSQL0 += "; ";
                }
            }
            return strSQL0;
        }


        /// <summary>
        /// 向[预交金扣费结帐表 - Prepay_Deduction_Checkout_Detail]明细表中，插入数据 sql
        /// </summary>
        /// <param name="hID"></param>
        /// <param name="chkNo"></param>
        /// <param name="DetailInfo"></param>
        /// <returns></returns>
        public static string Insert_Prepay_DeductionCheckOut_DetailInfo(string hID, string chkNo, string DetailInfo)
        {
            string strSQL0 = String.Empty;
            // Each '|'-ended row must be raw SQL text for three values: AccountantClass, Cost and
            // Fee. For example, "'X',10,8|" gives VALUES('chkNo','X',10,8,'hID').
            string[] rows = DetailInfo.Split('|');
            if (rows[0] != null || rows[0] != "")
            {
                for (int j = 0; j < rows.Length - 1; j++)
                {
                    strSQL0 += "INSERT INTO Prepay_Deduction_Checkout_Detail(CheckoutNo,AccountantClass,Cost,Fee,HospitalID) VALUES( ";
                    strSQL0 += "'" + SqlText(chkNo) + "'," + rows[j] + ",'" + SqlText(hID) + "' )";
                    strSQL0 += "; ";
                }
            }

            return strSQL0;
        }


        protected static string Update_DeductionCheckOut_Prepay_Master(string[] InvoiceNo, string chkNo, DateTime chkDatetime, string HId, string OperatorNo)
        {
            string strSQL1 = string.Empty;

            // Builds one UPDATE per invoice, stamping only settle-master rows with no checkout yet
            // for this hospital and operator.
            if (InvoiceNo[0] != "" || InvoiceNo[0] != null)
            {
                for (int i = 0; i < InvoiceNo.Length; i++)
                {
                    // The checkout time goes in as DateTime's default ToString text, in the same
                    // way as the prepay_list stamping.
                    strSQL1 += " UPDATE Prepay_Deduction_Settle_Master SET CheckOutNo='" + SqlText(chkNo) + "', CheckOutDate='" + chkDatetime + "'";
                    strSQL1 = strSQL1 + "  WHERE ( CheckOutNo=''OR CheckOutNo is Null) ";
                    strSQL1 = strSQL1 + " AND InvoiceNo ='" + SqlText(InvoiceNo[i].ToString()) + "'";
                    strSQL1 = strSQL1 + " AND HospitalID ='" + SqlText(HId) + "'";
                    strSQL1 = strSQL1 + " AND OperatorNo ='" + SqlText(OperatorNo) + "'";
                    strSQL1 += "; ";

                }
            }
            return strSQL1;
        }


        /// <summary>
        /// 获取 "预交金扣费" 发票号
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static System.Data.DataTable GetData_Master_InvoiceNo(ArrayList AL)
        {
            string[] strTable = { " Prepay_Deduction_Settle_Master " };
            // Aliases InvoiceNo as UpobillID. Only the first table of the result is returned.
            string[] strInfo = { " InvoiceNo AS UpobillID " };

            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds.Tables[0];

        }

        /// <summary>
        /// 【预交金扣费结账】:获取结账单号
        /// </summary>
        /// <param name="oPID">操作员</param>
        /// <param name="hID">医院编号</param>
        public static string Get_Deduction_CheckOutNo(string oPID, string hID)
        {
            string strchkNo = "";
            string strSQL = "";
            // Picks the operator's most recent deduction checkout that has not been tallied yet,
            // meaning both TallyDate and TallyOperator are empty or NULL. The result is "" when
            // none exists.
            strSQL = " SELECT  TOP 1 CheckOutNo FROM Prepay_Deduction_Checkout_Master  ";
            strSQL = strSQL + " WHERE operatorNo='" + SqlText(oPID) + "'";
            strSQL = strSQL + " AND HospitalId='" + SqlText(hID) + "'";
            strSQL += " AND ( TallyDate=''OR TallyDate is Null) ";
            strSQL += " AND ( TallyOperator=''OR TallyOperator is Null) ";
            strSQL += " ORDER BY CheckOutDate DESC ";

            // The reader is closed and disposed after at most one row is read.
            SqlDataReader dr = DAL.CBase.ExecuteReader(strSQL);
            if (dr.Read())
            {
                strchkNo = dr["CheckOutNo"].ToString();

            }

            dr.Close();
            dr.Dispose();
            return strchkNo;
        }

        /// <summary>
        /// 【预交金扣费结账】:根据结帐时间，获取结账单号
        /// </summary>
        /// <param name="oPID">操作员</param>
        /// <param name="hID">医院编号</param>
        public static string Get_Deduction_CheckOutNo_Setting(string oPID, string hID, DateTime CurrentTime)
        {
            string strchkNo = string.Empty;

            string prevTime, nextTime, strSQL;

            SqlDataReader dr;
            // The window runs from one day before CurrentTime (exclusive) up to CurrentTime
            // (inclusive). With CurrentTime at 10:00, checkouts after 10:00 the day before and up
            // to 10:00 today qualify.
            prevTime = CurrentTime.AddDays(-1).ToString();
            nextTime = CurrentTime.ToString();
            strSQL = " SELECT  TOP 1 CheckOutNo FROM Prepay_Deduction_Checkout_Master  ";
            strSQL = strSQL + " WHERE operatorNo='" + SqlText(oPID) + "'";
            strSQL = strSQL + " AND HospitalId='" + SqlText(hID) + "'";
            // Both bounds are written as DateTime's default ToString text inside quotes, so the
            // database has to parse them as dates.
            strSQL = strSQL + " AND ( CheckOutDate>'" + prevTime + "' And CheckOutDate<='" + nextTime + "')";
            strSQL += " AND ( TallyDate=''OR TallyDate is Null) ";
            strSQL += " AND ( TallyOperator=''OR TallyOperator is Null) ";

            strSQL += " ORDER BY CheckOutDate DESC ";
            dr = DAL.CBase.ExecuteReader(strSQL);
            if (dr.Read())
            {
                strchkNo = dr["CheckOutNo"].ToString();
            }
            dr.Close();
            dr.Dispose();
            return strchkNo;
        }


        /// <summary>
        /// 【预交金扣费结账】:获取待删除结账单汇总信息（用于显示将要取消的信息）
        /// </summary>
        /// <param name="ChkNo"></param>
        /// <param name="OperatorID"></param>
        /// <param name="Hid"></param>
        /// <returns></returns>
        public static DataSet GetData_CancelCheck_CheckOutMasterInfo(string ChkNo, string OperatorID, string Hid)
        {
            ArrayList AL = new ArrayList();
            // The conditions select the master row by checkout number, operator and hospital.
            AL.Add("CheckoutNo='" + SqlText(ChkNo) + "'");
            AL.Add("operatorNo='" + SqlText(OperatorID) + "'");
            // ORDER BY is attached to the last condition, so it has to stay the final element of
            // the list. The column text starts with Top 1, and together they give the newest
            // matching row.
            AL.Add("HospitalID='" + SqlText(Hid) + "' ORDER BY CheckOutDate DESC ");

            string[] strTable = { "Prepay_Deduction_CheckOut_Master " };
            string[] strInfo = { GetData_CancelCheck_CheckOutMasterInfo_SQL() };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, true);
            return ds;
        }
        private static string GetData_CancelCheck_CheckOutMasterInfo_SQL()
        {
            string strSQL = "";
            // Starts with "Top 1" and no SELECT, which relies on the list being placed right after
            // SELECT.
            strSQL = "  Top 1 ";
            strSQL += " '结帐号'=CheckoutNo,'结帐日期'=CheckoutDate,'最小发票号'=InvoiceNoMin,";
            strSQL += " '最大发票号'=InvoiceNoMax,'最早时间'=StartTime,'最晚时间'=StopTime, ";
            strSQL += " '发票张数'=InvoiceNum,'退费发票张数'=RefundNum,'退费金额'=RefundFee, ";
            strSQL += " '未打发票张数'=NoInvoiceNum,'未打票费用'=NoInvoiceCost,'未打票收入'=NoInvoiceFee, ";
            strSQL += " '作废发票张数'=BlankOutNum,'总费用'=Cost,'总收入'=Fee,'收款员号'=OperatorNo, ";
            strSQL += " '收款员'=(SELECT top 1 G_B_Worker.Name FROM G_B_Worker WHERE G_B_Worker.WorkerID=Prepay_Deduction_Checkout_Master.OperatorNo  And G_B_Worker.HospitalID=Prepay_Deduction_Checkout_Master.HospitalID), ";
            strSQL += " '记帐日期'=TallyDate,'记帐会计'=TallyOperator, ";
            strSQL += " '记帐会计姓名'=(SELECT top 1 G_B_Worker.Name FROM G_B_Worker WHERE G_B_Worker.WorkerID=Prepay_Deduction_Checkout_Master.TallyOperator And G_B_Worker.HospitalID=Prepay_Deduction_Checkout_Master.HospitalID) ";
            return strSQL;
        }

        /// <summary>
        /// 【预交金扣费结账】:获取待删除结账单详细信息（用于显示将要取消的信息）
        /// </summary>
        /// <param name="checkOutNo"></param>
        /// <param name="hID"></param>
        /// <returns></returns>
        public static DataSet Get_CancelCheck_CheckOutDetail_Ifno(string checkOutNo, string hID)
        {
            string[] strTable = { "Prepay_Deduction_Checkout_Detail " };
            // Passes hID into the select list itself, so the accounting-class name lookup is
            // limited to the same hospital as the detail rows.
            string[] strInfo = { Get_CancelCheck_CheckOutDetail_Ifno_SQL(hID) };

            ArrayList al = new ArrayList();
            al.Add("CheckOutNo='" + SqlText(checkOutNo) + "'");
            al.Add("HospitalID='" + SqlText(hID) + "'");
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, al, null, true);
            return ds;
        }
        private static string Get_CancelCheck_CheckOutDetail_Ifno_SQL(string hID)
        {
            string strSQL = "";
            // Each saved detail row becomes one row, with the class name taken from
            // G_B_Accountant_Class by code and hospital.
            strSQL = "  AccountantClass AS '会计科目代码' ,Cost AS '费用',Fee AS '应收费用', "
                    + " '会计科目'=(SELECT top 1 G_B_Accountant_Class.ClassName from G_B_Accountant_Class WHERE G_B_Accountant_Class.ClassCode=Prepay_Deduction_Checkout_Detail.AccountantClass And G_B_Accountant_Class.HospitalID='" + SqlText(hID) + "')  ";

            return strSQL;
        }

        /// <summary>
        /// 【预交金扣费结账】:取消该笔结账单（支付方式显示）
        /// </summary>
        /// <returns></returns>
        public static DataSet Get_CancelCheck_PayMnet_Info(string checkOutNo, string hID)
        {
            string[] strTable = { "PrePay_Deduction_Checkout_Payment " };
            // 数据张数 is returned as an empty string, because the saved payment rows hold no count.
            // This keeps the column set the same as GetData_Prepay_Deduction_PayMentInfo.
            string[] strInfo = { " '支付方式'=PaymentType,'数额'=Fee,'数据张数'=''" };

            ArrayList al = new ArrayList();
            al.Add("CheckOutNo='" + SqlText(checkOutNo) + "'");
            al.Add("HospitalID='" + SqlText(hID) + "'");
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, al, null, true);
            return ds;
        }

        /// <summary>
        /// 【预交金扣费结账】:取消该笔结账单(1:删除主表--Master)
        /// </summary>
        /// <returns></returns>
        public static string Delete_DeductionCheckOut_Master(string chkNo, string oPID, string hID)
        {
            string strSQL1 = string.Empty;

            // Only the master delete requires the operator to match. The detail, payment and
            // settle-master statements below match only checkout number and hospital.
            strSQL1 += " DELETE FROM Prepay_Deduction_CheckOut_Master ";
            strSQL1 = strSQL1 + " WHERE CheckOutNo='" + SqlText(chkNo) + "'";
            strSQL1 = strSQL1 + " AND OperatorNo='" + SqlText(oPID) + "'";
            strSQL1 = strSQL1 + " AND HospitalID='" + SqlText(hID) + "'";
            strSQL1 += " ; ";

            return strSQL1;
        }

        /// <summary>
        /// 【预交金扣费结账】:取消该笔结账单(2:删除明细表--Detail)
        /// </summary>
        /// <param name="chkNo"></param>
        /// <param name="hID"></param>
        /// <returns></returns>
        public static string Delete_DeductionCheckOut_Detail(string chkNo, string hID)
        {
            string strSQL1 = string.Empty;

            // Removes the accounting-class rows written by
            // Insert_Prepay_DeductionCheckOut_DetailInfo for this checkout.
            strSQL1 += "DELETE FROM Prepay_Deduction_Checkout_Detail ";
            strSQL1 = strSQL1 + " WHERE CheckOutNo='" + SqlText(chkNo) + "'";
            strSQL1 = strSQL1 + "AND HospitalID='" + SqlText(hID) + "'";
            strSQL1 += " ; ";

            return strSQL1;
        }

        /// <summary>
        /// 【预交金扣费结账】:取消该笔结账单(3:删除支付方式表--Payment)
        /// </summary>
        /// <param name="chkNo"></param>
        /// <param name="hID"></param>
        /// <returns></returns>
        public static string Delete_DeductionCheckOut_Payment(string chkNo, string hID)
        {
            string strSQL1 = string.Empty;

            // Removes the payment rows written by Insert_Prepay_DeductionCheckOut_Payment for this
            // checkout.
            strSQL1 += "DELETE FROM PrePay_Deduction_Checkout_Payment ";
            strSQL1 = strSQL1 + " WHERE CheckOutNo='" + SqlText(chkNo) + "'";
            strSQL1 = strSQL1 + "AND HospitalID='" + SqlText(hID) + "'";
            strSQL1 += " ; ";

            return strSQL1;
        }


        /// <summary>
        /// 【预交金扣费结账】:取消该笔结账单(4:更新待结账单--Master)
        /// </summary>
        /// <param name="chkNo"></param>
        /// <param name="hID"></param>
        /// <returns></returns>
        public static string Update_DeductionCheckOut_CheckOutNo(string chkNo, string hID)
        {
            string strSQL1 = string.Empty;

            // Setting the stamp back to NULL lets Update_DeductionCheckOut_Prepay_Master stamp
            // these invoices again in a later settlement.
            strSQL1 += "UPDATE Prepay_Deduction_Settle_master SET CheckOutNo=null, CheckOutDate=null ";
            strSQL1 = strSQL1 + " WHERE CheckOutNo='" + SqlText(chkNo) + "'";
            strSQL1 = strSQL1 + "AND HospitalID='" + SqlText(hID) + "'";
            strSQL1 += " ; ";

            return strSQL1;
        }

        /// <summary>
        /// 【预交金扣费】:删除预交金结帐表
        /// </summary>
        /// <param name="hID"></param>
        /// <param name="chkNo"></param>
        /// <param name="operatorID"></param>
        /// <returns></returns>
        public static bool Detele_Deduction_CheckOut(string hID, string chkNo, string operatorID)
        {
            // Cancels a deduction checkout by reversing what InsertCheckOut_Deduction_New wrote,
            // as one transaction batch.
            string strSQL = string.Empty;
            CBase tran = new CBase();
            try
            {
                tran.BeginTransaction();

                // Order inside the batch: master, detail and payment deletes first, then clearing
                // the settle-master stamps.
                strSQL += Delete_DeductionCheckOut_Master(chkNo, operatorID, hID);

                strSQL += Delete_DeductionCheckOut_Detail(chkNo, hID);

                strSQL += Delete_DeductionCheckOut_Payment(chkNo, hID);

                strSQL += Update_DeductionCheckOut_CheckOutNo(chkNo, hID);

                // One Execute and one Commit. Any exception rolls back all four statements
                // together.
                tran.Execute(strSQL);
                tran.Commit();
                return true;
            }
            catch (Exception err)
            {
                tran.RollBack();
                throw (new ApplicationException("中科友情提示：" + err.Message + "$\n" + err.InnerException, err));
            }
            finally
            {
                tran.Dispose();

            }
        }

        /// <summary>
        /// 获取“预交金扣费结账”:结账单信息（住院日额和特殊日额）
        /// </summary>
        /// <param name="AL"></param>
        /// <returns></returns>
        public static DataSet GetData_CK_Info(ArrayList AL)
        {
            // The table text is a chain of joins rather than a single table name, and it is passed
            // as the table argument.
            string[] strTable = { GetData_CK_Info_Table() };
            string[] strInfo = { GetData_CK_Info_SQL() };
            DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, AL, null, false);
            return ds;

        }


        private static string GetData_CK_Info_SQL()
        {
            string strSql = "";

            // Returns one row per in-hospital record. Department and ward names come from two
            // separate joins to G_B_Dept.
            strSql += " '病人ID'=PIH.Patientid,  ";
            strSql += " '住院ID'=PIH.AdmissionID, ";
            strSql += " '姓名'=PMI.Name, ";
            strSql += " '科别'=GBD.DeptName, ";
            strSql += " '病区'=GBD_2.DeptName, ";
            strSql += " '床号'=PIH.RoomBedNo, ";
            strSql += " '消费金额'=PIH.Cost, ";
            strSql += " '预交金总额'=PIH.Prepayment, ";
            // 收方金额 is always an empty string here, so the column exists for callers but holds no
            // value.
            strSql += " '收方金额'='', ";
            // The balance is prepayment minus cost. For example, Prepayment 5000 and Cost 3200
            // give 1800, and the value goes negative when cost is higher.
            strSql += " '余额'=PIH.Prepayment-PIH.Cost, ";
            strSql += " '预交金警戒线'=PIH.PrepaymentLow, ";
            strSql += " '打印日期'=Convert(varchar(10),GetDate(),120), ";
            strSql += " '入院日期'=Convert(varchar(10),PIH.AdmissionDate,120) ";

            return strSql;
        }

        private static string GetData_CK_Info_Table()
        {
            string strTable = "";

            // All joins are left joins, so an in-hospital record still appears when the patient,
            // department or ward row is missing, with NULL names.
            strTable += " Pat_In_Hospital AS PIH Left Join Pat_master_Info AS PMI  ";
            strTable += " On PIH.patientid=PMI.Patientid and PIH.HospitalID=PMI.HospitalID ";
            strTable += " Left Join G_B_Dept AS GBD  ";
            strTable += " ON PIH.Dept=GBD.DeptID And PIH.HospitalID=GBD.HospitalID ";
            strTable += " Left Join G_B_Dept AS GBD_2 ";
            strTable += " On PIH.Ward=GBD_2.DeptID And PIH.HospitalID=GBD_2.HospitalID ";

            return strTable;
        }

        #region 根据条件查询科室，病区（信息）
        /// <summary>
        /// 根据条件查询科室，病区（信息）
        /// </summary>
        /// <param name="al">查询条件</param>
        /// <returns>返回科室表</returns>
        public static DataTable getDeptTable(ArrayList al)
        {
            string[] strTable = { "G_B_Dept" };
            string[] strInfo = { "*" };
            try
            {
                // Selects every G_B_Dept column. The conditions in al decide which departments or
                // wards are returned, and only the first table is passed back.
                DataSet ds = DBSelect.SeletMutDS(strTable, strInfo, al, "", true);
                return ds.Tables[0];

            }
            catch (Exception err)
            {
                // Wraps the failure in the same way as the other methods, keeping the original
                // exception as InnerException.
                throw (new ApplicationException("中科友情提示：" + err.Message + "\n" + err.InnerException, err));
            }
        }
        #endregion
        #endregion 预交金扣费结账

        /// <summary>
        /// 查询未结账的预交金info
        /// </summary>
        /// <param name="hospitalID"></param>
        /// <param name="strCon"></param>
        /// <returns></returns>
        public static DataTable GetData_Query_ByNoCheckOut2(string hospitalID, string strCon)
        {
            // The inner query sums each patient's deductions. The outer correlated subquery then
            // adds the balance as the Cost total of that patient's HandleType 1 and 3 prepay_list
            // records, which is 0 when there are none.
            string strSql = "Select  patientID as '病人ID', 病人姓名,住院科室,开始日期,结束日期,费用,应付费用"
                          + ",'预交金余额'=(select ISNULL(SUM(L.Cost),0) from   prepay_list AS L  where l.PatientID=tmp.PatientID AND l.HospitalID=tmp.HospitalID  and  (L.HandleType='1' OR L.HandleType='3') ) "
                          + "from ( \r\n\r\nselect I.HospitalID,I.PatientID,'病人姓名'=I.Name"
                          + ",'住院科室'=Y.DeptName, '开始日期'=MIN(D.DeductionDate), '结束日期'=MAX(D.DeductionDate), '费用'=ISNULL(SUM(D.Cost),0), "
                          + " '应付费用'=ISNULL(SUM(D.Fee),0)  FROM  prepay_deduction AS D INNER JOIN Pat_master_info AS I  ON D.PatientID=I.PatientID AND D.HospitalID=I.HospitalID \r\n\r\n"
                          + " Left JOIN Pat_In_Hospital  AS X  ON  I.PatientID=X.PatientID  AND I.HospitalID=X.HospitalID  Left JOIN G_B_Dept  AS Y  "
                          + "ON  X.Dept=Y.DeptID  AND X.HospitalID=Y.HospitalID    WHERE D.HospitalID='"
                          + SqlText(hospitalID) + "' ";
            // strCon is added raw right after the hospital filter, so any non-empty value must
            // start with " and ". The fixed HandleType filter and GROUP BY always follow it.
            if (strCon != "")
            {
                strSql += strCon;
            }

            // Only deductions with HandleType 1 or 3 are summed, which leaves out those stamped
            // '5' by a settlement. One row is produced per patient and department.
            strSql += " and  (D.HandleType='1' OR D.HandleType='3')   GROUP BY I.HospitalID,I.PatientID,I.Name,Y.DeptName) AS tmp";

            // Runs the finished SQL through CBase.myDataTable and returns that table.
            return CBase.myDataTable(strSql);


        }
    }
}
