// Stand-in for Microsoft SQL Server (see ../../README.md): not the real server. Queries of the T-SQL engine:
// FROM with inner/left joins and derived tables, WHERE, GROUP BY (WITH ROLLUP), HAVING, ROW_NUMBER, DENSE_RANK, ORDER BY, TOP,
// DISTINCT, UNION [ALL] and FOR XML PATH.
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>A compiled query: its output columns and a way to run it against an outer frame.</summary>
    abstract class QueryPlan
    {
        public List<string> Names = new();
        public List<SqlType> Types = new();
        public bool Correlated;
        public abstract List<object[]> Run(Frame outer);
        public List<ResultColumn> Columns() => Names.Select((n, i) => Types[i].ToColumn(n)).ToList();

        protected static void Sort<T>(List<T> items, Func<T, object[]> keys, bool[] desc)
        {
            var sorted = items.OrderBy(keys, Comparer<object[]>.Create((a, b) =>
            {
                for (int i = 0; i < desc.Length; i++)
                {
                    int c = Val.CmpNullsFirst(a[i], b[i]);
                    if (c != 0) return desc[i] ? -c : c;
                }
                return 0;
            })).ToList();
            items.Clear();
            items.AddRange(sorted);
        }
    }

    /// <summary>A FROM item; every row it yields is as wide as the whole FROM clause.</summary>
    abstract class FromNode
    {
        public abstract List<object[]> Rows(Frame outer, int width);
    }

    sealed class TableNode : FromNode
    {
        readonly Table table; readonly int off;
        public TableNode(Table t, int offset) { table = t; off = offset; }
        public override List<object[]> Rows(Frame outer, int width)
        {
            var res = new List<object[]>(table.Rows.Count);
            foreach (var r in table.Rows)
            {
                var a = new object[width];
                Array.Copy(r, 0, a, off, r.Length);
                a[off + r.Length] = r;
                res.Add(a);
            }
            return res;
        }
    }

    sealed class DerivedNode : FromNode
    {
        readonly QueryPlan plan; readonly int off;
        public DerivedNode(QueryPlan q, int offset) { plan = q; off = offset; }
        public override List<object[]> Rows(Frame outer, int width)
        {
            var res = new List<object[]>();
            foreach (var r in plan.Run(outer))
            {
                var a = new object[width];
                Array.Copy(r, 0, a, off, r.Length);
                res.Add(a);
            }
            return res;
        }
    }

    sealed class JoinNode : FromNode
    {
        public FromNode Left, Right;
        public bool LeftOuter;
        public Expr On;
        public int RStart, REnd;

        public override List<object[]> Rows(Frame outer, int width)
        {
            var L = Left.Rows(outer, width); var R = Right.Rows(outer, width);
            var res = new List<object[]>();
            foreach (var l in L)
            {
                bool matched = false;
                for (int i = 0; i < R.Count; i++)
                {
                    var c = (object[])l.Clone();
                    Array.Copy(R[i], RStart, c, RStart, REnd - RStart);
                    if (On != null && On.Eval(new Frame(c, outer)) is not true) continue;
                    res.Add(c); matched = true;
                }
                if (!matched && LeftOuter) res.Add(l);
            }
            return res;
        }
    }

    sealed class SelectPlan : QueryPlan
    {
        public FromNode From;
        public int Width;
        public Expr Where, Having, Top;
        public bool Grouped, Rollup, Distinct;
        public List<Expr> Keys = new();
        public List<Expr> Outputs = new();
        public List<(Expr e, int outIdx, bool desc)> Order = new();
        public List<WindowDef> Windows = new();
        public string XmlPath;             // FOR XML PATH(...): the row element name ("" for none)
        public List<string> XmlNames;
        public List<(Variable v, Expr e)> Assign;   // SELECT @v = ...

        public override List<object[]> Run(Frame outer)
        {
            var src = From == null ? new List<object[]> { new object[Width] } : From.Rows(outer, Width);
            var frames = new List<Frame>(src.Count);
            foreach (var r in src)
            {
                var f = new Frame(r, outer);
                if (Where == null || Where.Eval(f) is true) frames.Add(f);
            }
            if (Grouped) frames = Group(frames, outer);
            if (Having != null) frames = frames.Where(f => Having.Eval(f) is true).ToList();
            if (Windows.Count > 0) ComputeWindows(frames);

            int n = Outputs.Count;
            var items = new List<(Frame f, object[] row)>(frames.Count);
            foreach (var f in frames)
            {
                var row = new object[n + Order.Count];
                for (int i = 0; i < n; i++) row[i] = Outputs[i].Eval(f);
                for (int j = 0; j < Order.Count; j++) row[n + j] = Order[j].outIdx >= 0 ? row[Order[j].outIdx] : Order[j].e.Eval(f);
                items.Add((f, row));
            }
            if (Distinct)
            {
                var seen = new HashSet<object[]>(RowComparer.Instance);
                items = items.Where(it => seen.Add(it.row.Take(n).ToArray())).ToList();
            }
            if (Order.Count > 0) Sort(items, it => it.row.Skip(n).ToArray(), Order.Select(o => o.desc).ToArray());
            if (Top != null)
            {
                var t = Top.Eval(outer);
                long k = t == null ? 0 : (long)Val.To(t, SqlType.BigInt, Top.Type);
                // A negative TOP count gives an empty result here, unlike SQL Server, which raises
                // an error for a negative row count.
                if (k < items.Count) items = items.Take((int)Math.Max(0, k)).ToList();
            }
            if (Assign != null)
            {
                foreach (var it in items)
                    foreach (var (v, e) in Assign) v.Value = Val.To(e.Eval(it.f), v.Type, e.Type);
                return new List<object[]>();
            }
            var res = items.Select(it => it.row.Length == n ? it.row : it.row.Take(n).ToArray()).ToList();
            return XmlPath == null ? res : Xml(res);
        }

        List<Frame> Group(List<Frame> rows, Frame outer)
        {
            int k = Keys.Count;
            if (k == 0)
                return new List<Frame> { new(rows.Count > 0 ? rows[0].Row : new object[Width], outer)
                    { Rows = rows.Select(r => r.Row).ToList(), Keys = Array.Empty<object>(), Rolled = Array.Empty<bool>() } };
            var keyed = rows.Select(f => (key: Keys.Select(e => e.Eval(f)).ToArray(), row: f.Row)).ToList();
            keyed = keyed.OrderBy(x => x.key, Comparer<object[]>.Create(Val.CmpRows)).ToList();
            var groups = new List<Frame>();
            var acc = Enumerable.Range(0, k).Select(_ => new List<object[]>()).ToArray();
            for (int i = 0; i < keyed.Count;)
            {
                int j = i;
                var g = new List<object[]>();
                while (j < keyed.Count && Val.CmpRows(keyed[j].key, keyed[i].key) == 0) g.Add(keyed[j++].row);
                groups.Add(new Frame(g[0], outer) { Rows = g, Keys = keyed[i].key, Rolled = new bool[k] });
                if (Rollup)
                {
                    foreach (var a in acc) a.AddRange(g);
                    for (int level = k - 1; level >= 0; level--)
                    {
                        if (j < keyed.Count && Val.CmpRows(keyed[j].key.Take(level).ToArray(), keyed[i].key.Take(level).ToArray()) == 0) break;
                        groups.Add(Subtotal(acc[level], keyed[i].key, level, outer));
                        acc[level] = new List<object[]>();
                    }
                }
                i = j;
            }
            if (Rollup && keyed.Count == 0) groups.Add(Subtotal(new List<object[]>(), new object[k], 0, outer));
            return groups;
        }

        Frame Subtotal(List<object[]> rows, object[] key, int level, Frame outer)
        {
            int k = key.Length;
            var keys = new object[k]; var rolled = new bool[k];
            for (int m = 0; m < k; m++) { if (m < level) keys[m] = key[m]; else rolled[m] = true; }
            return new Frame(rows.Count > 0 ? rows[0] : new object[Width], outer) { Rows = rows, Keys = keys, Rolled = rolled };
        }

        void ComputeWindows(List<Frame> frames)
        {
            foreach (var f in frames) f.Win = new object[Windows.Count];
            for (int w = 0; w < Windows.Count; w++)
            {
                var def = Windows[w];
                var items = frames.Select(f => (f, key: def.Order.Select(o => o.e.Eval(f)).ToArray())).ToList();
                Sort(items, it => it.key, def.Order.Select(o => o.desc).ToArray());
                long num = 0;
                object[] last = null;
                foreach (var (f, key) in items)
                {
                    if (!def.Dense || last == null || key.Where((k, i) => Val.CmpNullsFirst(k, last[i]) != 0).Any()) num++;
                    f.Win[w] = num;
                    last = key;
                }
            }
        }

        List<object[]> Xml(List<object[]> rows)
        {
            if (rows.Count == 0) return rows;
            var sb = new StringBuilder();
            foreach (var r in rows)
            {
                if (XmlPath != "") sb.Append('<').Append(XmlPath).Append('>');
                for (int i = 0; i < r.Length; i++)
                {
                    if (r[i] == null) continue;
                    var s = r[i] is DateTime d ? d.ToString("yyyy-MM-ddTHH:mm:ss.fff") : Val.Str(r[i]);
                    s = s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r", "&#x0D;");
                    var name = XmlNames[i];
                    // Every non-empty column name becomes an element here, including names
                    // starting with @ or containing /, unlike SQL Server's FOR XML PATH, which
                    // turns those into attributes or nested element paths.
                    if (name == "") sb.Append(s);
                    else sb.Append('<').Append(name).Append('>').Append(s).Append("</").Append(name).Append('>');
                }
                if (XmlPath != "") sb.Append("</").Append(XmlPath).Append('>');
            }
            return new List<object[]> { new object[] { sb.ToString() } };
        }
    }

    sealed class UnionPlan : QueryPlan
    {
        public QueryPlan A, B;
        public bool All;
        public List<(int idx, bool desc)> Order = new();

        public override List<object[]> Run(Frame outer)
        {
            List<object[]> Conv(QueryPlan q) => q.Run(outer).Select(r => r.Select((v, i) => Val.To(v, Types[i], q.Types[i])).ToArray()).ToList();
            var a = Conv(A); var b = Conv(B);
            var res = a.Concat(b).ToList();
            if (!All) res = res.Distinct(RowComparer.Instance).ToList();
            if (Order.Count > 0) Sort(res, r => Order.Select(o => r[o.idx]).ToArray(), Order.Select(o => o.desc).ToArray());
            return res;
        }
    }

    sealed partial class Compiler
    {
        public QueryPlan Query(QueryExpression qe, Scope parent, bool allowOrder)
        {
            switch (qe)
            {
                case QueryParenthesisExpression p: return Query(p.QueryExpression, parent, allowOrder);
                case QuerySpecification qs: return Select(qs, parent, allowOrder, false);
                case BinaryQueryExpression b:
                    {
                        // INTERSECT and EXCEPT are rejected here, though SQL Server supports them
                        // alongside UNION.
                        if (b.BinaryQueryExpressionType != BinaryQueryExpressionType.Union) throw NotSupported(b);
                        if (b.OrderByClause != null && !allowOrder) throw OrderInvalid();
                        var u = new UnionPlan { A = Query(b.FirstQueryExpression, parent, false), B = Query(b.SecondQueryExpression, parent, false), All = b.All };
                        if (u.A.Names.Count != u.B.Names.Count)
                            throw new SqlServerError(205, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.");
                        u.Names = u.A.Names;
                        u.Types = u.A.Types.Select((t, i) => SqlType.Unify(t, u.B.Types[i])).ToList();
                        u.Correlated = u.A.Correlated || u.B.Correlated;
                        if (b.OrderByClause != null)
                            foreach (var o in b.OrderByClause.OrderByElements)
                            {
                                int idx = -1;
                                if (o.Expression is IntegerLiteral il) idx = int.Parse(il.Value) - 1;
                                else if (o.Expression is ColumnReferenceExpression cr)
                                    idx = u.Names.FindIndex(n => n.Equals(cr.MultiPartIdentifier.Identifiers[^1].Value, StringComparison.OrdinalIgnoreCase));
                                if (idx < 0 || idx >= u.Names.Count)
                                    throw new SqlServerError(104, "ORDER BY items must appear in the select list if the statement contains a UNION, INTERSECT or EXCEPT operator.");
                                u.Order.Add((idx, o.SortOrder == SortOrder.Descending));
                            }
                        return u;
                    }
            }
            throw NotSupported(qe);
        }

        static SqlServerError OrderInvalid() => new(1033,
            "The ORDER BY clause is invalid in views, inline functions, derived tables, subqueries, and common table expressions, unless TOP, OFFSET or FOR XML is also specified.");

        /// <summary>Compiles one SELECT; assign is true for a top-level SELECT that may set variables.</summary>
        public SelectPlan Select(QuerySpecification qs, Scope parent, bool allowOrder, bool assign)
        {
            if (!allowOrder && qs.OrderByClause != null && qs.TopRowFilter == null && qs.ForClause == null) throw OrderInvalid();
            var sc = new Scope { Parent = parent };
            var p = new SelectPlan();
            if (qs.FromClause != null) p.From = FromList(qs.FromClause, sc);
            p.Width = sc.Width;
            if (qs.WhereClause != null)
            {
                if (qs.WhereClause.SearchCondition == null) throw NotSupported(qs.WhereClause);
                p.Where = Cond(qs.WhereClause.SearchCondition, sc);
            }
            var gb = qs.GroupByClause;
            if (gb != null)
            {
                if (gb.GroupByOption == GroupByOption.Rollup) p.Rollup = true;
                else if (gb.GroupByOption != GroupByOption.None) throw NotSupported(gb);
                var keyExprs = new List<ScalarExpression>();
                foreach (var g in gb.GroupingSpecifications)
                {
                    if (g is ExpressionGroupingSpecification eg) keyExprs.Add(eg.Expression);
                    else if (g is RollupGroupingSpecification rg)
                    {
                        p.Rollup = true;
                        foreach (var x in rg.Arguments)
                            if (x is ExpressionGroupingSpecification e2) keyExprs.Add(e2.Expression); else throw NotSupported(x);
                    }
                    else throw NotSupported(g);
                }
                foreach (var k in keyExprs)
                {
                    sc.Clause = "GROUP BY clause";
                    var e = Expr(k, sc);
                    p.Keys.Add(e); sc.Keys.Add(e); sc.KeyTexts.Add(Text(k));
                    int slot = -1;
                    if (k is ColumnReferenceExpression cr && Resolve(cr, sc, out int d, out int s, out _, out _) && d == 0) slot = s;
                    sc.KeySlots.Add(slot);
                }
            }
            var finder = new AggFinder();
            foreach (var el in qs.SelectElements) el.Accept(finder);
            qs.OrderByClause?.Accept(finder);
            p.Grouped = sc.Grouped = gb != null || qs.HavingClause != null || finder.Found;
            if (qs.HavingClause != null) { sc.Clause = "HAVING clause"; p.Having = Cond(qs.HavingClause.SearchCondition, sc); }

            sc.Clause = "select list";
            foreach (var el in qs.SelectElements)
            {
                switch (el)
                {
                    case SelectStarExpression star:
                        {
                            var qual = star.Qualifier?.Identifiers[^1].Value;
                            var srcs = sc.Sources.Where(s => qual == null || s.Name.Equals(qual, StringComparison.OrdinalIgnoreCase)).ToList();
                            if (qual != null && srcs.Count == 0)
                                throw new SqlServerError(4104, $"The multi-part identifier \"{string.Join(".", star.Qualifier.Identifiers.Select(i => i.Value))}\" could not be bound.");
                            if (qual == null && srcs.Count == 0) throw new SqlServerError(263, "Must specify table to select from.");
                            foreach (var s in srcs)
                                for (int i = 0; i < s.Cols.Count; i++)
                                {
                                    // Any star column under grouping throws here, even one listed
                                    // in GROUP BY, unlike SQL Server, which accepts SELECT * when
                                    // every expanded column is a grouping key.
                                    if (sc.Grouped)
                                        throw new SqlServerError(8120, $"Column '{s.Name}.{s.Cols[i]}' is invalid in the select list because it is not contained in either an aggregate function or the GROUP BY clause.");
                                    int slot = s.Offset + i;
                                    p.Outputs.Add(new Expr(s.Types[i], f => f.Row[slot]));
                                    p.Names.Add(s.Cols[i]);
                                }
                            break;
                        }
                    case SelectScalarExpression se:
                        {
                            var e = Expr(se.Expression, sc);
                            p.Outputs.Add(e);
                            p.Names.Add(se.ColumnName?.Value
                                ?? (se.Expression is ColumnReferenceExpression cr ? cr.MultiPartIdentifier.Identifiers[^1].Value : ""));
                            break;
                        }
                    case SelectSetVariable sv:
                        {
                            if (!assign) throw NotSupported(sv);
                            var v = Var(sv.Variable.Name);
                            if (sv.AssignmentKind != AssignmentKind.Equals) throw NotSupported(sv);
                            (p.Assign ??= new()).Add((v, Expr(sv.Expression, sc)));
                            break;
                        }
                    default: throw NotSupported(el);
                }
            }
            if (p.Assign != null && p.Outputs.Count > 0)
                throw new SqlServerError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            p.Types = p.Outputs.Select(o => o.Type).ToList();

            if (qs.OrderByClause != null)
            {
                sc.Clause = "ORDER BY clause";
                foreach (var o in qs.OrderByClause.OrderByElements)
                {
                    bool desc = o.SortOrder == SortOrder.Descending;
                    int idx = -1;
                    if (o.Expression is IntegerLiteral il)
                    {
                        idx = int.Parse(il.Value) - 1;
                        if (idx < 0 || idx >= p.Names.Count)
                            throw new SqlServerError(108, $"The ORDER BY position number {il.Value} is out of range of the number of items in the select list.");
                    }
                    else if (o.Expression is ColumnReferenceExpression { MultiPartIdentifier.Count: 1 } cr)
                        idx = p.Names.FindIndex(n => n.Equals(cr.MultiPartIdentifier.Identifiers[0].Value, StringComparison.OrdinalIgnoreCase));
                    // ORDER BY expressions that are not in the select list are accepted here even
                    // with DISTINCT, unlike SQL Server, which raises error 145 for that case.
                    p.Order.Add((idx >= 0 ? null : Expr(o.Expression, sc), idx, desc));
                }
            }
            p.Windows = sc.Windows;
            p.Distinct = qs.UniqueRowFilter == UniqueRowFilter.Distinct;
            if (qs.TopRowFilter != null)
            {
                // TOP PERCENT and TOP WITH TIES are rejected here, though SQL Server supports
                // both.
                if (qs.TopRowFilter.Percent || qs.TopRowFilter.WithTies) throw NotSupported(qs.TopRowFilter);
                p.Top = Expr(qs.TopRowFilter.Expression, parent);
            }
            if (qs.ForClause != null)
            {
                var opt = (qs.ForClause as XmlForClause)?.Options.FirstOrDefault(x => x.OptionKind == XmlForClauseOptions.Path);
                if (opt == null || ((XmlForClause)qs.ForClause).Options.Count != 1) throw NotSupported(qs.ForClause);
                p.XmlPath = opt.Value?.Value ?? "row";
                p.XmlNames = p.Names;
                p.Names = new List<string> { "XML_F52E2B61-18A1-11d1-B105-00805F49916B" };
                p.Types = new List<SqlType> { SqlType.NVarCharMax };
            }
            p.Correlated = sc.Correlated;
            return p;
        }

        void AddSource(Scope sc, Source s)
        {
            if (sc.Sources.Any(x => x.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlServerError(1013, $"The objects \"{s.Name}\" and \"{s.Name}\" in the FROM clause have the same exposed names. Use correlation names to distinguish them.");
            s.Offset = sc.Width;
            sc.Sources.Add(s);
            sc.Width += s.Cols.Count + (s.Table != null ? 1 : 0);
        }

        /// <summary>
        /// Only the base name is looked up, so any schema or database prefix is ignored here,
        /// unlike SQL Server, which resolves the object within the named schema.
        /// </summary>
        Table TableOf(SchemaObjectName name) =>
            db.Find(name.BaseIdentifier.Value)
            ?? throw new SqlServerError(208, $"Invalid object name '{string.Join(".", name.Identifiers.Select(i => i.Value))}'.");

        FromNode From(TableReference tr, Scope sc)
        {
            switch (tr)
            {
                case NamedTableReference nt:
                    {
                        var t = TableOf(nt.SchemaObject);
                        var s = new Source { Name = nt.Alias?.Value ?? nt.SchemaObject.BaseIdentifier.Value, Table = t, Cols = t.Cols.Select(c => c.Name).ToList(), Types = t.Cols.Select(c => c.Type).ToList() };
                        AddSource(sc, s);
                        return new TableNode(t, s.Offset);
                    }
                case QueryDerivedTable dt:
                    {
                        var q = Query(dt.QueryExpression, sc.Parent, false);
                        var alias = dt.Alias.Value;
                        var names = dt.Columns.Count > 0 ? dt.Columns.Select(c => c.Value).ToList() : q.Names.ToList();
                        // A column list longer than the query's outputs also reports error 8158
                        // here, whereas SQL Server reports error 8159 ("has fewer columns") in
                        // that case.
                        if (names.Count != q.Names.Count)
                            throw new SqlServerError(8158, $"'{alias}' has more columns than were specified in the column list.");
                        for (int i = 0; i < names.Count; i++)
                        {
                            if (names[i] == "") throw new SqlServerError(8155, $"No column name was specified for column {i + 1} of '{alias}'.");
                            if (names.Take(i).Any(x => x.Equals(names[i], StringComparison.OrdinalIgnoreCase)))
                                throw new SqlServerError(8156, $"The column '{names[i]}' was specified multiple times for '{alias}'.");
                        }
                        var s = new Source { Name = alias, Cols = names, Types = q.Types };
                        AddSource(sc, s);
                        if (q.Correlated) sc.Correlated = true;
                        return new DerivedNode(q, s.Offset);
                    }
                // Only inner and left outer joins are handled; right and full outer joins, CROSS
                // JOIN and APPLY fall through to the not-supported error, though SQL Server
                // supports all of them.
                case QualifiedJoin qj when qj.QualifiedJoinType is QualifiedJoinType.Inner or QualifiedJoinType.LeftOuter:
                    {
                        var l = From(qj.FirstTableReference, sc);
                        int rs = sc.Width;
                        var r = From(qj.SecondTableReference, sc);
                        return new JoinNode { Left = l, Right = r, LeftOuter = qj.QualifiedJoinType == QualifiedJoinType.LeftOuter, RStart = rs, REnd = sc.Width, On = Cond(qj.SearchCondition, sc) };
                    }
                case JoinParenthesisTableReference jp: return From(jp.Join, sc);
            }
            throw NotSupported(tr);
        }
    }
}
