/*
 * Reads prepaid-deposit totals and deduction totals for a patient, and builds T-SQL batch text for
 * new deductions and their reversals from an XML fee document. The three sum queries run at once
 * through DAL.CBase.ExecuteReader. PrepayDeduc and PreDeducStrike only return SQL text, so the
 * caller decides when and how it runs. Both take the patient id and visit number from attributes
 * of root/patient, and take one fee per child element of root/data/item. Every value placed inside
 * a quoted literal goes through SqlText first.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.Collections;

/// <summary>
///预交金扣费业务逻辑类封装
/// </summary>
namespace BLL.Prepay
{
    /// <summary>
    /// Static methods query at once, while the protected instance builders return SQL text for a
    /// caller to execute.
    /// </summary>
    public class PrePay_Deduc
    {
        /// <summary>
        /// 从时段清单获取预交金病人预交金的总额
        /// </summary>
        /// <param name="PatientID"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static double GetSumPrePay(string PatientID, string HospitalID)
        {
            double dblPrePayTotalFee = 0;
            // SUM with no GROUP BY always returns one row, and isnull turns the empty-set NULL
            // into 0, so Read succeeds even when the patient has no records.
            string strsql = "select isnull(sum(Cost),0) from Prepay_List where (HandleType='1' or HandleType='3') "
                          + "and PatientID='" + SqlText(PatientID) + "' and HospitalID='" + SqlText(HospitalID) + "' ;";

            SqlDataReader dr = DAL.CBase.ExecuteReader(strsql);

            if (dr.Read())
            {
                dblPrePayTotalFee = Convert.ToDouble(dr[0].ToString());
            }
            dr.Close();
            dr.Dispose();
            return dblPrePayTotalFee;
        }

        /// <summary>
        /// 获取门诊病人预交金中已扣除的金额
        /// </summary>
        /// <param name="PatientID"></param>
        /// <param name="HospitalID"></param>
        /// <returns></returns>
        public static double GetSumoBillPreDedu(string PatientID, string HospitalID)
        {
            double dblPreDeduFee = 0;
            // HandleType 3 rows written by PreDeducStrike carry a negated Fee, so summing types 1
            // and 3 nets reversals out. For example, a 50 deduction and its reversal add up to 0.
            string strsql = "select isnull(sum(Fee),0.00) from Prepay_Deduction where HandleType in ('1','3') "
                         + "and PatientID='" + SqlText(PatientID) + "' and HospitalID='" + SqlText(HospitalID) + "' ";

            SqlDataReader dr = DAL.CBase.ExecuteReader(strsql);
            if (dr.Read())
            {
                dblPreDeduFee = Convert.ToDouble(dr[0].ToString());
            }
            dr.Close();
            dr.Dispose();
            return dblPreDeduFee;
        }


        /// <summary>
        ///病人门诊和住院病人已发生未收费费用总额
        /// </summary>
        /// <param name="PatientID"></param>
        /// <returns></returns>
        public static double GetSumiBillPrePay(string PatientID, string HospitalID)
        {
            double dblPrepayCost = 0;
            // InvoiceNo is null picks cost rows that have not been invoiced yet; their sum falls
            // to 0 when there are none.
            string strsql = "select isnull(sum(Cost),0) from Pat_Cost_Detail where PatientID='" + SqlText(PatientID) + "' "
                          + "and HospitalID='" + SqlText(HospitalID) + "' and InvoiceNo is null ;";
            SqlDataReader dr = DAL.CBase.ExecuteReader(strsql);
            if (dr.Read())
            {
                dblPrepayCost = Convert.ToDouble(dr[0].ToString());
            }
            dr.Close();
            dr.Dispose();
            return dblPrepayCost;
        }
         


        public static Hashtable GetPatientDeducFee(string PatientID,string HospitalID)
        {
            // Delegates to AdminBLL; the keys and values of the returned Hashtable are defined
            // there.
            return AdminBLL.PrePay.PrePay_Deduc.GetPatientDeducFee(PatientID,HospitalID);
        }

        public static string GetPraPayDeducDetail(ArrayList al)
        {
            // The join to Pat_Master_info adds the patient Name column, matched on both PatientID
            // and HospitalID.
            string[] table = new string[] { "Prepay_Deduction inner join Pat_Master_info m on Prepay_Deduction.PatientID=m.PatientID and Prepay_Deduction.HospitalID=m.HospitalID  " };
            string[] field = new string[] { "Prepay_Deduction.PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,DeductionDate,OperatorNo,RecipeNo,Prepay_Deduction.HospitalID,ReturnDeductionNo",
                                            "case HandleType when '1' then '扣费' when '3' then '退费' when 5 then '结算' when '9' then '作废' end as 'HandleName',m.Name,Prepay_Deduction.sourceFlag",
                                            "tempRownumber"};
            // Only builds the query text from the table, the three field strings and the condition
            // list al; nothing is executed here.
            string sql = DBSelect.GetSqlByCondition(table, field, al);
            return sql;
        }

        /// <summary>
        /// 病人预交金扣费
        /// </summary>
        /// <param name="strxml"></param>
        /// <returns></returns>
        protected string PrepayDeduc(string xml, string HospitalID)
        {
            // Builds a single batch whose @deducno counter lives only while that batch runs, so
            // the returned string must be executed as a whole.
            string strsql = "declare @deducno int ;";
            try
            {
                System.Xml.XmlDocument xdoc = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the input are not
                // fetched while loading.
                xdoc.XmlResolver = null;

                xdoc.LoadXml(xml);
                string strPatientID = GetFeeNodeAttrVal(xdoc, "root", "patient", "id");
                string strVisitNo = GetFeeNodeAttrVal(xdoc, "root", "patient", "visitno");

                // Seeds the counter with the patient's highest DeductionNo at the hospital, or 0
                // if there is none.
                strsql += "select @deducno=isnull(max(DeductionNo),0) from Prepay_Deduction where PatientID='" + SqlText(strPatientID) + "' and HospitalID='" + SqlText(HospitalID) + "' ; ";

                System.Xml.XmlNode xnode = xdoc.SelectSingleNode("root/data/item");
                if (xnode != null)
                {
                    System.Xml.XmlNodeList xnodeList = xnode.ChildNodes;

                    // The cast to XmlElement throws if a child is not an element. A missing cost,
                    // fee, operdate, operator or recipeno child makes the indexer return null and
                    // throws on InnerText. Either error surfaces as the wrapped exception below.
                    foreach (XmlElement fee in xnodeList)
                    {

                        // Numbers rise by one per fee inside the batch. If the max is 7 and two
                        // fees are sent, the rows get 8 and 9.
                        strsql += "set @deducno = @deducno+1 ;";
                        strsql += "insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,DeductionDate,OperatorNo,RecipeNo,RecipeSubNo,HospitalID) values(";
                        strsql += "'" + SqlText(strPatientID) + "',@deducno,'" + SqlText(strVisitNo) + "','" + SqlText(fee["cost"].InnerText.Trim()) + "','" + SqlText(fee["fee"].InnerText.Trim()) + "',"
                                + "1,'" + SqlText(fee["operdate"].InnerText.Trim()) + "','" + SqlText(fee["operator"].InnerText.Trim()) + "','" + SqlText(fee["recipeno"].InnerText.Trim()) + "',"
                                + "null,'" + SqlText(HospitalID) + "') ;";
                    }
                }
            }
            catch (Exception er)
            {
                // Rethrows with the full text of the original exception, stack trace included, as
                // the message.
                throw new Exception(er.ToString());
            }
            return strsql;

        }

        /// <summary>
        /// 预交金收费票据冲正
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        protected string PreDeducStrike(string xml, string HospitalID)
        {
            // Builds a reversal batch. Each fee item negates every matching original deduction of
            // the visit and recipe number, instead of reading amounts from the XML.
            string strsql = "declare @rededucno int ;";
            try
            {
                System.Xml.XmlDocument xdoc = new XmlDocument();
                xdoc.XmlResolver = null;

                xdoc.LoadXml(xml);

                string strPatientID = GetFeeNodeAttrVal(xdoc, "root", "patient", "id");
                string strVisitNo = GetFeeNodeAttrVal(xdoc, "root", "patient", "visitno");

                strsql += "select @rededucno=isnull(max(DeductionNo),0) from Prepay_Deduction where PatientID='" + SqlText(strPatientID) + "' and HospitalID='" + SqlText(HospitalID) + "' ; ";

                System.Xml.XmlNode xnode = xdoc.SelectSingleNode("root/data/item");

                if (xnode != null)
                {
                    System.Xml.XmlNodeList xnodeList = xnode.ChildNodes;

                    foreach (XmlElement fee in xnodeList)
                    {
                        strsql += "insert into Prepay_Deduction(PatientID,DeductionNo,VisitNo,Cost,Fee,HandleType,DeductionDate,OperatorNo,RecipeNo,RecipeSubNo,ReturnDeductionNo,HospitalID) select ";
                        // ROW_NUMBER numbers the copied rows after the current max. With a max of
                        // 9 and originals 4 and 6, the reversals become 10 (returning 4) and 11
                        // (returning 6).
                        strsql += "patientID,@rededucno+ROW_NUMBER() OVER(ORDER BY DeductionNo),VisitNo,-Cost,-Fee,3,'" + SqlText(fee["operdate"].InnerText.Trim()) + "',"
                                + "'" + SqlText(fee["operator"].InnerText.Trim()) + "','" + SqlText(fee["recipeno"].InnerText.Trim()) + "',";
                        // ReturnDeductionNo keeps the original DeductionNo, and this link is what
                        // the NOT IN test below uses to skip rows already reversed.
                        strsql += "null,DeductionNo,'" + SqlText(HospitalID) + "' from Prepay_Deduction where ";
                        // ReturnDeductionNo is null leaves reversal rows out as sources. The
                        // subquery filters out NULLs because NOT IN against a list holding NULL
                        // would match no rows at all.
                        strsql += "patientID='" + SqlText(strPatientID) + "' and visitno='" + SqlText(strVisitNo) + "' and "
                                + "recipeno='" + SqlText(fee["recipeno"].InnerText.Trim()) + "' and "
                                + "hospitalID='" + SqlText(HospitalID) + "' and ReturnDeductionNo is null and DeductionNo not in "
                                + "(select ReturnDeductionNo from Prepay_Deduction where ReturnDeductionNo is not null and patientID='" + SqlText(strPatientID) + "' and hospitalID='" + SqlText(HospitalID) + "') ;";
                        // A set-based insert can add any number of rows, so the counter is read
                        // again from the table before the next fee item rather than incremented.
                        strsql += "select @rededucno=isnull(max(DeductionNo),0) from Prepay_Deduction where PatientID='" + SqlText(strPatientID) + "' and HospitalID='" + SqlText(HospitalID) + "' ;";
                    }
                }

            }
            catch (Exception er)
            {
                throw new Exception(er.ToString());
            }

            return strsql;
        }



        /// <summary>
        /// 获取系统xml文件节点中的一个元素值
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="childNode"></param>
        /// <returns></returns>
        private string GettNodeVal(XmlDocument xmldoc, string childNode)
        {
            // Takes an XPath expression; returns an empty string when nothing matches, otherwise
            // the trimmed inner text.
            XmlNode node = xmldoc.SelectSingleNode(childNode);
            if (node == null)
            {
                return "";
            }
            return node.InnerText.Trim();

        }

        /// <summary>
        /// 获取系统xml文件二级孙节点的属性值
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="parentNode"></param>
        /// <param name="childNode"></param>
        /// <param name="childNodeAttr"></param>
        /// <returns></returns>
        private string GetFeeNodeAttrVal(XmlDocument doc, string parentNode, string childNode, string childNodeAttr)
        {
            // Joins the two names into a path relative to the document. A missing node or missing
            // attribute both give an empty string, which then goes into the SQL filters unchanged.
            XmlNode node = doc.SelectSingleNode(parentNode + "/" + childNode);

            if (node == null)
            {
                return "";
            }

            if (node.Attributes[childNodeAttr] == null)
            {
                return "";
            }
            return node.Attributes[childNodeAttr].Value.Trim();

        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Doubles each single quote so the value stays inside a T-SQL string literal, turning
            // O'Neil into O''Neil. A null result concatenates as an empty string.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
