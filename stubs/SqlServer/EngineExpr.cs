// Stand-in for Microsoft SQL Server (see ../../README.md): not the real server. Scalar and boolean expressions of
// the T-SQL engine: ScriptDom expressions are bound to columns and variables and compiled into closures.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>What an expression is evaluated against: a row (or a group of rows) and the outer query's frame.</summary>
    sealed class Frame
    {
        public object[] Row;
        public Frame Parent;
        public List<object[]> Rows;   // grouped: the rows of the group
        public object[] Keys;         // grouped: the GROUP BY values
        public bool[] Rolled;         // grouped: keys rolled up by WITH ROLLUP
        public object[] Win;          // window function values
        public Frame(object[] row, Frame parent) { Row = row; Parent = parent; }
        public Frame Up(int depth) { var f = this; while (depth-- > 0) f = f.Parent; return f; }
    }

    sealed class Variable
    {
        public string Name;
        public SqlType Type;
        public object Value;
    }

    /// <summary>A compiled expression with its static type.</summary>
    sealed class Expr
    {
        public readonly SqlType Type;
        readonly Func<Frame, object> f;
        public Expr(SqlType type, Func<Frame, object> eval) { Type = type; f = eval; }
        public object Eval(Frame fr) => f(fr);
    }

    /// <summary>A source in a FROM clause: a table (with a hidden slot holding the stored row) or a derived table.</summary>
    sealed class Source
    {
        public string Name;
        public Table Table;
        public List<string> Cols;
        public List<SqlType> Types;
        public int Offset;
        public int Find(string c) => Cols.FindIndex(x => x.Equals(c, StringComparison.OrdinalIgnoreCase));
        public int RefSlot => Offset + Cols.Count;
    }

    sealed class WindowDef
    {
        public List<(Expr e, bool desc)> Order = new();
        public bool Dense;                    // DENSE_RANK: rows with equal keys share a number
    }

    /// <summary>One query level while binding names: its FROM sources and, when grouped, its GROUP BY keys.</summary>
    sealed class Scope
    {
        public Scope Parent;
        public List<Source> Sources = new();
        public int Width;
        public bool Grouped, InAgg, Correlated;
        public string Clause = "select list";
        public List<Expr> Keys = new();
        public List<string> KeyTexts = new();
        public List<int> KeySlots = new();
        public List<WindowDef> Windows = new();
    }

    /// <summary>Finds aggregate calls of one query level (not inside subqueries).</summary>
    sealed class AggFinder : TSqlFragmentVisitor
    {
        public bool Found;
        public override void ExplicitVisit(ScalarSubquery node) { }
        public override void ExplicitVisit(FunctionCall node)
        {
            if (node.CallTarget == null && node.OverClause == null && Compiler.IsAggregate(node.FunctionName.Value)) Found = true;
            base.ExplicitVisit(node);
        }
    }

    /// <summary>Binds and compiles T-SQL into closures. One compiler per batch (its variables are the batch's).</summary>
    sealed partial class Compiler
    {
        readonly Database db;
        readonly Dictionary<string, Variable> vars;
        public Compiler(Database database, Dictionary<string, Variable> variables) { db = database; vars = variables; }

        static readonly object One = 1, Zero = 0;
        static object Bool(bool b) => b ? Val.True : Val.False;
        static Expr Lit(object v, SqlType t) => new(t, _ => v);

        public static SqlServerError NotSupported(TSqlFragment f) =>
            new(50000, $"The SQL Server stand-in does not support {f.GetType().Name} (near line {f.StartLine}).");

        /// <summary>A fragment's tokens, normalized, to match an expression with a GROUP BY expression.</summary>
        static string Text(TSqlFragment f)
        {
            var sb = new StringBuilder();
            for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++)
            {
                var t = f.ScriptTokenStream[i];
                if (t.TokenType is TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment) continue;
                sb.Append((t.TokenType == TSqlTokenType.QuotedIdentifier ? t.Text.Trim('[', ']', '"') : t.Text).ToLowerInvariant()).Append(' ');
            }
            return sb.ToString();
        }

        public static bool IsAggregate(string name) =>
            name.ToLowerInvariant() is "sum" or "count" or "min" or "max" or "grouping";

        Variable Var(string name)
        {
            if (vars.TryGetValue(name, out var v)) return v;
            throw new SqlServerError(137, $"Must declare the scalar variable \"{name}\".");
        }

        void MarkVolatile(Scope sc) { for (; sc != null; sc = sc.Parent) sc.Correlated = true; }

        /// <summary>Converts a value of one type to another; identity when no conversion is needed.</summary>
        static Func<object, object> Converter(SqlType from, SqlType to)
        {
            if (to.Kind == TypeKind.Null || (from.Kind == to.Kind && to.Kind != TypeKind.Decimal && !(to.IsString && to.Length > 0)))
                return v => v;
            return v => Val.To(v, to, from);
        }

        // ---------------------------------------------------------------- columns

        /// <summary>Resolves a column name through the scopes, innermost first.</summary>
        bool Resolve(ColumnReferenceExpression c, Scope sc, out int depth, out int slot, out SqlType type, out Source src)
        {
            var ids = c.MultiPartIdentifier.Identifiers;
            string col = ids[^1].Value, qual = ids.Count > 1 ? ids[^2].Value : null;
            depth = 0;
            for (var s = sc; s != null; s = s.Parent, depth++)
            {
                src = null; slot = -1;
                foreach (var x in s.Sources)
                {
                    if (qual != null && !x.Name.Equals(qual, StringComparison.OrdinalIgnoreCase)) continue;
                    int i = x.Find(col);
                    if (qual != null && i < 0) throw new SqlServerError(207, $"Invalid column name '{col}'.");
                    if (i < 0) continue;
                    if (src != null) throw new SqlServerError(209, $"Ambiguous column name '{col}'.");
                    src = x; slot = x.Offset + i;
                }
                if (src != null) { type = src.Types[slot - src.Offset]; return true; }
            }
            if (qual == null) throw new SqlServerError(207, $"Invalid column name '{col}'.");
            throw new SqlServerError(4104, $"The multi-part identifier \"{string.Join(".", ids.Select(i => i.Value))}\" could not be bound.");
        }

        Expr Column(ColumnReferenceExpression c, Scope sc)
        {
            if (c.ColumnType != ColumnType.Regular) throw NotSupported(c);
            Resolve(c, sc, out int depth, out int slot, out var type, out var src);
            var s = sc;
            for (int i = 0; i < depth; i++) { s.Correlated = true; s = s.Parent; }
            if (s.Grouped && !s.InAgg)
            {
                int k = s.KeySlots.IndexOf(slot);
                if (k < 0)
                    throw new SqlServerError(8120, $"Column '{src.Name}.{src.Cols[slot - src.Offset]}' is invalid in the {s.Clause} because it is not contained in either an aggregate function or the GROUP BY clause.");
                int d = depth;
                return new Expr(type, f => f.Up(d).Keys[k]);
            }
            int dd = depth;
            return dd == 0 ? new Expr(type, f => f.Row[slot]) : new Expr(type, f => f.Up(dd).Row[slot]);
        }

        // ---------------------------------------------------------------- scalar expressions

        public Expr Expr(ScalarExpression e, Scope sc)
        {
            if (sc != null && sc.Grouped && !sc.InAgg && sc.KeyTexts.Count > 0 && e is not Literal && e is not ColumnReferenceExpression)
            {
                int k = sc.KeyTexts.IndexOf(Text(e));
                if (k >= 0) { var t = sc.Keys[k].Type; return new Expr(t, f => f.Keys[k]); }
            }
            switch (e)
            {
                case ParenthesisExpression p: return Expr(p.Expression, sc);
                case IntegerLiteral il:
                    {
                        var v = decimal.Parse(il.Value, CultureInfo.InvariantCulture);
                        if (v <= int.MaxValue) return Lit((int)v, new SqlType(TypeKind.Int, 0, Math.Max(1, il.Value.TrimStart('0').Length))); // a literal meets decimals as decimal(digits,0)
                        // An integer literal above the int range is typed bigint here, while SQL
                        // Server types it as numeric with its digit count, so 3000000000 is
                        // numeric(10,0) there.
                        if (v <= long.MaxValue) return Lit((long)v, SqlType.BigInt);
                        return Lit(v, SqlType.Dec(il.Value.Length, 0));
                    }
                case NumericLiteral nl:
                    {
                        var v = decimal.Parse(nl.Value, CultureInfo.InvariantCulture);
                        int dot = nl.Value.IndexOf('.'), s = dot < 0 ? 0 : nl.Value.Length - dot - 1;
                        int p = Math.Max(nl.Value.TrimStart('0', '.').Replace(".", "").Length, s);
                        return Lit(v, SqlType.Dec(Math.Max(p, 1), s));
                    }
                case RealLiteral rl: return Lit(double.Parse(rl.Value, CultureInfo.InvariantCulture), SqlType.Float);
                // A money literal such as $1.5 becomes decimal(19,4) here, while SQL Server gives
                // it the money type.
                case MoneyLiteral ml: return Lit(Val.Rescale(decimal.Parse(ml.Value.TrimStart('$'), CultureInfo.InvariantCulture), 4), SqlType.Dec(19, 4));
                case StringLiteral sl: return Lit(sl.Value, SqlType.Str(sl.IsNational, Math.Max(1, sl.Value.Length)));
                case NullLiteral: return Lit(null, SqlType.Null);
                case VariableReference vr:
                    {
                        var v = Var(vr.Name);
                        MarkVolatile(sc);
                        return new Expr(v.Type, _ => v.Value);
                    }
                case ColumnReferenceExpression cr: return Column(cr, sc);
                case UnaryExpression u:
                    {
                        var a = Expr(u.Expression, sc);
                        if (u.UnaryExpressionType == UnaryExpressionType.Positive) return a;
                        if (u.UnaryExpressionType != UnaryExpressionType.Negative) throw NotSupported(u);
                        if (!a.Type.IsNumeric || a.Type.Kind == TypeKind.Bit) return Arith(BinaryExpressionType.Subtract, Lit(0, SqlType.Int), a);
                        return new Expr(a.Type, f => a.Eval(f) switch
                        {
                            null => null, int i => i == int.MinValue ? throw new SqlServerError(8115, "Arithmetic overflow error converting expression to data type int.") : -i,
                            long l => -l, decimal d => -d, double x => -x, var o => o
                        });
                    }
                case BinaryExpression b: return Arith(b.BinaryExpressionType, Expr(b.FirstExpression, sc), Expr(b.SecondExpression, sc));
                case SearchedCaseExpression sc1:
                    return Case(sc1.WhenClauses.Select(w => (Cond(w.WhenExpression, sc), Expr(w.ThenExpression, sc))).ToList(),
                        sc1.ElseExpression == null ? null : Expr(sc1.ElseExpression, sc));
                case SimpleCaseExpression sc2:
                    {
                        var input = Expr(sc2.InputExpression, sc);
                        return Case(sc2.WhenClauses.Select(w => (Compare(BooleanComparisonType.Equals, input, Expr(w.WhenExpression, sc)), Expr(w.ThenExpression, sc))).ToList(),
                            sc2.ElseExpression == null ? null : Expr(sc2.ElseExpression, sc));
                    }
                case ConvertCall cc: return Convert(SqlType.From(cc.DataType, true), Expr(cc.Parameter, sc), cc.Style == null ? null : Expr(cc.Style, sc));
                case LeftFunctionCall lf: return Builtin("left", lf.Parameters.Select(x => Expr(x, sc)).ToList());
                case FunctionCall fc: return Call(fc, sc);
                case ScalarSubquery sq:
                    {
                        var run = Subquery(sq.QueryExpression, sc, out var plan);
                        if (plan.Names.Count != 1)
                            throw new SqlServerError(116, "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.");
                        return new Expr(plan.Types[0], f =>
                        {
                            var rows = run(f);
                            if (rows.Count > 1)
                                throw new SqlServerError(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                            return rows.Count == 0 ? null : rows[0][0];
                        });
                    }
            }
            // Expressions not matched above, among them CAST, COALESCE, NULLIF and IIF, fail here
            // with error 50000, where SQL Server evaluates them.
            throw NotSupported(e);
        }

        /// <summary>Compiles a subquery; an uncorrelated one runs once per statement execution.</summary>
        Func<Frame, List<object[]>> Subquery(QueryExpression q, Scope sc, out QueryPlan plan)
        {
            var p = plan = Query(q, sc, false);
            if (p.Correlated) return f => p.Run(f);
            long gen = -1;
            List<object[]> cache = null;
            return f =>
            {
                if (gen != Database.Generation) { cache = p.Run(f); gen = Database.Generation; }
                return cache;
            };
        }

        Expr Case(List<(Expr cond, Expr val)> whens, Expr other)
        {
            var t = whens.Select(w => w.val.Type).Aggregate(other?.Type ?? SqlType.Null, SqlType.Unify);
            var conv = whens.Select(w => Converter(w.val.Type, t)).ToArray();
            var oconv = other == null ? null : Converter(other.Type, t);
            return new Expr(t, f =>
            {
                for (int i = 0; i < whens.Count; i++)
                    if (whens[i].cond.Eval(f) is true) return conv[i](whens[i].val.Eval(f));
                return other == null ? null : oconv(other.Eval(f));
            });
        }

        /// <summary>ISNULL: the first non-null argument, converted to the type given.</summary>
        static Expr Coalesce(List<Expr> args, SqlType t)
        {
            var conv = args.Select(a => Converter(a.Type, t)).ToArray();
            return new Expr(t, f =>
            {
                for (int i = 0; i < args.Count; i++) { var v = args[i].Eval(f); if (v != null) return conv[i](v); }
                return null;
            });
        }

        static Expr Convert(SqlType t, Expr a, Expr style)
        {
            return new Expr(t, f =>
            {
                var v = a.Eval(f);
                if (v is DateTime d && t.IsString)
                {
                    var s = Val.DateStr(d, style == null ? 0 : System.Convert.ToInt32(style.Eval(f)));
                    return t.Length > 0 && s.Length > t.Length ? s.Substring(0, t.Length) : s;
                }
                // The style is used only when a date is written as a string. When a string is
                // converted to a date the style is not passed on, whereas SQL Server reads the
                // string according to that style.
                return Val.To(v, t, a.Type);
            });
        }

        // ---------------------------------------------------------------- arithmetic

        /// <summary>The type an operand is converted to before an operation of type t: strings take the other side's type.</summary>
        static SqlType OperandType(SqlType own, SqlType t) =>
            own.IsString || own.Kind == TypeKind.Null ? t : t.Kind == TypeKind.Decimal ? own.AsDecimal() : t;

        static SqlType DecResult(BinaryExpressionType op, SqlType a, SqlType b)
        {
            int p1 = a.Precision, s1 = a.Scale, p2 = b.Precision, s2 = b.Scale, p, s;
            switch (op)
            {
                case BinaryExpressionType.Multiply: p = p1 + p2 + 1; s = s1 + s2; break;
                case BinaryExpressionType.Divide: s = Math.Max(6, s1 + p2 + 1); p = p1 - s1 + s2 + s; break;
                case BinaryExpressionType.Modulo: s = Math.Max(s1, s2); p = Math.Min(p1 - s1, p2 - s2) + s; break;
                default: s = Math.Max(s1, s2); p = Math.Max(p1 - s1, p2 - s2) + s + 1; break;
            }
            if (p > 38)
            {
                int intDigits = p - s;
                s = op is BinaryExpressionType.Multiply or BinaryExpressionType.Divide
                    ? Math.Max(Math.Min(s, 38 - intDigits), Math.Min(s, 6)) : Math.Min(s, 38 - Math.Min(intDigits, 38));
                p = 38;
            }
            return SqlType.Dec(p, s);
        }

        Expr Arith(BinaryExpressionType op, Expr a, Expr b)
        {
            SqlType ta = a.Type, tb = b.Type;
            bool sa = ta.IsString || ta.Kind == TypeKind.Null, sb = tb.IsString || tb.Kind == TypeKind.Null;
            if (op == BinaryExpressionType.Add && sa && sb && (ta.IsString || tb.IsString))
            {
                int len = ta.Length < 0 || tb.Length < 0 || ta.Length + tb.Length > 8000 ? -1 : ta.Length + tb.Length;
                var rt = SqlType.Str(ta.Kind == TypeKind.NVarChar || tb.Kind == TypeKind.NVarChar, len);
                return new Expr(rt, f =>
                {
                    var x = a.Eval(f); if (x == null) return null;
                    var y = b.Eval(f); if (y == null) return null;
                    return (string)x + (string)y;
                });
            }
            var t = ta.Kind >= tb.Kind ? ta : tb;
            if (t.Kind is TypeKind.Null or TypeKind.Bit or TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int) t = SqlType.Int;
            if (t.IsString) throw NotSupportedOp(op, ta, tb);
            SqlType oa = OperandType(ta, t), ob = OperandType(tb, t);
            var ca = Converter(ta, oa); var cb = Converter(tb, ob);
            SqlType rtype = t.Kind == TypeKind.Decimal ? DecResult(op, oa, ob) : t;
            if (t.Kind == TypeKind.DateTime && op is not (BinaryExpressionType.Add or BinaryExpressionType.Subtract)) throw NotSupportedOp(op, ta, tb);
            Func<object, object, object> fn = t.Kind switch
            {
                TypeKind.Int => (x, y) => IntegerOp(op, (int)x, (int)y, "int"),
                TypeKind.BigInt => (x, y) => IntegerOp(op, (long)x, (long)y, "bigint"),
                TypeKind.Float => (x, y) => FloatOp(op, (double)x, (double)y),
                TypeKind.DateTime => (x, y) =>
                {
                    double dx = ((DateTime)x - Val.Base).TotalDays, dy = ((DateTime)y - Val.Base).TotalDays;
                    return Val.RoundDt(Val.Base.AddDays(op == BinaryExpressionType.Add ? dx + dy : dx - dy));
                },
                _ => (x, y) => DecOp(op, (decimal)x, (decimal)y, rtype)
            };
            return new Expr(rtype, f =>
            {
                var x = a.Eval(f); if (x == null) return null;
                var y = b.Eval(f); if (y == null) return null;
                return fn(ca(x), cb(y));
            });
        }

        static SqlServerError NotSupportedOp(BinaryExpressionType op, SqlType a, SqlType b) =>
            new(402, $"The data types {a.Name} and {b.Name} are incompatible in the {op.ToString().ToLowerInvariant()} operator.");

        static readonly SqlServerError DivZero = new(8134, "Divide by zero error encountered.");

        /// <summary>Integer arithmetic with SQL Server's overflow and divide-by-zero errors; type is the SQL type's name.</summary>
        static object IntegerOp<T>(BinaryExpressionType op, T x, T y, string type) where T : System.Numerics.IBinaryInteger<T>
        {
            try
            {
                return op switch
                {
                    BinaryExpressionType.Add => checked(x + y), BinaryExpressionType.Subtract => checked(x - y),
                    BinaryExpressionType.Multiply => checked(x * y),
                    BinaryExpressionType.Divide => T.IsZero(y) ? throw Fresh(DivZero) : checked(x / y),
                    BinaryExpressionType.Modulo => T.IsZero(y) ? throw Fresh(DivZero) : x % y,
                    BinaryExpressionType.BitwiseAnd => x & y, BinaryExpressionType.BitwiseOr => x | y, _ => x ^ y
                };
            }
            catch (OverflowException) { throw new SqlServerError(8115, $"Arithmetic overflow error converting expression to data type {type}."); }
        }

        /// <summary>
        /// A float result that overflows comes out as infinity here with no error, where SQL Server
        /// raises an arithmetic overflow error.
        /// </summary>
        static object FloatOp(BinaryExpressionType op, double x, double y) => op switch
        {
            BinaryExpressionType.Add => x + y, BinaryExpressionType.Subtract => x - y, BinaryExpressionType.Multiply => x * y,
            BinaryExpressionType.Divide => y == 0 ? throw Fresh(DivZero) : x / y,
            BinaryExpressionType.Modulo => y == 0 ? throw Fresh(DivZero) : x % y,
            _ => throw new SqlServerError(402, "The data types float and float are incompatible in the bitwise operator.")
        };

        static object DecOp(BinaryExpressionType op, decimal x, decimal y, SqlType rt)
        {
            try
            {
                // System.Decimal holds 28 to 29 significant digits, fewer than decimal(38,s).
                // Large results therefore raise 8115 here or lose low digits, where SQL Server
                // would store them.
                decimal r = op switch
                {
                    BinaryExpressionType.Add => x + y, BinaryExpressionType.Subtract => x - y, BinaryExpressionType.Multiply => x * y,
                    BinaryExpressionType.Divide => y == 0 ? throw Fresh(DivZero) : x / y,
                    BinaryExpressionType.Modulo => y == 0 ? throw Fresh(DivZero) : x % y,
                    _ => throw new SqlServerError(402, "The data types numeric and numeric are incompatible in the bitwise operator.")
                };
                return Val.Rescale(r, rt.Scale);
            }
            catch (OverflowException) { throw new SqlServerError(8115, "Arithmetic overflow error converting expression to data type numeric."); }
        }

        static SqlServerError Fresh(SqlServerError e) => new(e.Number, e.Message);

        // ---------------------------------------------------------------- conditions

        static SqlType CmpType(SqlType a, SqlType b)
        {
            if ((a.IsString || a.Kind == TypeKind.Null) && (b.IsString || b.Kind == TypeKind.Null)) return SqlType.NVarCharMax;
            return a.Kind >= b.Kind ? a : b;
        }

        Expr Compare(BooleanComparisonType op, Expr a, Expr b)
        {
            var t = CmpType(a.Type, b.Type);
            var ca = Converter(a.Type, OperandType(a.Type, t)); var cb = Converter(b.Type, OperandType(b.Type, t));
            Func<int, bool> test = op switch
            {
                BooleanComparisonType.Equals => c => c == 0,
                BooleanComparisonType.GreaterThan => c => c > 0,
                BooleanComparisonType.NotLessThan or BooleanComparisonType.GreaterThanOrEqualTo => c => c >= 0,
                BooleanComparisonType.LessThan => c => c < 0,
                BooleanComparisonType.NotGreaterThan or BooleanComparisonType.LessThanOrEqualTo => c => c <= 0,
                BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => c => c != 0,
                _ => throw new SqlServerError(50000, $"The SQL Server stand-in does not support the comparison {op}.")
            };
            return new Expr(SqlType.Bit, f =>
            {
                var x = a.Eval(f); if (x == null) return null;
                var y = b.Eval(f); if (y == null) return null;
                return Bool(test(Val.Cmp(ca(x), cb(y))));
            });
        }

        public Expr Cond(BooleanExpression e, Scope sc)
        {
            switch (e)
            {
                case BooleanParenthesisExpression p: return Cond(p.Expression, sc);
                case BooleanComparisonExpression c: return Compare(c.ComparisonType, Expr(c.FirstExpression, sc), Expr(c.SecondExpression, sc));
                case BooleanBinaryExpression bb:
                    {
                        var a = Cond(bb.FirstExpression, sc); var b = Cond(bb.SecondExpression, sc);
                        if (bb.BinaryExpressionType == BooleanBinaryExpressionType.And)
                            return new Expr(SqlType.Bit, f =>
                            {
                                var x = a.Eval(f); if (x is false) return Val.False;
                                var y = b.Eval(f); if (y is false) return Val.False;
                                return x == null || y == null ? null : Val.True;
                            });
                        return new Expr(SqlType.Bit, f =>
                        {
                            var x = a.Eval(f); if (x is true) return Val.True;
                            var y = b.Eval(f); if (y is true) return Val.True;
                            return x == null || y == null ? null : Val.False;
                        });
                    }
                case BooleanNotExpression n:
                    {
                        var a = Cond(n.Expression, sc);
                        return new Expr(SqlType.Bit, f => a.Eval(f) is bool b ? Bool(!b) : null);
                    }
                case BooleanIsNullExpression isn:
                    {
                        var a = Expr(isn.Expression, sc); bool not = isn.IsNot;
                        return new Expr(SqlType.Bit, f => Bool((a.Eval(f) == null) != not));
                    }
                case BooleanTernaryExpression bt:
                    {
                        var v = Expr(bt.FirstExpression, sc);
                        var ge = Compare(BooleanComparisonType.GreaterThanOrEqualTo, v, Expr(bt.SecondExpression, sc));
                        var le = Compare(BooleanComparisonType.LessThanOrEqualTo, v, Expr(bt.ThirdExpression, sc));
                        bool not = bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween;
                        return new Expr(SqlType.Bit, f =>
                        {
                            var x = ge.Eval(f); var y = x is false ? Val.False : le.Eval(f);
                            object r = x is false || y is false ? Val.False : x == null || y == null ? null : Val.True;
                            return r is bool b && not ? Bool(!b) : r;
                        });
                    }
                case InPredicate ip: return In(ip, sc);
                case ExistsPredicate ex:
                    {
                        var run = Subquery(ex.Subquery.QueryExpression, sc, out _);
                        return new Expr(SqlType.Bit, f => Bool(run(f).Count > 0));
                    }
            }
            throw NotSupported(e);
        }

        Expr In(InPredicate ip, Scope sc)
        {
            var a = Expr(ip.Expression, sc);
            bool not = ip.NotDefined;
            if (ip.Subquery != null)
            {
                var run = Subquery(ip.Subquery.QueryExpression, sc, out var plan);
                if (plan.Names.Count != 1)
                    throw new SqlServerError(116, "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.");
                var t = CmpType(a.Type, plan.Types[0]);
                var ca = Converter(a.Type, OperandType(a.Type, t)); var cb = Converter(plan.Types[0], OperandType(plan.Types[0], t));
                return new Expr(SqlType.Bit, f =>
                {
                    var x = a.Eval(f);
                    var rows = run(f);
                    if (rows.Count == 0) return Bool(not);
                    if (x == null) return null;
                    x = ca(x);
                    bool sawNull = false;
                    foreach (var r in rows)
                    {
                        if (r[0] == null) { sawNull = true; continue; }
                        if (Val.Cmp(x, cb(r[0])) == 0) return Bool(!not);
                    }
                    return sawNull ? null : Bool(not);
                });
            }
            var tests = ip.Values.Select(v => Compare(BooleanComparisonType.Equals, a, Expr(v, sc))).ToList();
            return new Expr(SqlType.Bit, f =>
            {
                bool sawNull = false;
                foreach (var t in tests)
                {
                    var r = t.Eval(f);
                    if (r is true) return Bool(!not);
                    if (r == null) sawNull = true;
                }
                return sawNull ? null : Bool(not);
            });
        }

        // ---------------------------------------------------------------- function calls

        Expr Call(FunctionCall fc, Scope sc)
        {
            var name = fc.FunctionName.Value.ToLowerInvariant();
            if (fc.CallTarget != null)
            {
                var target = (fc.CallTarget as MultiPartIdentifierCallTarget)?.MultiPartIdentifier.Identifiers.Select(i => i.Value);
                var full = string.Join(".", (target ?? Enumerable.Empty<string>()).Append(fc.FunctionName.Value));
                // Only the function's own name is looked up and the schema before it is not
                // checked, so x.f finds a function created as dbo.f here, unlike SQL Server.
                if (!db.Functions.TryGetValue(fc.FunctionName.Value, out var fd))
                    throw new SqlServerError(4121, $"Cannot find either column \"{target?.FirstOrDefault()}\" or the user-defined function or aggregate \"{full}\", or the name is ambiguous.");
                return UserCall(fd, fc.Parameters.Select(p => Expr(p, sc)).ToList());
            }
            if (fc.OverClause != null)
            {
                // Only ROW_NUMBER and DENSE_RANK with an ORDER BY are compiled. RANK, LAG,
                // aggregates with OVER and any PARTITION BY end in error 50000 here, though SQL
                // Server supports them.
                if (name != "row_number" && name != "dense_rank") throw NotSupported(fc);
                if (sc == null) throw new SqlServerError(4108, "Windowed functions can only appear in the SELECT or ORDER BY clauses.");
                var w = new WindowDef { Dense = name == "dense_rank" };
                if (fc.OverClause.Partitions.Count > 0) throw NotSupported(fc.OverClause);
                if (fc.OverClause.OrderByClause == null)
                    throw new SqlServerError(4112, "The function 'ROW_NUMBER' must have an OVER clause with ORDER BY.");
                foreach (var o in fc.OverClause.OrderByClause.OrderByElements)
                    w.Order.Add((Expr(o.Expression, sc), o.SortOrder == SortOrder.Descending));
                int idx = sc.Windows.Count;
                sc.Windows.Add(w);
                return new Expr(SqlType.BigInt, f => f.Win[idx]);
            }
            if (IsAggregate(name)) return Aggregate(name, fc, sc);
            if (name == "datediff")
            {
                if (fc.Parameters.Count != 3) throw new SqlServerError(174, "The datediff function requires 3 argument(s).");
                var part = fc.Parameters[0] is IdentifierLiteral idl ? idl.Value.ToLowerInvariant()
                    : (fc.Parameters[0] as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers[0].Value.ToLowerInvariant();
                var args = fc.Parameters.Skip(1).Select(p => Expr(p, sc)).ToList();
                return DateDiff(part, args);
            }
            return Builtin(name, fc.Parameters.Select(p => Expr(p, sc)).ToList());
        }

        Expr Aggregate(string name, FunctionCall fc, Scope sc)
        {
            if (sc == null || !sc.Grouped || sc.InAgg)
                throw sc != null && sc.InAgg
                    ? new SqlServerError(130, "Cannot perform an aggregate function on an expression containing an aggregate or a subquery.")
                    : new SqlServerError(147, "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list, and the column being aggregated is an outer reference.");
            if (fc.Parameters.Count != 1) throw new SqlServerError(174, $"The {name} function requires 1 argument(s).");
            if (name == "grouping")
            {
                int k = -1;
                if (fc.Parameters[0] is ColumnReferenceExpression gc)
                {
                    Resolve(gc, sc, out int d, out int slot, out _, out _);
                    if (d == 0) k = sc.KeySlots.IndexOf(slot);
                }
                else k = sc.KeyTexts.IndexOf(Text(fc.Parameters[0]));
                if (k < 0) throw new SqlServerError(8161, "Argument 1 of the GROUPING function does not match any of the expressions in the GROUP BY clause.");
                return new Expr(SqlType.TinyInt, f => f.Rolled[k] ? One : Zero);
            }
            bool star = fc.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard };
            bool distinct = fc.UniqueRowFilter == UniqueRowFilter.Distinct;
            sc.InAgg = true;
            var arg = star ? null : Expr(fc.Parameters[0], sc);
            sc.InAgg = false;
            var at = arg?.Type ?? SqlType.Int;
            if (name == "sum" && (at.IsString || at.Kind is TypeKind.DateTime or TypeKind.Bit))
                throw new SqlServerError(8117, $"Operand data type {at.Name} is invalid for {name} operator.");
            SqlType rt = name switch
            {
                "count" => SqlType.Int,
                "sum" => at.Kind == TypeKind.Decimal ? SqlType.Dec(38, at.Scale) : at.Kind == TypeKind.Float || at.Kind == TypeKind.BigInt ? at : SqlType.Int,
                _ => at.Kind == TypeKind.Null ? SqlType.Int : at
            };
            return new Expr(rt, f =>
            {
                var vals = new List<object>();
                foreach (var row in f.Rows)
                {
                    var v = star ? One : arg.Eval(new Frame(row, f.Parent));
                    if (v != null) vals.Add(v);
                }
                if (distinct) vals = vals.Distinct(new ValueComparer()).ToList();
                switch (name)
                {
                    case "count": return vals.Count;
                    case "min": return vals.Count == 0 ? null : vals.Aggregate((x, y) => Val.Cmp(x, y) <= 0 ? x : y);
                    case "max": return vals.Count == 0 ? null : vals.Aggregate((x, y) => Val.Cmp(x, y) >= 0 ? x : y);
                }
                if (vals.Count == 0) return null;
                if (rt.Kind == TypeKind.Float) return vals.Sum(v => (double)v);
                try
                {
                    decimal sum = 0;
                    foreach (var v in vals) sum += System.Convert.ToDecimal(v);
                    return Val.To(sum, rt, SqlType.Dec(38, rt.Scale));
                }
                catch (OverflowException) { throw new SqlServerError(8115, $"Arithmetic overflow error converting expression to data type {rt.Name}."); }
            });
        }

        sealed class ValueComparer : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => Val.Cmp(a, b) == 0;
            public int GetHashCode(object o) => RowComparer.Instance.GetHashCode(new[] { o });
        }

        Expr DateDiff(string part, List<Expr> args)
        {
            part = part switch
            {
                "yy" or "yyyy" or "year" => "year", "qq" or "q" or "quarter" => "quarter", "mm" or "m" or "month" => "month",
                "dd" or "d" or "day" or "dy" or "y" or "dayofyear" => "day", "wk" or "ww" or "week" => "week",
                "hh" or "hour" => "hour", "mi" or "n" or "minute" => "minute", "ss" or "s" or "second" => "second",
                "ms" or "millisecond" => "millisecond",
                _ => throw new SqlServerError(155, $"'{part}' is not a recognized datediff option.")
            };
            Func<object, DateTime> D = v => (DateTime)Val.To(v, SqlType.DateTime);
            return new Expr(SqlType.Int, f =>
            {
                var x = args[0].Eval(f); var y = args[1].Eval(f);
                if (x == null || y == null) return null;
                DateTime a = D(x), b = D(y);
                long r = part switch
                {
                    "year" => b.Year - a.Year,
                    "quarter" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3,
                    "month" => (b.Year - a.Year) * 12 + b.Month - a.Month,
                    "day" => (long)(b.Date - a.Date).TotalDays,
                    "week" => ((long)(b.Date - a.Date).TotalDays + (int)a.DayOfWeek - (int)b.DayOfWeek) / 7,
                    "hour" => b.Ticks / TimeSpan.TicksPerHour - a.Ticks / TimeSpan.TicksPerHour,
                    "minute" => b.Ticks / TimeSpan.TicksPerMinute - a.Ticks / TimeSpan.TicksPerMinute,
                    "second" => b.Ticks / TimeSpan.TicksPerSecond - a.Ticks / TimeSpan.TicksPerSecond,
                    _ => b.Ticks / TimeSpan.TicksPerMillisecond - a.Ticks / TimeSpan.TicksPerMillisecond
                };
                if (r > int.MaxValue || r < int.MinValue)
                    throw new SqlServerError(535, "The datediff function resulted in an overflow. The number of dateparts separating two date/time instances is too large. Try to use datediff with a less precise datepart.");
                return (int)r;
            });
        }

        /// <summary>Built-in scalar functions (NULL in, NULL out unless noted).</summary>
        Expr Builtin(string name, List<Expr> a)
        {
            int n = a.Count;
            void Args(params int[] counts)
            {
                if (!counts.Contains(n)) throw new SqlServerError(174, $"The {name} function requires {counts[0]} argument(s).");
            }
            Func<Frame, string> S(int i) => f => Val.Str(a[i].Eval(f));
            Func<Frame, int?> I(int i) => f => { var v = a[i].Eval(f); return v == null ? null : (int)Val.To(v, SqlType.Int, a[i].Type); };
            SqlType strType = n > 0 && a[0].Type.IsString ? a[0].Type : SqlType.Str(false, 8000);
            switch (name)
            {
                case "isnull":
                    Args(2);
                    return Coalesce(a, a[0].Type.Kind == TypeKind.Null ? a[1].Type : a[0].Type);
                case "getdate":
                    Args(0);
                    return new Expr(SqlType.DateTime, _ => Val.RoundDt(DateTime.Now));
                case "year": case "month": case "day":
                    Args(1);
                    return new Expr(SqlType.Int, f =>
                    {
                        var v = a[0].Eval(f); if (v == null) return null;
                        var d = (DateTime)Val.To(v, SqlType.DateTime, a[0].Type);
                        return name == "year" ? d.Year : name == "month" ? d.Month : d.Day;
                    });
                case "len":
                    {
                        Args(1);
                        var s = S(0);
                        return new Expr(SqlType.Int, f => s(f)?.TrimEnd(' ').Length);
                    }
                case "left":
                    {
                        Args(2);
                        var s = S(0); var k = I(1);
                        return new Expr(strType, f =>
                        {
                            var x = s(f); var m = k(f);
                            if (x == null || m == null) return null;
                            if (m < 0) throw new SqlServerError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
                            return x.Substring(0, Math.Min(m.Value, x.Length));
                        });
                    }
                case "substring":
                    {
                        Args(3);
                        var s = S(0); var st = I(1); var ln = I(2);
                        return new Expr(strType, f =>
                        {
                            var x = s(f); var b = st(f); var l = ln(f);
                            if (x == null || b == null || l == null) return null;
                            if (l < 0) throw new SqlServerError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
                            long from = Math.Max(b.Value, 1), to = Math.Min((long)b.Value + l.Value, x.Length + 1);
                            return to <= from ? "" : x.Substring((int)from - 1, (int)(to - from));
                        });
                    }
                case "abs":
                    {
                        Args(1);
                        var t = a[0].Type.IsString ? SqlType.Float : a[0].Type;
                        var c = Converter(a[0].Type, t);
                        return new Expr(t, f =>
                        {
                            var v = a[0].Eval(f);
                            return c(v) switch
                            {
                                null => null, int i => i == int.MinValue ? throw new SqlServerError(8115, "Arithmetic overflow error converting expression to data type int.") : Math.Abs(i),
                                long l => Math.Abs(l), decimal d => Math.Abs(d), double x => Math.Abs(x), var o => o
                            };
                        });
                    }
            }
            // Any other name ends here as error 195, among them AVG, which the aggregate list
            // lacks, and UPPER, REPLACE or CHARINDEX, all of which SQL Server has built in.
            throw new SqlServerError(195, $"'{name}' is not a recognized built-in function name.");
        }

        /// <summary>A call of one of the database's scalar functions: its body runs with its own variables.</summary>
        Expr UserCall(FunctionDef fd, List<Expr> args)
        {
            if (args.Count < fd.Params.Count)
                throw new SqlServerError(313, $"An insufficient number of arguments were supplied for the procedure or function dbo.{fd.Name}.");
            if (args.Count > fd.Params.Count)
                throw new SqlServerError(8144, $"Procedure or function {fd.Name} has too many arguments specified.");
            var database = db;
            return new Expr(fd.Returns, f =>
            {
                var locals = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < args.Count; i++)
                    locals[fd.Params[i].Name] = new Variable { Name = fd.Params[i].Name, Type = fd.Params[i].Type, Value = Val.To(args[i].Eval(f), fd.Params[i].Type, args[i].Type) };
                // Each call compiles the body afresh and runs it with no nesting limit; SQL Server
                // stops a chain of calls deeper than 32 levels with error 217.
                var c = new Compiler(database, locals);
                var body = fd.Body.Select(c.Statement).ToList();
                // With no session, an INSERT, UPDATE or DELETE on a table in the body runs here
                // with no undo entry and no row count, whereas SQL Server rejects such side
                // effects inside a function.
                var x = new Exec(null, null);
                foreach (var st in body) { st.Run(x); if (x.Returned) break; }
                return Val.To(x.ReturnValue, fd.Returns);
            });
        }
    }
}
