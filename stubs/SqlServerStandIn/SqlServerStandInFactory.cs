// Stand-in for SQL Server, used because SQL Server can't run on these machines: the ADO.NET provider factory
// (load it as "SqlServerStandIn.SqlServerStandInFactory, SqlServerStandIn" and use its static Instance).
using System.Data.Common;

namespace SqlServerStandIn;

public sealed class SqlServerStandInFactory : DbProviderFactory
{
    public static readonly SqlServerStandInFactory Instance = new();

    SqlServerStandInFactory() { }

    public override bool CanCreateDataAdapter => true;
    public override DbConnection CreateConnection() => new StandInConnection();
    public override DbCommand CreateCommand() => new StandInCommand();
    public override DbParameter CreateParameter() => new StandInParameter();
    public override DbDataAdapter CreateDataAdapter() => new StandInDataAdapter();
}

/// <summary>Fill(DataSet) gives Table, Table1, ... one per result set (DbDataAdapter reads the command's reader).</summary>
public sealed class StandInDataAdapter : DbDataAdapter
{
}
