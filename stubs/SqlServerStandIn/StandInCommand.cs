// Stand-in for SQL Server, used because SQL Server can't run on these machines: the command runs its T-SQL (or
// stored procedure) eagerly through the interpreter and hands back the buffered result sets.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace SqlServerStandIn;

public sealed class StandInCommand : DbCommand
{
    readonly StandInParameterCollection parameters = new();

    public override string CommandText { get; set; } = "";
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection DbConnection { get; set; }
    protected override DbParameterCollection DbParameterCollection => parameters;
    protected override DbTransaction DbTransaction { get; set; }

    /// <summary>
    /// Both bodies are empty. SqlCommand.Cancel tries to stop a running command and
    /// SqlCommand.Prepare creates a prepared statement on the server, while here neither does
    /// anything. CommandTimeout is also never applied.
    /// </summary>
    public override void Cancel() { }
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() => new StandInParameter();

    Interpreter Run()
    {
        var conn = DbConnection as StandInConnection ?? throw new InvalidOperationException("The command has no stand-in connection.");
        if (conn.State != ConnectionState.Open) throw new InvalidOperationException("The connection is not open.");
        var it = new Interpreter(conn);
        var ps = parameters.Items;
        if (CommandType == CommandType.StoredProcedure)
        {
            var args = ps.Where(p => p.Direction != ParameterDirection.ReturnValue).ToList();
            var values = it.RunProcedure(CommandText, args.Select(p => (p.ParameterName, ToDb(p.Value))).ToList());
            for (int k = 0; k < args.Count; k++)
                if (args[k].Direction != ParameterDirection.Input) args[k].Value = FromDb(values[k], args[k].DbType);
            // The return-value parameter is always set to 0 here, whereas SqlCommand gives it the
            // stored procedure's RETURN status.
            foreach (var p in ps.Where(p => p.Direction == ParameterDirection.ReturnValue)) p.Value = 0;
        }
        else if (CommandType == CommandType.Text)
        {
            var scope = new Scope();
            foreach (var p in ps) scope.Declare(Name(p), null, ToDb(p.Value));
            it.RunBatch(CommandText, scope);
            foreach (var p in ps.Where(p => p.Direction != ParameterDirection.Input)) p.Value = FromDb(scope.Get(Name(p)), p.DbType);
        }
        else throw new NotSupportedException("CommandType " + CommandType);
        return it;
    }

    static string Name(DbParameter p) => p.ParameterName.StartsWith('@') ? p.ParameterName : "@" + p.ParameterName;

    /// <summary>A client value as SQLite stores it: null, long, double, string or byte[].</summary>
    static object ToDb(object v) => v switch
    {
        null or DBNull => null,
        string or long or double or byte[] => v,
        bool b => b ? 1L : 0L,
        decimal or float => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        int or short or byte or sbyte or ushort or uint => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    static object FromDb(object v, DbType type)
    {
        if (v == null) return DBNull.Value;
        var inv = CultureInfo.InvariantCulture;
        return type switch
        {
            DbType.Int32 => Convert.ToInt32(v, inv),
            DbType.Int64 => Convert.ToInt64(v, inv),
            DbType.Int16 => Convert.ToInt16(v, inv),
            DbType.Decimal or DbType.Currency => Convert.ToDecimal(v, inv),
            DbType.Double => Convert.ToDouble(v, inv),
            DbType.Boolean => Convert.ToInt64(v, inv) != 0,
            DbType.String or DbType.AnsiString or DbType.StringFixedLength or DbType.AnsiStringFixedLength => Convert.ToString(v, inv),
            _ => v
        };
    }

    public override int ExecuteNonQuery() => Run().Affected;

    public override object ExecuteScalar()
    {
        var r = Run().Results;
        return r.Count == 0 || r[0].Rows.Count == 0 ? null : r[0].Rows[0][0];
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        var results = Run().Results;
        // The results are already buffered, so with CloseConnection the connection closes here at
        // once. SqlCommand closes it only when the returned reader is closed.
        if ((behavior & CommandBehavior.CloseConnection) != 0) DbConnection.Close();
        return new DataTableReader(results.Count > 0 ? results.ToArray() : new[] { new DataTable() });
    }
}

public sealed class StandInParameter : DbParameter
{
    string name = "";
    public override DbType DbType { get; set; } = DbType.String;
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }
    public override string ParameterName { get => name; set => name = value ?? ""; }
    public override int Size { get; set; }
    public override string SourceColumn { get; set; } = "";
    public override bool SourceColumnNullMapping { get; set; }
    public override object Value { get; set; }
    public override void ResetDbType() => DbType = DbType.String;
}

public sealed class StandInParameterCollection : DbParameterCollection
{
    internal readonly List<DbParameter> Items = new();

    public override int Count => Items.Count;
    public override object SyncRoot => Items;
    public override int Add(object value) { Items.Add((DbParameter)value); return Items.Count - 1; }
    public override void AddRange(Array values) { foreach (var v in values) Add(v); }
    public override void Clear() => Items.Clear();
    public override bool Contains(object value) => Items.Contains(value);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => Items.GetEnumerator();
    protected override DbParameter GetParameter(int index) => Items[index];
    protected override DbParameter GetParameter(string parameterName) => Items[Found(parameterName)];
    public override int IndexOf(object value) => Items.IndexOf((DbParameter)value);
    public override int IndexOf(string parameterName) =>
        Items.FindIndex(p => p.ParameterName.TrimStart('@').Equals(parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => Items.Insert(index, (DbParameter)value);
    public override void Remove(object value) => Items.Remove((DbParameter)value);
    public override void RemoveAt(int index) => Items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => Items.RemoveAt(Found(parameterName));
    protected override void SetParameter(int index, DbParameter value) => Items[index] = (DbParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => Items[Found(parameterName)] = (DbParameter)value;

    int Found(string name) => IndexOf(name) is int i && i >= 0 ? i : throw new IndexOutOfRangeException("No parameter named " + name);
}
