// Stand-in for SQL Server, used because SQL Server can't run on these machines: a connection is one unpooled
// SQLite connection (so #temp tables live as long as it, like a SQL Server session); a missing database file is
// created from the schema script, batch by batch on GO lines, as an installer would.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>Connection string: <c>Data Source=&lt;database file&gt;;Schema=&lt;T-SQL schema script&gt;</c>.</summary>
public sealed class StandInConnection : DbConnection
{
    static readonly object CreateLock = new();
    string connectionString = "";
    internal SqliteConnection Db;
    internal SqliteTransaction Tx;

    public override string ConnectionString { get => connectionString; set => connectionString = value ?? ""; }
    /// <summary>
    /// SqlConnection reports the current database, from Initial Catalog or ChangeDatabase. This
    /// stub always reports main, and its ChangeDatabase always throws.
    /// </summary>
    public override string Database => "main";
    public override string DataSource => Setting("Data Source");
    /// <summary>
    /// SqlConnection gives the SQL Server version string. This stub gives a fixed label with
    /// SQLite's version appended.
    /// </summary>
    public override string ServerVersion => "SqlServerStandIn (SQLite " + (Db?.ServerVersion ?? "") + ")";
    public override ConnectionState State => Db?.State == ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed;

    string Setting(string key) =>
        new DbConnectionStringBuilder { ConnectionString = connectionString }.TryGetValue(key, out var v) ? Convert.ToString(v) : null;

    public override void Open()
    {
        if (State == ConnectionState.Open) throw new InvalidOperationException("The connection is already open.");
        string path = DataSource;
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("The connection string has no Data Source.");
        EnsureDatabase(path, Setting("Schema"));
        OpenFile(path);
    }

    void OpenFile(string path)
    {
        Db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 30 }.ToString());
        Db.Open();
        using var c = Db.CreateCommand();
        c.CommandText = "PRAGMA busy_timeout = 30000;";
        c.ExecuteNonQuery();
    }

    /// <summary>Creates the database in a side file and moves it into place, so no one sees it half made.</summary>
    static void EnsureDatabase(string path, string schema)
    {
        lock (CreateLock)
        {
            if (File.Exists(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".creating";
            try
            {
                using (var c = new StandInConnection())
                {
                    c.OpenFile(tmp);
                    using (var cmd = c.Db.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA journal_mode = WAL; CREATE TABLE __StandIn_Procedure(Name TEXT PRIMARY KEY COLLATE NOCASE, Body TEXT NOT NULL);";
                        cmd.ExecuteNonQuery();
                    }
                    c.Tx = c.Db.BeginTransaction();
                    if (!string.IsNullOrWhiteSpace(schema))
                        foreach (var batch in Regex.Split(File.ReadAllText(schema), @"^[ \t]*GO[ \t]*;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                            new Interpreter(c).RunBatch(batch, new Scope());
                    c.Tx.Commit();
                    c.Tx = null;
                }
                try { File.Move(tmp, path); }
                catch (IOException) when (File.Exists(path)) { } // another process made it first
            }
            finally
            {
                foreach (var f in new[] { tmp, tmp + "-wal", tmp + "-shm" })
                    if (File.Exists(f)) File.Delete(f);
            }
        }
    }

    public override void Close()
    {
        if (Db == null) return;
        Tx?.Dispose();
        Tx = null;
        Db.Dispose();
        Db = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }

    /// <summary>Deferred: the transaction takes SQLite's write lock only at its first write.</summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
        if (State != ConnectionState.Open) throw new InvalidOperationException("The connection is not open.");
        if (Tx != null) throw new InvalidOperationException("The stand-in does not support parallel transactions.");
        Tx = Db.BeginTransaction(deferred: true);
        return new StandInTransaction(this, Tx, isolationLevel);
    }

    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException("The stand-in has one database per file.");
    protected override DbCommand CreateDbCommand() => new StandInCommand { Connection = this };
}

public sealed class StandInTransaction : DbTransaction
{
    StandInConnection conn;
    readonly SqliteTransaction tx;
    readonly IsolationLevel level;

    internal StandInTransaction(StandInConnection conn, SqliteTransaction tx, IsolationLevel level) { this.conn = conn; this.tx = tx; this.level = level; }

    protected override DbConnection DbConnection => conn;
    public override IsolationLevel IsolationLevel => level;

    SqliteTransaction Live => conn != null && conn.Tx == tx ? tx : throw new InvalidOperationException("This transaction has completed; it is no longer usable.");

    public override void Commit() { Live.Commit(); End(); }
    public override void Rollback() { Live.Rollback(); End(); }

    void End()
    {
        tx.Dispose();
        conn.Tx = null;
        conn = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && conn != null && conn.Tx == tx) Rollback();
        base.Dispose(disposing);
    }
}

/// <summary>A T-SQL error, or SQLite's error (as InnerException) with the statement that failed.</summary>
public sealed class StandInException : DbException
{
    public StandInException(string message, Exception inner = null) : base(message, inner) { }
}
