/*
 * Builds per-patient summaries of prepayment collections and refunds for a date range and an
 * optional operator. It assembles SQL text against Prepay_List and runs it through
 * CBase.myDataTable. The constructor fixes the range and operator, and every query method reads
 * those fields, so a setter called before a query changes that query. GetCollectFee and
 * GetRefundFee return typed lists by handing their SQL to the private mappers. The Dt variants
 * return raw tables scoped to one hospital and also fold in amounts that arise at settlement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using DAL;
using BLL;
using AdminBLL;
using System.Data;
using System.Data.SqlClient;

namespace PrePayBLL
{
    public class PrePay_PatList
    {
        /// <summary>
        /// Range bounds and operator number, read by all query methods; the class exposes them only
        /// through setters.
        /// </summary>
        private DateTime _startDate;
        private DateTime _stopDate;
        private string _collector;

        public DateTime StartDate
        {
            set { _startDate = value; }
        }

        public DateTime StopDate
        {
            set { _stopDate = value; }
        }

        public string Collector
        {
            set { _collector = value; }
        }

       
        public PrePay_PatList(DateTime startDate, DateTime stopDate, string collector)
        {
            _startDate = startDate;
            _stopDate = stopDate;
            _collector = collector;
            // Moves the stop bound to the last second of its day, so a midnight value covers that
            // whole day. The StopDate setter stores its value without this shift.
            _stopDate=_stopDate.AddHours(23).AddMinutes(59).AddSeconds(59);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. a'b
        /// becomes a''b; null is returned unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #region 收退预交金的汇总
        /// <summary>
        /// 收预交金汇总
        /// </summary>
        public IList<Collect> GetCollectFee()
        {
            // HandleType '1' selects the collection rows; the optional clauses below are appended
            // to this inner query.
            string sql = "  select * from Prepay_List  where HandleType='1' ";
            // Bounds not later than the fixed cutoff count as unset, so a default DateTime skips
            // the filter. Even DateTime.MinValue plus the constructor's 23:59:59 stays below it.
            // Both HandleDate bounds are exclusive, and the date text comes from
            // DateTime.ToString, so it follows the current culture.
            if (_startDate > Convert.ToDateTime("2000-01-01"))
            {
                sql = sql +" and  HandleDate>'"+_startDate+"'";
            }
            if (_stopDate > Convert.ToDateTime("2000-01-01"))
            {
                sql = sql + " and  HandleDate<'" + _stopDate + "'";
            }
            // A null or empty collector means rows from every operator.
            if (_collector!=null && _collector!="")
            {
                sql = sql + " and  OperatorNo='"+EscapeSql(_collector)+"'";
            }
            // Groups the filtered rows per patient and hospital and sums Cost. A correlated
            // subquery adds the patient's Pat_Cost_Detail fee total, and the left join to
            // Pat_Master_Info supplies the name, so a patient without a master row gets a null
            // name.
            string safeSql = "select Name as '名字',收预缴金金额,住院费用 from ( select PatientID,sum(Cost) as '收预缴金金额',(select sum(Fee) from Pat_Cost_Detail where PatientID=T.PatientID and HospitalID=T.HospitalID) as '住院费用',HospitalID from (" + sql + ")T group by PatientID,T.HospitalID )M "
                + " left join Pat_Master_Info P on M.PatientID = P.PatientID and M.HospitalID=P.HospitalID where 1=1 ";
            
            return GetCollectInfosBySql(safeSql);

        }

        /// <summary>
        /// 预交金收取报表
        /// </summary>
        public DataTable GetCollectFeeDt(string hospitalID)
        {
            // Types '1' and '5' for one hospital. Here the hospital goes in as an escaped literal,
            // while the settlement branch below uses the @HospitalID parameter.
            string sql = "  select * from Prepay_List  where HandleType in ('1','5') and hospitalID='"+EscapeSql(hospitalID)+"' ";
            string whereString = "";
            // The settlement branch takes the same bounds on SettleDate, both inclusive.
            string settleWhere = "";
            if (_startDate > Convert.ToDateTime("2000-01-01"))
            {
                whereString = whereString + " and  HandleDate>'" + _startDate + "'";
                settleWhere += " and pcsm.SettleDate>='" + _startDate + "'";
            }
            if (_stopDate > Convert.ToDateTime("2000-01-01"))
            {
                whereString +=" and  HandleDate<'" + _stopDate + "'";
                settleWhere += " and pcsm.SettleDate<='" + _stopDate + "'";
            }

            if (_collector != null && _collector != "")
            {
                whereString =whereString + " and  OperatorNo='" + EscapeSql(_collector) + "'";
            }
            // The first union branch sums prepayments per patient. The second branch works per
            // settlement invoice: it compares the invoice's type '5' prepay total with the Payment
            // in Pat_Cost_Settle_Master and, where Payment is larger, adds the difference as
            // collected. For example, 800 prepaid against a 1000 payment contributes 200. That
            // branch ignores HandleDate and uses the inclusive SettleDate bounds instead.
            sql = sql + whereString;
            //显示病人的总费用
            string safeSql = "select Name as '名字',收预缴金金额=isnull(sum(cost),0),[住院费用]=isnull(PAI.Fee,0) from ( \r\n"
           + @" 
                select PatientID,sum(Cost) as cost,(select sum(Fee) from Pat_Cost_Detail where PatientID=T.PatientID and HospitalID=T.HospitalID  ) as '住院费用',HospitalID 
                from (" + sql + @")T 
                group by PatientID,T.HospitalID 
                union all
                select pl.PatientID,[结算补交金额]=pcsm.Payment-pl.Cost,0,pl.HospitalID from (
                select PatientID,PatInvoiceNo,HospitalID,SUM(Cost) as cost from Prepay_List
                where HandleType=5   group by PatientID,HospitalID,PatInvoiceNo
                ) pl inner join Pat_Cost_Settle_Master pcsm on pcsm.InvoiceNo=pl.PatInvoiceNo and pl.HospitalID=pcsm.HospitalID
                where pl.HospitalID=@HospitalID and pl.Cost-pcsm.Payment<0" + settleWhere;

            // On the settlement branch the collector is matched against the settling operator, not
            // the prepay operator.
            if (_collector != null && _collector != "")
            {
                safeSql +=" and  pcsm.OperatorNo='" + EscapeSql(_collector) + "'";
            }
            // The outer query adds both branches together and returns one row per patient. Its fee
            // column comes from the admission with the highest AdmissionID for that patient and
            // hospital, and isnull turns a missing admission into 0. The fee computed inside the
            // branches is not shown.
            safeSql += " )M left join Pat_Master_Info P on M.PatientID = P.PatientID and M.HospitalID=P.HospitalID"
            +@"
            left join (select patientid,HospitalID,Fee  from Pat_Admission_Info _PAI1 where  _PAI1.AdmissionID=(select max(AdmissionID) from Pat_Admission_Info _PAI2 where _PAI1.PatientID=_PAI2.PatientID and _PAI1.HospitalID=_PAI2.HospitalID)) PAI on PAI.HospitalID=M.HospitalID and PAI.PatientID=M.PatientID
            group by M.PatientID,P.Name,PAI.Fee";
            // On any failure the caller gets an ApplicationException whose message is the full SQL
            // text; the original exception is not attached.
            try
            {
                return CBase.myDataTable(safeSql, new SqlParameter("@HospitalID", hospitalID));
            }
            catch (Exception)
            {
                throw new ApplicationException(safeSql);
                
            }
        }

        /// <summary>
        /// 退预交金汇总
        /// </summary>
        public IList<Refund> GetRefundFee()
        {
            // Same shape as GetCollectFee, but on HandleType '3' rows mapped to Refund objects.
            string sql = "  select * from Prepay_List  where HandleType='3' ";
            if (_startDate > Convert.ToDateTime("2000-01-01"))
            {
                sql = sql + " and  HandleDate>'" + _startDate + "'";
            }
            if (_stopDate > Convert.ToDateTime("2000-01-01"))
            {
                sql = sql + " and  HandleDate<'" + _stopDate + "'";
            }
            if (_collector != null && _collector != "")
            {
                sql = sql + " and  OperatorNo='" + EscapeSql(_collector) + "'";
            }
            string safeSql = "select Name as '名字',退预缴金金额,住院费用 from ( select PatientID,sum(Cost) as '退预缴金金额',(select sum(Fee) from Pat_Cost_Detail where PatientID=T.PatientID and HospitalID=T.HospitalID) as '住院费用',HospitalID from (" + sql + ")T group by PatientID,T.HospitalID )M "
                + "left join Pat_Master_Info P on M.PatientID = P.PatientID and M.HospitalID=P.HospitalID where 1=1 ";
            
            return GetRefundInfosBySql(safeSql);

        }

        /// <summary>
        /// 预交金退还报表
        /// </summary>
        public DataTable GetRefundFeeDt(string hospitalID)
        {
            // Mirrors GetCollectFeeDt for HandleType '3'. Its abs(sum(Cost)) makes each patient's
            // refund total non-negative, whatever sign the rows carry. The settlement branch takes
            // invoices whose prepaid sum is at least the payment: 1000 prepaid against 800 paid
            // adds 200, and an exact match adds a 0 row.
            string sql = "  select * from Prepay_List  where HandleType='3' and hospitalID='"+EscapeSql(hospitalID)+"' ";
            string whereString = "";
            string settleWhere = "";
            if (_startDate > Convert.ToDateTime("2000-01-01"))
            {
                whereString =whereString+" and  HandleDate>'" + _startDate + "'";
                settleWhere += " and pcsm.SettleDate>='" + _startDate + "'";
            }
            if (_stopDate > Convert.ToDateTime("2000-01-01"))
            {
                whereString = whereString + " and  HandleDate<'" + _stopDate + "'";
                settleWhere += " and pcsm.SettleDate<='" + _stopDate + "'";
            }
            if (_collector != null && _collector != "")
            {
                whereString =whereString +" and  OperatorNo='" + EscapeSql(_collector) + "'";
            }
            sql = sql +whereString;
            //显示病人的总费用
            string safeSql = "select Name as '名字',退预缴金金额=isnull(sum(cost),0),[住院费用]=isnull(PAI.Fee,0) from ( \r\n"
           + @" 
            select PatientID,abs(sum(Cost)) as cost,(select sum(Fee) from Pat_Cost_Detail where PatientID=T.PatientID and HospitalID=T.HospitalID  ) as '住院费用',HospitalID 
            from (" + sql + @")T 
            group by PatientID,T.HospitalID 
            union all
            select pl.PatientID,[结算退还金额]=pl.Cost-pcsm.Payment,0,pl.HospitalID from (
            select PatientID,PatInvoiceNo,HospitalID,SUM(Cost) as cost from Prepay_List
            where HandleType=5   group by PatientID,HospitalID,PatInvoiceNo
            ) pl inner join Pat_Cost_Settle_Master pcsm on pcsm.InvoiceNo=pl.PatInvoiceNo and pl.HospitalID=pcsm.HospitalID
            where pl.HospitalID=@HospitalID and pl.Cost-pcsm.Payment>=0" + settleWhere;

            if (_collector != null && _collector != "")
            {
                safeSql += " and  pcsm.OperatorNo='" + EscapeSql(_collector) + "'";
            }
            safeSql+=" )M left join Pat_Master_Info P on M.PatientID = P.PatientID and M.HospitalID=P.HospitalID"
            +@"
            left join (select patientid,HospitalID,Fee  from Pat_Admission_Info _PAI1 where  _PAI1.AdmissionID=(select max(AdmissionID) from Pat_Admission_Info _PAI2 where _PAI1.PatientID=_PAI2.PatientID and _PAI1.HospitalID=_PAI2.HospitalID)) PAI on PAI.HospitalID=M.HospitalID and PAI.PatientID=M.PatientID
            group by M.PatientID,P.Name,PAI.Fee";
            try
            {
                return CBase.myDataTable(safeSql, new SqlParameter("@HospitalID", hospitalID));
            }
            catch (Exception)
            {
                throw new ApplicationException(safeSql);

            }
        }
        #endregion


        #region 查询结果转换

        /// <summary>
        /// 收预缴金汇总SQL
        /// </summary>
        private IList<Collect> GetCollectInfosBySql(string safeSql)
        {
            // Runs the SQL without parameters and builds one Collect per row. Columns are read by
            // their Chinese aliases, so the SELECT in GetCollectFee must keep those names.
            List<Collect> prepayCollect = new List<Collect>();

            try
            {
                DataTable dt = CBase.myDataTable(safeSql);

                foreach (DataRow dr in dt.Rows)
                {
                    Collect item = new Collect();
                    // A NULL cell arrives as DBNull, whose ToString is empty, so the property
                    // keeps its default of 0 or null. The decimal cast unboxes and throws if the
                    // column comes back as another numeric type.
                    if (dr["收预缴金金额"] != null && dr["收预缴金金额"].ToString() != "")
                        item.CollectFee = (decimal)(dr["收预缴金金额"]);
                    if (dr["住院费用"] != null && dr["住院费用"].ToString() != "")
                        item.CostFee = (decimal)(dr["住院费用"]);
                    if (dr["名字"] != null && dr["名字"].ToString() != "")
                        item.PatName = (string)(dr["名字"]);

                    prepayCollect.Add(item);
                }
                return prepayCollect;

            }
            catch (Exception ex)
            {
                // Writes the message to the console, then rethrows to the caller.
                Console.WriteLine(ex.Message);
                throw ex;
            }
            
            
        }

        /// <summary>
        /// 退预交金SQL
        /// </summary>
        private IList<Refund> GetRefundInfosBySql(string safeSql)
        {
            // Refund counterpart of GetCollectInfosBySql; it reads the refund amount column
            // instead of the collected one.
            List<Refund> refunds = new List<Refund>();

            try
            {
                DataTable dt = CBase.myDataTable(safeSql);

                foreach (DataRow dr in dt.Rows)
                {
                    Refund item = new Refund();
                    if (dr["退预缴金金额"] != null && dr["退预缴金金额"].ToString() != "")
                        item.RefundFee = (decimal)(dr["退预缴金金额"]);
                    if (dr["住院费用"] != null && dr["住院费用"].ToString() != "")
                        item.CostFee = (decimal)(dr["住院费用"]);
                    if (dr["名字"] != null && dr["名字"].ToString() != "")
                        item.PatName = (string)(dr["名字"]);


                    refunds.Add(item);
                }
                return refunds;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw ex;
            }
        }
        #endregion

    }
}
