/*
 * Wraps ADO.NET behind a lazily chosen DbProviderFactory, so the rest of the library can open
 * connections, build commands, fill DataSets and run non-queries, scalars and stored procedures
 * without naming a provider. Methods taking a connection string open and dispose their own
 * connection. Methods taking an IDbConnection or IDbTransaction leave it open for the caller, and
 * the Tran methods run on the transaction's own connection. Every command is built by
 * CreateCommand, and every query result passes through Fill.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace DBACCESS
{
    /// <summary>
    /// 数据访问层: 通过 ADO.NET 抽象类访问数据库, 提供程序由配置 DbProvider 指定(类型全名, 含静态 Instance), 默认 SqlClient
    /// </summary>
    public static class DataAccess
    {
        /// <summary>
        /// Cached factory, filled on first use of Factory and kept for the life of the process.
        /// </summary>
        private static DbProviderFactory factory;

        private static DbProviderFactory Factory
        {
            get
            {
                if (factory == null)
                {
                    // A DbProvider value must be a type name that Type.GetType can resolve,
                    // because the call throws otherwise. That type must also expose a public
                    // static field named Instance holding the factory. An empty or missing value
                    // falls back to SqlClientFactory.
                    string name = ConfigurationManager.AppSettings["DbProvider"];
                    factory = string.IsNullOrEmpty(name)
                        ? System.Data.SqlClient.SqlClientFactory.Instance
                        : (DbProviderFactory)Type.GetType(name, true).GetField("Instance").GetValue(null);
                }
                return factory;
            }
        }

        /// <summary>
        /// Returns a connection that is already open; the caller owns it and must close or dispose
        /// it.
        /// </summary>
        public static IDbConnection GetConn(string connString)
        {
            DbConnection conn = Factory.CreateConnection();
            conn.ConnectionString = connString;
            conn.Open();
            return conn;
        }

        public static IDbTransaction OpenTrans(IDbConnection conn)
        {
            return conn.BeginTransaction();
        }

        public static void Close(IDbConnection conn)
        {
            if (conn != null && conn.State != ConnectionState.Closed)
            {
                conn.Close();
            }
        }

        private static DbCommand CreateCommand(IDbConnection conn, IDbTransaction tran, string sql, IDbDataParameter[] parameters, CommandType type)
        {
            DbCommand cmd = (DbCommand)conn.CreateCommand();
            // A null tran casts to null, which leaves the command outside any transaction.
            cmd.Transaction = (DbTransaction)tran;
            cmd.CommandText = sql;
            cmd.CommandType = type;
            if (parameters != null)
            {
                foreach (IDbDataParameter p in parameters)
                {
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }

        private static DataSet Fill(DbCommand cmd)
        {
            DataSet ds = new DataSet();
            DbDataAdapter da = Factory.CreateDataAdapter();
            da.SelectCommand = cmd;
            da.Fill(ds);
            // Clearing detaches the parameter objects from the command after the read. Their
            // Value, including output values, stays readable, and TranRunProc relies on this.
            cmd.Parameters.Clear();
            return ds;
        }

        public static DataSet ExecDataSetQuery(string connString, string sql, IDbDataParameter[] parameters)
        {
            using (IDbConnection conn = GetConn(connString))
            {
                return Fill(CreateCommand(conn, null, sql, parameters, CommandType.Text));
            }
        }

        /// <summary>
        /// Leaves conn open unless closeConn is true; in that case conn is closed even if the query
        /// throws.
        /// </summary>
        public static DataSet ExecDataSetQuery(IDbConnection conn, string sql, bool closeConn)
        {
            try
            {
                return Fill(CreateCommand(conn, null, sql, null, CommandType.Text));
            }
            finally
            {
                if (closeConn)
                {
                    Close(conn);
                }
            }
        }

        public static DataTable ExecDataTableQuery(string connString, string sql)
        {
            DataSet ds = ExecDataSetQuery(connString, sql, null);
            // Returns null, not an empty table, when the SQL produced no result set.
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        public static int ExecuteNonQuery(string connString, string sql)
        {
            using (IDbConnection conn = GetConn(connString))
            {
                return CreateCommand(conn, null, sql, null, CommandType.Text).ExecuteNonQuery();
            }
        }

        public static T ExecuteScalar<T>(string connString, string sql)
        {
            using (IDbConnection conn = GetConn(connString))
            {
                object value = CreateCommand(conn, null, sql, null, CommandType.Text).ExecuteScalar();
                // A missing row or a NULL cell yields default(T), for example 0 for int. Any other
                // value is converted, so a long 5 becomes int 5, and a value that cannot be
                // converted throws.
                if (value == null || value == DBNull.Value)
                {
                    return default(T);
                }
                return (T)Convert.ChangeType(value, typeof(T));
            }
        }

        public static int TranExecuteNonQuery(IDbTransaction tran, string sql)
        {
            return TranExecuteNonQuery(tran, sql, null);
        }

        public static int TranExecuteNonQuery(IDbTransaction tran, string sql, IDbDataParameter[] parameters)
        {
            DbCommand cmd = CreateCommand(tran.Connection, tran, sql, parameters, CommandType.Text);
            int num = cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            return num;
        }

        public static DataSet TranRunProc(string procName, IDbDataParameter[] parameters, IDbTransaction tran)
        {
            return Fill(CreateCommand(tran.Connection, tran, procName, parameters, CommandType.StoredProcedure));
        }

        public static DataSet TranRunProc(string procName, IDbDataParameter[] parameters, IDbTransaction tran, string[] outNames, out string[] outValues)
        {
            DataSet ds = TranRunProc(procName, parameters, tran);
            // Each outNames[i] is matched case-insensitively against the parameter names. An
            // unmatched name leaves null in outValues[i], and if several parameters match, the
            // last one wins.
            outValues = new string[outNames.Length];
            for (int i = 0; i < outNames.Length; i++)
            {
                foreach (IDbDataParameter p in parameters)
                {
                    if (string.Equals(p.ParameterName, outNames[i], StringComparison.OrdinalIgnoreCase))
                    {
                        outValues[i] = Convert.ToString(p.Value);
                    }
                }
            }
            return ds;
        }

        /// <summary>
        /// The argument order here is connString, parameters, procName, which differs from the
        /// order TranRunProc uses.
        /// </summary>
        public static DataSet RunProc(string connString, IDbDataParameter[] parameters, string procName)
        {
            using (IDbConnection conn = GetConn(connString))
            {
                return Fill(CreateCommand(conn, null, procName, parameters, CommandType.StoredProcedure));
            }
        }

        public static IDbDataParameter CreateInOutParam<T>(string name, DbType type, T value, int size)
        {
            DbParameter p = Factory.CreateParameter();
            p.ParameterName = name;
            p.DbType = type;
            p.Size = size;
            p.Value = value;
            // InputOutput sends value in and lets the procedure overwrite it, so the value can be
            // read back after the call, as TranRunProc does.
            p.Direction = ParameterDirection.InputOutput;
            return p;
        }

        public static IDbDataParameter CreateParam(string name, DbType type, object value)
        {
            DbParameter p = Factory.CreateParameter();
            p.ParameterName = name;
            p.DbType = type;
            // A null value becomes DBNull.Value so that the statement receives SQL NULL.
            p.Value = value ?? DBNull.Value;
            return p;
        }
    }
}
