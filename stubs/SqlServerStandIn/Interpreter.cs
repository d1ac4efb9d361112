// Stand-in for SQL Server, used because SQL Server can't run on these machines: runs T-SQL batches and stored
// procedures statement by statement on one SQLite connection, buffering each result set into a DataTable.
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>T-SQL variables of one scope (batch, procedure, dynamic SQL); names are case-insensitive.</summary>
internal sealed class Scope
{
    readonly Dictionary<string, (string Kind, object Value)> vars = new(StringComparer.OrdinalIgnoreCase);

    public void Declare(string name, string kind, object value) => vars[name] = (kind, Coerce(value, kind));
    public bool TryGet(string name, out object value)
    {
        bool ok = vars.TryGetValue(name, out var v);
        value = v.Value;
        return ok;
    }
    public object Get(string name) => TryGet(name, out var v) ? v : throw Undeclared(name);
    public void Set(string name, object value)
    {
        if (!vars.TryGetValue(name, out var v)) throw Undeclared(name);
        vars[name] = (v.Kind, Coerce(value, v.Kind));
    }

    static StandInException Undeclared(string name) => new($"Must declare the scalar variable \"{name}\".");

    /// <summary>
    /// A variable whose T-SQL type maps to TEXT here (varchar(n), char(n), datetime and others)
    /// keeps its full value as a string. SQL Server would cut a varchar(n) assignment to n
    /// characters and would hold datetime values as dates.
    /// </summary>
    static object Coerce(object v, string kind)
    {
        if (v == null || kind == null || v is byte[]) return v;
        var inv = CultureInfo.InvariantCulture;
        try
        {
            switch (kind)
            {
                case "INTEGER":
                    // A string such as '3.7' becomes 3 here, while SQL Server raises a conversion
                    // error for an int variable. A bit variable also keeps any integer here, not
                    // only 0 or 1.
                    if (v is string s) return long.TryParse(s.Trim(), out var l) ? l : (long)Math.Truncate(double.Parse(s, inv));
                    return v is double d ? (long)Math.Truncate(d) : Convert.ToInt64(v, inv);
                // decimal, numeric and money variables are held as double here, so their scale and
                // exact decimal arithmetic are lost, unlike SQL Server.
                case "REAL":
                    return Convert.ToDouble(v, inv);
                default:
                    return Convert.ToString(v, inv);
            }
        }
        catch (FormatException) { throw new StandInException($"Conversion failed when converting the value '{v}' to {kind}."); }
    }
}

internal sealed class Interpreter
{
    enum Flow { Next, Break, Continue, Return }
    static readonly ConcurrentDictionary<string, ParsedSql> ProcCache = new();

    readonly StandInConnection conn;
    public readonly List<DataTable> Results = new();
    /// <summary>
    /// Sums the rows changed by every INSERT, UPDATE and DELETE, and stays -1 when none ran. SET
    /// NOCOUNT ON has no effect here, whereas SqlClient's ExecuteNonQuery gives -1 under it.
    /// </summary>
    public int Affected = -1;
    long rowCount;

    public Interpreter(StandInConnection conn) => this.conn = conn;

    public void RunBatch(string sql, Scope scope)
    {
        var p = new ParsedSql(sql);
        foreach (var b in p.Script.Batches)
            if (RunList(p, b.Statements, scope) == Flow.Return) return;
    }

    /// <summary>Runs a stored procedure; args are (name or null for positional, value). Returns the final value of
    /// the parameter each argument was bound to (for OUTPUT write-back).</summary>
    public object[] RunProcedure(string name, IList<(string Name, object Value)> args)
    {
        name = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
        using var c = Command(new SqlBuilder(null, 0).Add("SELECT Body FROM __StandIn_Procedure WHERE Name = @n"), new Scope());
        c.Parameters.AddWithValue("@n", name);
        var text = c.ExecuteScalar() as string ?? throw new StandInException($"Could not find stored procedure '{name}'.");
        var p = ProcCache.GetOrAdd(text, t => new ParsedSql(t));
        var proc = (ProcedureStatementBody)p.Script.Batches[0].Statements[0];
        var pars = proc.Parameters;
        var bound = new string[args.Count];
        for (int k = 0; k < args.Count; k++)
        {
            var an = args[k].Name;
            if (an == null) bound[k] = k < pars.Count ? pars[k].VariableName.Value : throw new StandInException($"Procedure or function {name} has too many arguments specified.");
            else
            {
                an = an.StartsWith('@') ? an : "@" + an;
                bound[k] = pars.FirstOrDefault(x => x.VariableName.Value.Equals(an, StringComparison.OrdinalIgnoreCase))?.VariableName.Value
                    ?? throw new StandInException($"{an} is not a parameter for procedure {name}.");
            }
        }
        var scope = new Scope();
        foreach (var par in pars)
        {
            string pn = par.VariableName.Value;
            int k = Array.FindIndex(bound, b => b.Equals(pn, StringComparison.OrdinalIgnoreCase));
            object v = k >= 0 ? args[k].Value
                : par.Value != null ? Eval(p, par.Value, new Scope())
                : throw new StandInException($"Procedure or function '{name}' expects parameter '{pn}', which was not supplied.");
            scope.Declare(pn, ParsedSql.SqliteType(par.DataType), v);
        }
        RunScoped(() => RunList(p, proc.StatementList.Statements, scope));
        return bound.Select(scope.Get).ToArray();
    }

    /// <summary>Runs a procedure or dynamic SQL; drops the #temp tables it created, as SQL Server does at the end of the scope.</summary>
    void RunScoped(Action run)
    {
        var before = TempTables();
        try { run(); }
        finally
        {
            foreach (var t in TempTables().Except(before))
                try { NonQuery(new SqlBuilder(null, 0).Add("DROP TABLE temp.\"" + t.Replace("\"", "\"\"") + "\""), new Scope()); } catch (System.Data.Common.DbException) { }
        }
    }

    HashSet<string> TempTables() =>
        Query(new SqlBuilder(null, 0).Add("SELECT name FROM temp.sqlite_master WHERE type = 'table'"), new Scope())
            .Rows.Cast<DataRow>().Select(r => (string)r[0]).ToHashSet();

    Flow RunList(ParsedSql p, IList<TSqlStatement> list, Scope s)
    {
        foreach (var st in list)
        {
            var f = Run(p, st, s);
            if (f != Flow.Next) return f;
        }
        return Flow.Next;
    }

    SqlBuilder B(ParsedSql p) => new(p, rowCount);

    Flow Run(ParsedSql p, TSqlStatement st, Scope s)
    {
        switch (st)
        {
            case BeginEndBlockStatement b:
                return RunList(p, b.StatementList.Statements, s);
            case IfStatement i:
                if (Truth(p, i.Predicate, s)) return Run(p, i.ThenStatement, s);
                return i.ElseStatement == null ? Flow.Next : Run(p, i.ElseStatement, s);
            case WhileStatement w:
                while (Truth(p, w.Predicate, s))
                {
                    var f = Run(p, w.Statement, s);
                    if (f == Flow.Break) break;
                    if (f == Flow.Return) return f;
                }
                return Flow.Next;
            case BreakStatement: return Flow.Break;
            case ContinueStatement: return Flow.Continue;
            // The value of RETURN n is never evaluated, so callers get no procedure status code as
            // they would from SQL Server.
            case ReturnStatement: return Flow.Return;
            // PRINT output and SET options such as NOCOUNT are dropped here without any effect.
            case PredicateSetStatement or SetOnOffStatement or PrintStatement: return Flow.Next;
            case DeclareVariableStatement d:
                foreach (var e in d.Declarations)
                    s.Declare(e.VariableName.Value, ParsedSql.SqliteType(e.DataType), e.Value == null ? null : Eval(p, e.Value, s));
                return Flow.Next;
            case SetVariableStatement sv:
                if (sv.AssignmentKind != AssignmentKind.Equals || sv.Expression == null) throw Unsupported(p, st);
                s.Set(sv.Variable.Name, Eval(p, sv.Expression, s));
                return Flow.Next;
            case ProcedureStatementBody proc:
                // CREATE and ALTER both upsert the body, so creating a procedure that already
                // exists replaces it instead of failing as in SQL Server.
                using (var c = Command(new SqlBuilder(null, 0).Add("INSERT OR REPLACE INTO __StandIn_Procedure(Name, Body) VALUES (@n, @b)"), new Scope()))
                {
                    c.Parameters.AddWithValue("@n", proc.ProcedureReference.Name.BaseIdentifier.Value);
                    c.Parameters.AddWithValue("@b", p.Original(proc));
                    c.ExecuteNonQuery();
                }
                return Flow.Next;
            case ExecuteStatement ex:
                Execute(p, ex, s);
                return Flow.Next;
            case SelectStatement sel:
                Select(p, sel, s);
                return Flow.Next;
            case UpdateStatement u:
                Dml(Update(p, u.UpdateSpecification), s);
                return Flow.Next;
            case DeleteStatement del:
                Dml(Delete(p, del.DeleteSpecification), s);
                return Flow.Next;
            case InsertStatement:
                Dml(B(p).Add(st), s);
                return Flow.Next;
            case TruncateTableStatement tr:
                NonQuery(B(p).Add("DELETE FROM ").Add(tr.TableName), s);
                return Flow.Next;
            default:
                NonQuery(B(p).Add(st), s);
                return Flow.Next;
        }
    }

    static StandInException Unsupported(ParsedSql p, TSqlFragment f) => new("The SQL Server stand-in does not support this form: " + p.Original(f));

    bool Truth(ParsedSql p, BooleanExpression cond, Scope s) =>
        Convert.ToInt64(Scalar(B(p).Add("SELECT CASE WHEN ").Add(cond).Add(" THEN 1 ELSE 0 END"), s)) == 1;

    object Eval(ParsedSql p, ScalarExpression e, Scope s) => Scalar(B(p).Add("SELECT ").Add(e), s);

    object Scalar(SqlBuilder b, Scope s)
    {
        var t = Query(b, s);
        return t.Rows.Count == 0 || t.Rows[0].IsNull(0) ? null : t.Rows[0][0];
    }

    void Dml(SqlBuilder b, Scope s)
    {
        int n = NonQuery(b, s);
        rowCount = n;
        Affected = Math.Max(Affected, 0) + n;
    }

    void Select(ParsedSql p, SelectStatement sel, Scope s)
    {
        if (sel.Into != null) // SELECT ... INTO t FROM ... -> CREATE TABLE t AS SELECT ... FROM ...
        {
            int into = sel.Into.FirstTokenIndex - 1;
            while (p.Tokens[into].TokenType != TSqlTokenType.Into) into--;
            NonQuery(B(p).Add("CREATE TABLE ").Add(sel.Into).Add(" AS ")
                .Range(sel.FirstTokenIndex, into - 1).Range(sel.Into.LastTokenIndex + 1, sel.LastTokenIndex), s);
            return;
        }
        if (sel.QueryExpression is QuerySpecification q && q.SelectElements.Count > 0 && q.SelectElements.All(e => e is SelectSetVariable))
        {
            // SELECT @a = x, @b = y FROM ... : assign from the last row; unchanged when there is none
            var sets = q.SelectElements.Cast<SelectSetVariable>().ToList();
            if (sets.Any(v => v.AssignmentKind != AssignmentKind.Equals)) throw Unsupported(p, sel);
            var b = B(p).Range(sel.FirstTokenIndex, q.FirstTokenIndex - 1).Add("SELECT ");
            for (int i = 0; i < sets.Count; i++) (i > 0 ? b.Add(", ") : b).Add(sets[i].Expression);
            var t = Query(b.Range(sets[^1].LastTokenIndex + 1, sel.LastTokenIndex), s);
            rowCount = t.Rows.Count;
            if (t.Rows.Count == 0) return;
            var last = t.Rows[^1];
            for (int i = 0; i < sets.Count; i++) s.Set(sets[i].Variable.Name, last.IsNull(i) ? null : last[i]);
            return;
        }
        var table = Query(B(p).Add(sel), s);
        rowCount = table.Rows.Count;
        Results.Add(table);
    }

    /// <summary>Flattens a join tree left to right: (join kind or null for the first, table, ON condition).</summary>
    static void Flatten(TableReference t, List<(string Kind, TableReference Table, BooleanExpression On)> list)
    {
        switch (t)
        {
            case QualifiedJoin q:
                Flatten(q.FirstTableReference, list);
                list.Add((q.QualifiedJoinType switch
                {
                    QualifiedJoinType.Inner => "INNER",
                    QualifiedJoinType.LeftOuter => "LEFT",
                    QualifiedJoinType.RightOuter => "RIGHT",
                    _ => "FULL"
                }, q.SecondTableReference, q.SearchCondition));
                break;
            case UnqualifiedJoin u when u.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
                Flatten(u.FirstTableReference, list);
                list.Add(("INNER", u.SecondTableReference, null));
                break;
            default:
                list.Add((null, t, null));
                break;
        }
    }

    static bool Names(NamedTableReference n, string name) =>
        (n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value).Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>UPDATE a SET a.c = x FROM t a JOIN u b ON .. WHERE w -> UPDATE t AS a SET c = x FROM u b WHERE (..) AND (w).
    /// SQLite wants the target outside the FROM list, unqualified SET columns, and no ON clause naming the target.</summary>
    SqlBuilder Update(ParsedSql p, UpdateSpecification u)
    {
        if (u.Target is not NamedTableReference target || u.TopRowFilter != null || u.OutputClause != null || u.OutputIntoClause != null)
            throw Unsupported(p, u);
        string tname = target.SchemaObject.BaseIdentifier.Value;
        var from = B(p);
        var conds = new List<TSqlFragment>();
        NamedTableReference found = null;
        if (u.FromClause != null)
        {
            bool first = true;
            foreach (var top in u.FromClause.TableReferences)
            {
                var chain = new List<(string Kind, TableReference Table, BooleanExpression On)>();
                Flatten(top, chain);
                foreach (var (kind, t, on) in chain)
                {
                    bool inner = kind is null or "INNER";
                    if (found == null && t is NamedTableReference n && Names(n, tname))
                    {
                        if (!inner) throw Unsupported(p, u);
                        found = n;
                        if (on != null) conds.Add(on);
                    }
                    else if (inner)
                    {
                        from.Add(first ? " FROM " : ", ").Add(t);
                        first = false;
                        if (on != null) conds.Add(on);
                    }
                    else if (first) throw Unsupported(p, u);
                    else from.Add($" {kind} JOIN ").Add(t).Add(" ON ").Add(on);
                }
            }
        }
        var b = B(p).Add("UPDATE ");
        if (found == null) b.Add(target);
        else b.Add(found.SchemaObject).Add(found.Alias == null ? "" : " AS " + found.Alias.Value);
        for (int i = 0; i < u.SetClauses.Count; i++)
        {
            if (u.SetClauses[i] is not AssignmentSetClause a || a.Column == null || a.Variable != null || a.AssignmentKind != AssignmentKind.Equals)
                throw Unsupported(p, u);
            b.Add(i == 0 ? " SET " : ", ").Add(a.Column.MultiPartIdentifier.Identifiers[^1]).Add(" = ").Add(a.NewValue);
        }
        b.Add(from);
        if (u.WhereClause?.SearchCondition != null) conds.Add(u.WhereClause.SearchCondition);
        for (int i = 0; i < conds.Count; i++) b.Add(i == 0 ? " WHERE (" : " AND (").Add(conds[i]).Add(")");
        return b;
    }

    /// <summary>DELETE a FROM t a JOIN ... WHERE w -> DELETE FROM t WHERE rowid IN (SELECT a.rowid FROM t a JOIN ... WHERE w).</summary>
    SqlBuilder Delete(ParsedSql p, DeleteSpecification d)
    {
        if (d.Target is not NamedTableReference target || d.TopRowFilter != null || d.OutputClause != null || d.OutputIntoClause != null)
            throw Unsupported(p, d);
        var where = d.WhereClause?.SearchCondition;
        if (d.FromClause == null)
            return where == null ? B(p).Add("DELETE FROM ").Add(target) : B(p).Add("DELETE FROM ").Add(target).Add(" WHERE ").Add(where);
        string tname = target.SchemaObject.BaseIdentifier.Value;
        var chain = new List<(string Kind, TableReference Table, BooleanExpression On)>();
        foreach (var top in d.FromClause.TableReferences) Flatten(top, chain);
        var found = chain.Select(c => c.Table).OfType<NamedTableReference>().FirstOrDefault(n => Names(n, tname));
        var b = B(p).Add("DELETE FROM ").Add(found?.SchemaObject ?? target.SchemaObject)
            .Add(" WHERE rowid IN (SELECT ").Add(found?.Alias?.Value ?? tname).Add(".rowid FROM ");
        if (found == null) b.Add(target).Add(", ");
        for (int i = 0; i < d.FromClause.TableReferences.Count; i++) (i > 0 ? b.Add(", ") : b).Add(d.FromClause.TableReferences[i]);
        return (where == null ? b : b.Add(" WHERE ").Add(where)).Add(")");
    }

    void Execute(ParsedSql p, ExecuteStatement ex, Scope s)
    {
        var spec = ex.ExecuteSpecification;
        if (spec.ExecutableEntity is ExecutableStringList list) // EXEC(@sql): a new scope that sees the #temp tables
        {
            string sql = string.Concat(list.Strings.Select(v => Convert.ToString(Eval(p, v, s), CultureInfo.InvariantCulture)));
            RunScoped(() => RunBatch(sql, new Scope()));
            return;
        }
        if (spec.ExecutableEntity is not ExecutableProcedureReference r || r.ProcedureReference?.ProcedureReference == null || spec.Variable != null)
            throw Unsupported(p, ex);
        var name = r.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        var ps = r.Parameters;
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            string sql = Convert.ToString(Eval(p, ps[0].ParameterValue, s), CultureInfo.InvariantCulture);
            var decl = ps.Count > 1 ? Convert.ToString(Eval(p, ps[1].ParameterValue, s), CultureInfo.InvariantCulture) : "";
            var names = Regex.Matches(decl ?? "", @"@\w+").Select(m => m.Value).ToList();
            var inner = new Scope();
            // The types in the declaration string are ignored here (each variable is declared with
            // no kind), so passed values are not converted to the declared types as sp_executesql
            // would convert them.
            foreach (var n in names) inner.Declare(n, null, null);
            var bound = new List<string>();
            for (int k = 2; k < ps.Count; k++)
            {
                bound.Add(ps[k].Variable?.Name ?? names[k - 2]);
                inner.Set(bound[^1], Eval(p, ps[k].ParameterValue, s));
            }
            RunScoped(() => RunBatch(sql, inner));
            for (int k = 2; k < ps.Count; k++)
                if (ps[k].IsOutput && ps[k].ParameterValue is VariableReference v) s.Set(v.Name, inner.Get(bound[k - 2]));
            return;
        }
        var vals = RunProcedure(name, ps.Select(x => (x.Variable?.Name, Eval(p, x.ParameterValue, s))).ToList());
        for (int k = 0; k < ps.Count; k++)
            if (ps[k].IsOutput && ps[k].ParameterValue is VariableReference v) s.Set(v.Name, vals[k]);
    }

    // ---- SQLite execution ----

    SqliteCommand Command(SqlBuilder b, Scope s)
    {
        var c = conn.Db.CreateCommand();
        c.Transaction = conn.Tx;
        c.CommandText = b.ToString();
        foreach (var v in b.Vars)
        {
            if (!s.TryGet(v, out var val)) throw new StandInException($"Must declare the scalar variable \"{v}\". [in: {c.CommandText}]");
            c.Parameters.AddWithValue(v, val ?? DBNull.Value);
        }
        return c;
    }

    int NonQuery(SqlBuilder b, Scope s)
    {
        using var c = Command(b, s);
        try { return c.ExecuteNonQuery(); }
        catch (SqliteException e) { throw new StandInException(e.Message + " [in: " + c.CommandText + "]", e); }
    }

    DataTable Query(SqlBuilder b, Scope s)
    {
        using var c = Command(b, s);
        try
        {
            using var r = c.ExecuteReader();
            return ReadTable(r);
        }
        catch (SqliteException e) { throw new StandInException(e.Message + " [in: " + c.CommandText + "]", e); }
    }

    /// <summary>Buffers one result set. Column type: long, double (numbers mixed), byte[] or string (text, mixed, or all null).</summary>
    static DataTable ReadTable(SqliteDataReader r)
    {
        int n = r.FieldCount;
        var rows = new List<object[]>();
        while (r.Read())
        {
            var a = new object[n];
            for (int i = 0; i < n; i++) a[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(a);
        }
        var t = new DataTable();
        var types = new Type[n];
        for (int i = 0; i < n; i++)
        {
            // Column types are taken from the values, so decimal and money columns arrive as
            // double and datetime columns as string, where SqlClient would give decimal and
            // DateTime. A column holding only nulls becomes string.
            Type type = null;
            foreach (var v in rows.Select(x => x[i]).Where(v => v != null))
                type = type == null || type == v.GetType() ? v.GetType()
                    : (type == typeof(long) || type == typeof(double)) && v is long or double ? typeof(double) : typeof(string);
            types[i] = type ?? typeof(string);
            string name = r.GetName(i), baseName = string.IsNullOrEmpty(name) ? "Column" : name;
            if (string.IsNullOrEmpty(name)) name = "Column1";
            for (int k = 1; t.Columns.Contains(name); k++) name = baseName + k;
            t.Columns.Add(name, types[i]);
        }
        foreach (var a in rows)
        {
            for (int i = 0; i < n; i++)
                a[i] = a[i] == null ? DBNull.Value
                    : types[i] == typeof(string) ? Convert.ToString(a[i], CultureInfo.InvariantCulture)
                    : types[i] == typeof(double) ? Convert.ToDouble(a[i], CultureInfo.InvariantCulture) : a[i];
            t.Rows.Add(a);
        }
        return t;
    }
}
