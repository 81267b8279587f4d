// Stand-in for Microsoft SQL Server (see ../../README.md): not the real server. The T-SQL engine: an in-memory
// database, sessions with per-session undo logs for transactions, and the statements the project's SQL uses.
// Batches are parsed by Microsoft.SqlServer.TransactSql.ScriptDom and compiled whole before they run, as SQL Server
// does (a statement naming a table that does not exist yet is compiled when it runs).
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>The in-memory database: tables and scalar functions, for the life of the process.</summary>
    public sealed class Database
    {
        /// <summary>The database name SQL Server puts in some messages (e.g. NULL into a NOT NULL column).</summary>
        public string Name { get; set; } = "master";

        internal static long Generation;   // counts statement executions; uncorrelated subqueries cache per statement
        internal readonly Dictionary<string, Table> Tables = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, FunctionDef> Functions = new(StringComparer.OrdinalIgnoreCase);

        public Database() { }

        public Session OpenSession() => new(this);

        /// <summary>Runs a script whose batches are separated by GO lines; throws the first error.</summary>
        public void RunScript(string text)
        {
            var s = OpenSession();
            foreach (var batch in Regex.Split(text, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(batch)) continue;
                var r = s.Execute(batch, null);
                if (r.Error != null) { s.Close(); throw r.Error; }
            }
            s.Close();
        }

        internal Table Find(string name) => Tables.TryGetValue(name, out var t) ? t : null;
    }

    /// <summary>One connection's state: SET NOCOUNT, and the undo log of its open transaction.</summary>
    public sealed class Session
    {
        readonly Database db;
        internal bool NoCount;
        /// <summary>
        /// Writes from every session go straight into the shared Table.Rows, so all sessions see
        /// them at once; in a transaction this list holds closures that undo them, which Rollback
        /// replays newest first. SQL Server would instead lock the changed rows until commit, so
        /// that other sessions under its default isolation wait rather than read them.
        /// </summary>
        internal readonly List<Action> Undo = new();

        internal Session(Database database) { db = database; }

        public bool InTransaction { get; private set; }

        public BatchResult Execute(string sql, IList<SqlParam> parameters)
        {
            var result = new BatchResult();
            try
            {
                var vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                if (parameters != null)
                    foreach (var p in parameters)
                        vars[p.Name] = new Variable { Name = p.Name, Type = SqlType.OfValue(p.Value), Value = p.Value is DateTime d ? Val.RoundDt(d) : p.Value };
                RunBatch(sql, vars, result.Results);
            }
            catch (SqlServerError e) { result.Error = e; }
            catch (Exception e) { result.Error = new SqlServerError(50000, "The SQL Server stand-in failed: " + e.Message); }
            return result;
        }

        internal void RunBatch(string sql, Dictionary<string, Variable> vars, List<StatementResult> results)
        {
            var script = Parse(sql);
            var c = new Compiler(db, vars);
            var stmts = script.Batches.SelectMany(b => b.Statements).Select(c.Statement).ToList();
            var x = new Exec(this, results);
            // Any error a statement throws ends the whole batch here, and Execute reports it with
            // the results gathered so far. SQL Server ends only the statement for many class 16
            // errors, such as 515 or 8152, and then runs the rest of the batch.
            foreach (var s in stmts) { s.Run(x); if (x.Returned) break; }
        }

        static TSqlScript Parse(string sql)
        {
            var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
            if (errors.Count == 0) return script;
            var e = errors[0];
            if (e.Number == 46030 && e.Offset < sql.Length)
                throw new SqlServerError(105, $"Unclosed quotation mark after the character string '{sql.Substring(e.Offset + 1)}'.");
            if (e.Message.StartsWith("Incorrect syntax near")) throw new SqlServerError(102, e.Message);
            var before = sql.Substring(0, Math.Min(e.Offset, sql.Length)).TrimEnd();
            var token = before.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            throw new SqlServerError(102, $"Incorrect syntax near '{token}'.");
        }

        public void BeginTransaction() => InTransaction = true;

        public void Commit() { Undo.Clear(); InTransaction = false; }

        public void Rollback()
        {
            for (int i = Undo.Count - 1; i >= 0; i--) Undo[i]();
            Undo.Clear();
            InTransaction = false;
        }

        public void Close() { if (InTransaction) Rollback(); }
    }

    sealed class Column
    {
        public string Name;
        public SqlType Type;
        public bool Nullable = true;
        public Expr Default;
    }

    sealed class Table
    {
        public string Name;
        public Database Db;
        public List<Column> Cols;
        public List<object[]> Rows = new();

        public int IndexOf(string c) => Cols.FindIndex(x => x.Name.Equals(c, StringComparison.OrdinalIgnoreCase));

        /// <summary>Converts a value for storing in a column, with the NULL and truncation checks.</summary>
        public object Store(int c, object v, SqlType from, string verb)
        {
            var col = Cols[c];
            if (v == null)
            {
                if (!col.Nullable)
                    throw new SqlServerError(515, $"Cannot insert the value NULL into column '{col.Name}', table '{Db.Name}.dbo.{Name}'; column does not allow nulls. {verb} fails.");
                return null;
            }
            if (!col.Type.IsString) return Val.To(v, col.Type, from);
            var s = (string)Val.To(v, SqlType.NVarCharMax, from);
            int len = col.Type.Length;
            if (len > 0 && Val.StoredLength(s, col.Type) > len)
            {
                if (Val.StoredLength(s.TrimEnd(' '), col.Type) > len) throw new SqlServerError(8152, "String or binary data would be truncated.");
                s = s.TrimEnd(' ');
            }
            return s;
        }
    }

    sealed class FunctionDef
    {
        public string Name;
        public List<(string Name, SqlType Type)> Params;
        public SqlType Returns;
        public IList<TSqlStatement> Body;
    }

    /// <summary>The running batch: where results go, the RETURN state, and the session whose undo log DML feeds.</summary>
    sealed class Exec
    {
        public readonly Session S;
        readonly List<StatementResult> results;
        public object ReturnValue;
        public bool Returned;
        public Exec(Session s, List<StatementResult> results) { S = s; this.results = results; }
        public List<StatementResult> Results => results;
        public bool NoCount => S == null || S.NoCount;
        public void Add(StatementResult r) => results?.Add(r);
        public void Done() => Add(new StatementResult());
        public void Count(int n) => Add(new StatementResult { RowCount = NoCount ? null : n });
        public void Log(Action undo) { if (S != null && S.InTransaction) S.Undo.Add(undo); }
    }

    abstract class Stmt
    {
        public abstract void Run(Exec x);
    }

    sealed class Act : Stmt
    {
        readonly Action<Exec> a;
        public Act(Action<Exec> action) { a = action; }
        public override void Run(Exec x) { Database.Generation++; a(x); }
    }

    sealed class Block : Stmt
    {
        readonly List<Stmt> list;
        public Block(List<Stmt> statements) { list = statements; }
        public override void Run(Exec x) { foreach (var s in list) { s.Run(x); if (x.Returned) return; } }
    }

    sealed partial class Compiler
    {
        static readonly object Missing = new();

        /// <summary>Compiles a statement; DML naming a table that does not exist yet is compiled when it runs.</summary>
        public Stmt Statement(TSqlStatement st)
        {
            try { return Compile(st); }
            catch (SqlServerError e) when (e.Number == 208 && st is SelectStatement or InsertStatement or UpdateStatement or DeleteStatement)
            {
                return new Act(x => Compile(st).Run(x));
            }
        }

        Stmt Compile(TSqlStatement st)
        {
            switch (st)
            {
                case SelectStatement s:
                    {
                        if (s.Into != null) throw NotSupported(s.Into);
                        if (s.QueryExpression is QuerySpecification qs && qs.SelectElements.Any(e => e is SelectSetVariable))
                        {
                            var plan = Select(qs, null, true, true);
                            return new Act(x => { plan.Run(null); x.Done(); });
                        }
                        var q = Query(s.QueryExpression, null, true);
                        return new Act(x =>
                        {
                            var rows = q.Run(null);
                            x.Add(new StatementResult { Columns = q.Columns(), Rows = rows, RowCount = x.NoCount ? null : rows.Count });
                        });
                    }
                case InsertStatement i: return Insert(i.InsertSpecification);
                case UpdateStatement u: return Update(u.UpdateSpecification);
                case DeleteStatement d: return Delete(d.DeleteSpecification);
                case DeclareVariableStatement dv:
                    {
                        var items = new List<(Variable v, Expr init)>();
                        foreach (var d in dv.Declarations)
                        {
                            var name = d.VariableName.Value;
                            if (vars.ContainsKey(name))
                                throw new SqlServerError(134, $"The variable name '{name}' has already been declared. Variable names must be unique within a query batch or stored procedure.");
                            var init = d.Value == null ? null : Expr(d.Value, null);
                            var v = new Variable { Name = name, Type = SqlType.From(d.DataType) };
                            vars[name] = v;
                            items.Add((v, init));
                        }
                        return new Act(x =>
                        {
                            foreach (var (v, init) in items) v.Value = init == null ? null : Val.To(init.Eval(null), v.Type, init.Type);
                            x.Done();
                        });
                    }
                case SetVariableStatement sv:
                    {
                        if (sv.Expression == null || sv.AssignmentKind != AssignmentKind.Equals) throw NotSupported(sv);
                        var v = Var(sv.Variable.Name);
                        var e = Expr(sv.Expression, null);
                        return new Act(x => { v.Value = Val.To(e.Eval(null), v.Type, e.Type); x.Done(); });
                    }
                case PredicateSetStatement ps:
                    // A SET of any other ON/OFF option, such as ANSI_NULLS or XACT_ABORT, is
                    // accepted here and changes nothing, while SQL Server applies it.
                    return new Act(x => { if ((ps.Options & SetOptions.NoCount) != 0 && x.S != null) x.S.NoCount = ps.IsOn; x.Done(); });
                case IfStatement ifs:
                    {
                        var cond = Cond(ifs.Predicate, null);
                        var then = Statement(ifs.ThenStatement);
                        var other = ifs.ElseStatement == null ? null : Statement(ifs.ElseStatement);
                        return new Act(x =>
                        {
                            x.Done();
                            if (cond.Eval(null) is true) then.Run(x); else other?.Run(x);
                        });
                    }
                case BeginEndBlockStatement b: return new Block(b.StatementList.Statements.Select(Statement).ToList());
                case ReturnStatement r:
                    {
                        var e = r.Expression == null ? null : Expr(r.Expression, null);
                        return new Act(x => { x.ReturnValue = e?.Eval(null); x.Returned = true; });
                    }
                case ExecuteStatement ex: return Execute(ex);
                case CreateTableStatement ct: return CreateTable(ct);
                // A CREATE FUNCTION may share its batch with other statements here; SQL Server
                // rejects that with error 111, because the statement must stand alone in its
                // batch.
                case CreateFunctionStatement cf:
                    {
                        if (cf.ReturnType is not ScalarFunctionReturnType rt) throw NotSupported(cf.ReturnType);
                        var fd = new FunctionDef
                        {
                            Name = cf.Name.BaseIdentifier.Value, Returns = SqlType.From(rt.DataType), Body = cf.StatementList.Statements,
                            Params = cf.Parameters.Select(p => (p.VariableName.Value, SqlType.From(p.DataType))).ToList()
                        };
                        return new Act(x =>
                        {
                            if (db.Functions.ContainsKey(fd.Name) || db.Tables.ContainsKey(fd.Name))
                                throw new SqlServerError(2714, $"There is already an object named '{fd.Name}' in the database.");
                            db.Functions[fd.Name] = fd;
                            x.Done();
                        });
                    }
            }
            // Statements not matched above, among them BEGIN TRANSACTION, COMMIT, WHILE, CREATE
            // PROCEDURE and TRUNCATE TABLE, fail here with error 50000, where SQL Server runs
            // them. Transactions are started and ended only through the Session methods.
            throw NotSupported(st);
        }

        Stmt Execute(ExecuteStatement ex)
        {
            switch (ex.ExecuteSpecification.ExecutableEntity)
            {
                case ExecutableStringList sl:
                    {
                        var parts = sl.Strings.Select(s => Expr(s, null)).ToList();
                        return new Act(x =>
                        {
                            var sql = string.Concat(parts.Select(p => Val.Str(p.Eval(null))));
                            if (x.S == null) throw new SqlServerError(557, "Only functions and some extended stored procedures can be executed from within a function.");
                            x.S.RunBatch(sql, new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase), x.Results);
                            x.Done();
                        });
                    }
                case ExecutableProcedureReference pr:
                    {
                        var name = pr.ProcedureReference?.ProcedureReference?.Name.BaseIdentifier.Value ?? "?";
                        // Every EXEC of a procedure fails with 2812 when it runs, system
                        // procedures included, because the stub keeps no procedures; SQL Server
                        // runs any procedure that exists.
                        return new Act(_ => throw new SqlServerError(2812, $"Could not find stored procedure '{name}'."));
                    }
            }
            throw NotSupported(ex);
        }

        Stmt CreateTable(CreateTableStatement ct)
        {
            // Only the last part of the name is kept, so dbo.T and another schema's T are the same
            // table here, unlike SQL Server, which keeps each schema's tables apart.
            var name = ct.SchemaObjectName.BaseIdentifier.Value;
            var cols = new List<Column>();
            foreach (var cd in ct.Definition.ColumnDefinitions)
            {
                if (cd.DataType == null) throw NotSupported(cd);
                var c = new Column { Name = cd.ColumnIdentifier.Value, Type = SqlType.From(cd.DataType) };
                if (cols.Any(x => x.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlServerError(2705, $"Column names in each table must be unique. Column name '{c.Name}' in table '{name}' is specified more than once.");
                foreach (var con in cd.Constraints)
                {
                    // Only NULL, NOT NULL, PRIMARY KEY and DEFAULT are read, and a primary key
                    // only makes its columns NOT NULL. Duplicate keys, UNIQUE, CHECK and FOREIGN
                    // KEY rules are not enforced, and IDENTITY generates no values; SQL Server
                    // does all of these.
                    if (con is NullableConstraintDefinition n) c.Nullable = n.Nullable;
                    else if (con is UniqueConstraintDefinition { IsPrimaryKey: true }) c.Nullable = false;
                }
                if (cd.DefaultConstraint != null) c.Default = Expr(cd.DefaultConstraint.Expression, null);
                cols.Add(c);
            }
            foreach (var pk in ct.Definition.TableConstraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey))
                foreach (var k in pk.Columns)
                {
                    var c = cols.Find(x => x.Name.Equals(k.Column.MultiPartIdentifier.Identifiers[^1].Value, StringComparison.OrdinalIgnoreCase));
                    if (c != null) c.Nullable = false;
                }
            return new Act(x =>
            {
                if (db.Tables.ContainsKey(name) || db.Functions.ContainsKey(name))
                    throw new SqlServerError(2714, $"There is already an object named '{name}' in the database.");
                db.Tables[name] = new Table { Name = name, Db = db, Cols = cols };
                x.Done();
            });
        }

        // ---------------------------------------------------------------- DML

        Stmt Insert(InsertSpecification spec)
        {
            if (spec.Target is not NamedTableReference nt) throw NotSupported(spec.Target);
            var t = TableOf(nt.SchemaObject);
            bool listed = spec.Columns.Count > 0;
            int[] cols = !listed ? Enumerable.Range(0, t.Cols.Count).ToArray() : spec.Columns.Select(c =>
            {
                var n = c.MultiPartIdentifier.Identifiers[^1].Value;
                int i = t.IndexOf(n);
                return i >= 0 ? i : throw new SqlServerError(207, $"Invalid column name '{n}'.");
            }).ToArray();
            Func<List<(object[] vals, SqlType[] types)>> source;
            switch (spec.InsertSource)
            {
                case ValuesInsertSource vs:
                    {
                        var rows = new List<List<Expr>>();
                        foreach (var rv in vs.RowValues)
                        {
                            int n = rv.ColumnValues.Count;
                            if (!listed && n != cols.Length) throw new SqlServerError(213, "Column name or number of supplied values does not match table definition.");
                            if (n < cols.Length)
                                throw new SqlServerError(109, "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                            if (n > cols.Length)
                                throw new SqlServerError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                            rows.Add(rv.ColumnValues.Select(v => v is DefaultLiteral ? null : Expr(v, null)).ToList());
                        }
                        source = () => rows.Select(r => (r.Select(e => e == null ? Missing : e.Eval(null)).ToArray(),
                            r.Select(e => e?.Type ?? SqlType.Null).ToArray())).ToList();
                        break;
                    }
                case SelectInsertSource ss:
                    {
                        var q = Query(ss.Select, null, true);
                        int n = q.Names.Count;
                        if (!listed && n != cols.Length) throw new SqlServerError(213, "Column name or number of supplied values does not match table definition.");
                        if (n < cols.Length)
                            throw new SqlServerError(120, "The select list for the INSERT statement contains fewer items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                        if (n > cols.Length)
                            throw new SqlServerError(121, "The select list for the INSERT statement contains more items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                        var types = q.Types.ToArray();
                        source = () => q.Run(null).Select(r => (r, types)).ToList();
                        break;
                    }
                default: throw NotSupported(spec.InsertSource);
            }
            return new Act(x =>
            {
                var added = new List<object[]>();
                foreach (var (vals, types) in source())
                {
                    var full = new object[t.Cols.Count];
                    var set = new bool[t.Cols.Count];
                    for (int i = 0; i < cols.Length; i++)
                        if (vals[i] != Missing) { full[cols[i]] = t.Store(cols[i], vals[i], types[i], "INSERT"); set[cols[i]] = true; }
                    for (int c = 0; c < full.Length; c++)
                        if (!set[c])
                        {
                            var d = t.Cols[c].Default;
                            full[c] = t.Store(c, d?.Eval(null), d?.Type ?? SqlType.Null, "INSERT");
                        }
                    added.Add(full);
                }
                t.Rows.AddRange(added);
                x.Log(() => { foreach (var r in added) { int i = t.Rows.LastIndexOf(r); if (i >= 0) t.Rows.RemoveAt(i); } });
                x.Count(added.Count);
            });
        }

        /// <summary>FROM of UPDATE/DELETE: the target is the one instance of the table named (or the alias named).</summary>
        (FromNode from, Source target) DmlFrom(TableReference tr, FromClause fc, Scope sc)
        {
            if (tr is not NamedTableReference nt) throw NotSupported(tr);
            var tname = nt.SchemaObject.BaseIdentifier.Value;
            FromNode node = null;
            if (fc != null) node = FromList(fc, sc);
            var target = sc.Sources.FirstOrDefault(s => s.Table != null && s.Name.Equals(tname, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                var cands = sc.Sources.Where(s => s.Table != null && s.Table.Name.Equals(tname, StringComparison.OrdinalIgnoreCase)).ToList();
                if (cands.Count > 1) throw new SqlServerError(8154, $"The table '{tname}' is ambiguous.");
                target = cands.FirstOrDefault();
            }
            if (target == null)
            {
                if (sc.Sources.Any(s => s.Name.Equals(tname, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlServerError(4421, $"Derived table '{tname}' is not updatable because a column of the derived table is derived or constant.");
                var t = TableOf(nt.SchemaObject);
                int start = sc.Width;
                target = new Source { Name = nt.Alias?.Value ?? tname, Table = t, Cols = t.Cols.Select(c => c.Name).ToList(), Types = t.Cols.Select(c => c.Type).ToList() };
                AddSource(sc, target);
                var tn = new TableNode(t, target.Offset);
                node = node == null ? tn : new JoinNode { Left = node, Right = tn, RStart = start, REnd = sc.Width };
            }
            return (node, target);
        }

        FromNode FromList(FromClause fc, Scope sc)
        {
            FromNode node = null;
            foreach (var tr in fc.TableReferences)
            {
                int start = sc.Width;
                var n = From(tr, sc);
                node = node == null ? n : new JoinNode { Left = node, Right = n, RStart = start, REnd = sc.Width };
            }
            return node;
        }

        /// <summary>The stored rows a DML statement's FROM and WHERE select, each once, with their frames.</summary>
        static List<(object[] row, Frame f)> Targets(FromNode from, int width, Expr where, int refSlot)
        {
            var seen = new HashSet<object[]>(ReferenceEqualityComparer.Instance);
            var res = new List<(object[], Frame)>();
            foreach (var r in from.Rows(null, width))
            {
                var f = new Frame(r, null);
                if (where != null && where.Eval(f) is not true) continue;
                if (r[refSlot] is object[] row && seen.Add(row)) res.Add((row, f));
            }
            return res;
        }

        Stmt Update(UpdateSpecification spec)
        {
            if (spec.TopRowFilter != null || spec.OutputClause != null) throw NotSupported(spec);
            var sc = new Scope();
            var (from, target) = DmlFrom(spec.Target, spec.FromClause, sc);
            var t = target.Table;
            var sets = new List<(int col, Expr e)>();
            foreach (var clause in spec.SetClauses)
            {
                if (clause is not AssignmentSetClause a || a.Column == null || a.Variable != null) throw NotSupported(clause);
                var cn = a.Column.MultiPartIdentifier.Identifiers[^1].Value;
                int ci = t.IndexOf(cn);
                if (ci < 0) throw new SqlServerError(207, $"Invalid column name '{cn}'.");
                if (a.AssignmentKind != AssignmentKind.Equals) throw NotSupported(clause);
                sets.Add((ci, Expr(a.NewValue, sc)));
            }
            var where = spec.WhereClause == null ? null : Cond(spec.WhereClause.SearchCondition, sc);
            int width = sc.Width, refSlot = target.RefSlot;
            return new Act(x =>
            {
                var changes = Targets(from, width, where, refSlot)
                    .Select(tf => (tf.row, vals: sets.Select(s => t.Store(s.col, s.e.Eval(tf.f), s.e.Type, "UPDATE")).ToArray())).ToList();
                foreach (var (row, vals) in changes)
                {
                    var old = (object[])row.Clone();
                    x.Log(() => Array.Copy(old, row, old.Length));
                    for (int i = 0; i < sets.Count; i++) row[sets[i].col] = vals[i];
                }
                x.Count(changes.Count);
            });
        }

        Stmt Delete(DeleteSpecification spec)
        {
            if (spec.TopRowFilter != null || spec.OutputClause != null) throw NotSupported(spec);
            var sc = new Scope();
            var (from, target) = DmlFrom(spec.Target, spec.FromClause, sc);
            var t = target.Table;
            var where = spec.WhereClause == null ? null : Cond(spec.WhereClause.SearchCondition, sc);
            int width = sc.Width, refSlot = target.RefSlot;
            return new Act(x =>
            {
                var del = new HashSet<object[]>(Targets(from, width, where, refSlot).Select(tf => tf.row), ReferenceEqualityComparer.Instance);
                var removed = new List<(int, object[])>();
                for (int i = 0; i < t.Rows.Count; i++) if (del.Contains(t.Rows[i])) removed.Add((i, t.Rows[i]));
                t.Rows.RemoveAll(r => del.Contains(r));
                x.Log(() => { foreach (var (i, r) in removed) t.Rows.Insert(Math.Min(i, t.Rows.Count), r); });
                x.Count(removed.Count);
            });
        }
    }
}
