// Stand-in for SQL Server, used because SQL Server can't run on these machines: one T-SQL text parsed by
// ScriptDom, plus the edits (TOP, UNION sides, CAST/CONVERT) that turn its tokens into SQLite SQL.
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

internal sealed class ParsedSql
{
    public readonly TSqlScript Script;
    public readonly IList<TSqlParserToken> Tokens;
    internal readonly Dictionary<int, List<object>> Before = new(), After = new();
    internal readonly Dictionary<int, (int End, object[] Items)> Replace = new();

    public ParsedSql(string sql)
    {
        Script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
            throw new StandInException("Incorrect syntax: " + string.Join("; ", errors.Select(e => $"line {e.Line}: {e.Message}")) + " [in: " + sql + "]");
        Tokens = Script.ScriptTokenStream;
        Script.Accept(new EditVisitor(this));
    }

    public string Original(TSqlFragment f) =>
        string.Concat(Enumerable.Range(f.FirstTokenIndex, f.LastTokenIndex - f.FirstTokenIndex + 1).Select(i => Tokens[i].Text));

    void Add(Dictionary<int, List<object>> d, int i, params object[] items)
    {
        if (!d.TryGetValue(i, out var l)) d[i] = l = new List<object>();
        l.AddRange(items);
    }

    /// <summary>SQLite type for a T-SQL type: INTEGER, REAL or TEXT (null when not a plain SQL type).</summary>
    public static string SqliteType(DataTypeReference dt)
    {
        if (dt is not SqlDataTypeReference s) return null;
        switch (s.SqlDataTypeOption)
        {
            case SqlDataTypeOption.Int: case SqlDataTypeOption.BigInt: case SqlDataTypeOption.SmallInt:
            case SqlDataTypeOption.TinyInt: case SqlDataTypeOption.Bit:
                return "INTEGER";
            case SqlDataTypeOption.Decimal: case SqlDataTypeOption.Numeric: case SqlDataTypeOption.Money:
            case SqlDataTypeOption.SmallMoney: case SqlDataTypeOption.Float: case SqlDataTypeOption.Real:
                return "REAL";
            default:
                return "TEXT";
        }
    }

    sealed class EditVisitor : TSqlFragmentVisitor
    {
        readonly ParsedSql p;
        readonly HashSet<QuerySpecification> unionSides = new();
        public EditVisitor(ParsedSql p) => this.p = p;

        // SQLite allows neither LIMIT nor parentheses on a UNION side: wrap it as SELECT * FROM (...).
        public override void Visit(BinaryQueryExpression n)
        {
            foreach (var side in new[] { n.FirstQueryExpression, n.SecondQueryExpression })
                if (side is QuerySpecification q && q.TopRowFilter != null) unionSides.Add(q);
                else if (side is QueryParenthesisExpression) p.Add(p.Before, side.FirstTokenIndex, "SELECT * FROM ");
        }

        // TOP n -> LIMIT n at the end of the query specification.
        public override void Visit(QuerySpecification n)
        {
            bool wrap = unionSides.Contains(n);
            if (wrap) p.Add(p.Before, n.FirstTokenIndex, "SELECT * FROM (");
            if (n.TopRowFilter != null)
            {
                if (n.TopRowFilter.Percent || n.TopRowFilter.WithTies) throw new StandInException("TOP PERCENT / WITH TIES is not supported by the stand-in.");
                p.Replace[n.TopRowFilter.FirstTokenIndex] = (n.TopRowFilter.LastTokenIndex, Array.Empty<object>());
                p.Add(p.After, n.LastTokenIndex, " LIMIT ", n.TopRowFilter.Expression);
            }
            if (wrap) p.Add(p.After, n.LastTokenIndex, ")");
        }

        /// <summary>
        /// The style argument of CONVERT is ignored, so date and number format styles have no
        /// effect here.
        /// </summary>
        public override void Visit(ConvertCall n) => Cast(n, n.Parameter, n.DataType);
        public override void Visit(CastCall n) => Cast(n, n.Parameter, n.DataType);

        // CAST/CONVERT(type, x) -> CAST(x AS INTEGER|REAL|TEXT); (n)char types also truncate to n like T-SQL.
        void Cast(TSqlFragment call, ScalarExpression value, DataTypeReference type)
        {
            // decimal(p,s) becomes REAL without rounding to s places, and datetime becomes TEXT.
            // Converting '3.7' to int gives 3 instead of failing as in SQL Server, and varchar
            // without a length is not cut to 30 characters.
            string t = SqliteType(type) ?? "TEXT";
            var len = type is SqlDataTypeReference s && t == "TEXT" && s.Parameters.Count == 1 && s.Parameters[0] is IntegerLiteral il ? il.Value : null;
            p.Replace[call.FirstTokenIndex] = (call.LastTokenIndex, len == null
                ? new object[] { "CAST(", value, " AS " + t + ")" }
                : new object[] { "substr(CAST(", value, " AS TEXT), 1, " + len + ")" });
        }
    }
}

/// <summary>Builds one SQLite statement from token ranges of a <see cref="ParsedSql"/>, applying the rewrites;
/// collects the @variables it uses so that they can be bound as SQLite parameters.</summary>
internal sealed class SqlBuilder
{
    static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase) { "NOLOCK", "ROWLOCK", "UPDLOCK", "READPAST", "HOLDLOCK", "READUNCOMMITTED" };
    readonly ParsedSql p;
    readonly long rowCount;
    readonly StringBuilder sb = new();
    public readonly HashSet<string> Vars = new(StringComparer.Ordinal);

    public SqlBuilder(ParsedSql p, long rowCount) { this.p = p; this.rowCount = rowCount; }

    public override string ToString() => sb.ToString();
    public SqlBuilder Add(string s) { sb.Append(s); return this; }
    public SqlBuilder Add(TSqlFragment f) => Range(f.FirstTokenIndex, f.LastTokenIndex);
    public SqlBuilder Add(SqlBuilder other) { sb.Append(other.sb); Vars.UnionWith(other.Vars); return this; }

    public SqlBuilder Range(int from, int to)
    {
        for (int i = from; i <= to; i++)
        {
            if (p.Before.TryGetValue(i, out var b)) Emit(b);
            if (p.Replace.TryGetValue(i, out var r)) { Emit(r.Items); i = r.End; }
            else i = Token(i, to);
            if (p.After.TryGetValue(i, out var a)) Emit(a);
        }
        return this;
    }

    void Emit(IEnumerable<object> items)
    {
        foreach (var o in items)
            if (o is string s) sb.Append(s); else Add((TSqlFragment)o);
    }

    TSqlParserToken T(int i) => p.Tokens[i];

    /// <summary>Index of the next token after i that is not whitespace or a comment, or -1 past <paramref name="to"/>.</summary>
    int Next(int i, int to)
    {
        for (i++; i <= to; i++)
        {
            var k = T(i).TokenType;
            if (k != TSqlTokenType.WhiteSpace && k != TSqlTokenType.SingleLineComment && k != TSqlTokenType.MultilineComment) return i;
        }
        return -1;
    }

    bool Is(int i, TSqlTokenType type) => i >= 0 && T(i).TokenType == type;
    bool IsWord(int i, string word) => i >= 0 && T(i).TokenType == TSqlTokenType.Identifier && T(i).Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    static string Unquote(TSqlParserToken t) =>
        t.TokenType == TSqlTokenType.QuotedIdentifier && t.Text.Length >= 2 ? t.Text.Substring(1, t.Text.Length - 2) : t.Text;

    /// <summary>Writes token i (or a pattern starting there) and returns the index of the last token it used.</summary>
    int Token(int i, int to)
    {
        var t = T(i);
        string text = t.Text;
        switch (t.TokenType)
        {
            case TSqlTokenType.UnicodeStringLiteral: // N'..' -> '..'
                sb.Append(text, 1, text.Length - 1);
                return i;
            case TSqlTokenType.Variable:
                if (text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) { sb.Append(rowCount); return i; }
                Vars.Add(text);
                break;
            case TSqlTokenType.Insert: // INSERT t(...) -> INSERT INTO t(...)
                sb.Append(text);
                if (Next(i, to) is int n && n >= 0 && !Is(n, TSqlTokenType.Into)) sb.Append(" INTO");
                return i;
            case TSqlTokenType.Clustered:
            case TSqlTokenType.NonClustered:
                return i;
            case TSqlTokenType.With: // WITH(NOLOCK) -> nothing
                if (LockHints(i, to) is int h && h >= 0) return h;
                break;
            case TSqlTokenType.LeftParenthesis: // varchar(max) -> varchar
            {
                int j = Next(i, to), k = Next(j, to);
                if (IsWord(j, "max") && Is(k, TSqlTokenType.RightParenthesis)) return k;
                break;
            }
            case TSqlTokenType.Identifier:
            case TSqlTokenType.QuotedIdentifier:
            {
                string name = Unquote(t);
                if (name.StartsWith('#')) { sb.Append("temp.\"").Append(name).Append('"'); return i; }
                if (name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 1 <= to && Is(i + 1, TSqlTokenType.Dot)) return i + 1;
                if (t.TokenType != TSqlTokenType.Identifier) break;
                int open = Next(i, to);
                if (!Is(open, TSqlTokenType.LeftParenthesis)) break;
                switch (name.ToUpperInvariant())
                {
                    case "ISNULL": sb.Append("IFNULL"); return i;
                    // SQLite's length counts trailing spaces, which T-SQL LEN leaves out.
                    case "LEN": sb.Append("length"); return i;
                    case "GETDATE": return GetDate(open, to) is int g && g >= 0 ? g : i;
                    case "OBJECT_ID": return ObjectId(open, to) is int o && o >= 0 ? o : i;
                }
                break;
            }
        }
        sb.Append(text);
        return i;
    }

    int LockHints(int i, int to)
    {
        int j = Next(i, to);
        if (!Is(j, TSqlTokenType.LeftParenthesis)) return -1;
        while (true)
        {
            j = Next(j, to);
            if (j < 0 || T(j).TokenType != TSqlTokenType.Identifier || !Hints.Contains(T(j).Text)) return -1;
            j = Next(j, to);
            if (Is(j, TSqlTokenType.RightParenthesis)) return j;
            if (!Is(j, TSqlTokenType.Comma)) return -1;
        }
    }

    // GETDATE() -> datetime('now','localtime'); GETDATE() - n -> datetime('now','localtime','-n days')
    int GetDate(int open, int to)
    {
        int close = Next(open, to);
        if (!Is(close, TSqlTokenType.RightParenthesis)) return -1;
        int op = Next(close, to), num = Next(op, to);
        if ((Is(op, TSqlTokenType.Minus) || Is(op, TSqlTokenType.Plus)) && (Is(num, TSqlTokenType.Integer) || Is(num, TSqlTokenType.Numeric)))
        {
            sb.Append("datetime('now','localtime','").Append(T(op).Text).Append(T(num).Text).Append(" days')");
            return num;
        }
        // SQLite returns whole seconds as text here, not a datetime with milliseconds as GETDATE
        // does.
        sb.Append("datetime('now','localtime')");
        return close;
    }

    // OBJECT_ID('tempdb..#t') / OBJECT_ID('name') -> a subquery that is 1 when the table (or procedure) exists, else NULL
    int ObjectId(int open, int to)
    {
        int lit = Next(open, to), close = Next(lit, to);
        if (!Is(lit, TSqlTokenType.AsciiStringLiteral) && !Is(lit, TSqlTokenType.UnicodeStringLiteral) || !Is(close, TSqlTokenType.RightParenthesis)) return -1;
        string s = T(lit).Text;
        s = s.Substring(s.IndexOf('\'') + 1).TrimEnd('\'').Replace("''", "'");
        string name = s.Substring(s.LastIndexOf('.') + 1).Trim('[', ']').Replace("'", "''");
        // The subquery yields 1, not the object's id that OBJECT_ID returns, so only checks for
        // NULL behave the same as in SQL Server.
        sb.Append(name.StartsWith('#')
            ? $"(SELECT 1 FROM temp.sqlite_master WHERE name = '{name}' COLLATE NOCASE)"
            : $"(SELECT 1 FROM sqlite_master WHERE name = '{name}' COLLATE NOCASE UNION ALL SELECT 1 FROM __StandIn_Procedure WHERE Name = '{name}')");
        return close;
    }
}
