/*
 * Builds select statements from table names, column expressions and condition strings, and runs
 * them through CBase's static query. GetSqlByCondition only builds the text; SeletView returns a
 * DataTable and SeletMutDS returns a DataSet holding one table.
 */
using System;
using System.Collections;
using System.Data;
using DAL;

namespace BLL
{
    /// <summary>
    /// 由表、列和条件拼出查询语句
    /// </summary>
    public class DBSelect
    {
        /// <summary>
        /// 条件以 and 连接成 where 子句（最后一个条件可带 order by）；条件为空时不加 where
        /// </summary>
        private static string WhereString(ArrayList conditions)
        {
            string where = "";
            if (conditions != null)
            {
                foreach (object condition in conditions)
                {
                    where += (where == "" ? "" : " and ") + Convert.ToString(condition);
                }
            }
            return where == "" ? "" : " where " + where;
        }

        private static string SelectSql(string[] tables, string[] fields, ArrayList conditions)
        {
            return "select " + string.Join(",", fields) + " from " + string.Join(",", tables) + WhereString(conditions);
        }

        /// <summary>
        /// 返回查询语句；列 tempRownumber 换成同名的行号列（按第一列排序），供分页的调用者按它过滤
        /// </summary>
        public static string GetSqlByCondition(string[] tables, string[] fields, ArrayList conditions)
        {
            // The array is cloned so that replacing tempRownumber leaves the caller's array
            // unchanged.
            string[] columns = (string[])fields.Clone();
            for (int i = 0; i < columns.Length; i++)
            {
                if (string.Equals(columns[i].Trim(), "tempRownumber", StringComparison.OrdinalIgnoreCase))
                {
                    // Numbering is ordered by the first column's expression; with fields {"Name as
                    // N","tempRownumber"}, the second becomes ROW_NUMBER() OVER (ORDER BY Name) as
                    // tempRownumber.
                    columns[i] = "ROW_NUMBER() OVER (ORDER BY " + FirstExpression(columns[0]) + ") as " + columns[i].Trim();
                }
            }
            return SelectSql(tables, columns, conditions);
        }

        /// <summary>
        /// 列清单中第一个列的表达式（去掉别名）
        /// </summary>
        private static string FirstExpression(string field)
        {
            int depth = 0;
            // Cuts at the first comma outside parentheses, so an entry listing several columns
            // yields only the first, while commas inside calls such as isnull(a,b) are kept.
            for (int i = 0; i < field.Length; i++)
            {
                if (field[i] == '(') depth++;
                else if (field[i] == ')') depth--;
                else if (field[i] == ',' && depth == 0)
                {
                    field = field.Substring(0, i);
                    break;
                }
            }
            // Drops the last " as " alias, ignoring case; a match at position 0 is not treated as
            // an alias.
            int alias = field.LastIndexOf(" as ", StringComparison.OrdinalIgnoreCase);
            return (alias > 0 ? field.Substring(0, alias) : field).Trim();
        }

        /// <summary>
        /// 查询视图或连接，返回结果表
        /// </summary>
        public static DataTable SeletView(string table, string[] columns, ArrayList conditions)
        {
            return CBase.myDataTable(SelectSql(new string[] { table }, columns, conditions));
        }

        /// <summary>
        /// 查询，返回只含一张结果表的 DataSet；order 不为空时按它排序。
        /// flag 是画面沿用的调用参数，不改变语句。
        /// </summary>
        public static DataSet SeletMutDS(string[] tables, string[] infos, ArrayList conditions, string order, bool flag)
        {
            string sql = SelectSql(tables, infos, conditions);
            if (!string.IsNullOrEmpty(order))
            {
                sql += " order by " + order;
            }
            DataSet ds = new DataSet();
            ds.Tables.Add(CBase.myDataTable(sql));
            return ds;
        }
    }
}
