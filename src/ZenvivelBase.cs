/*
 * Shared static helpers for the business classes: configuration and resource lookup, the
 * connection string, string parameters, emptiness checks, quote escaping for SQL built with
 * string.Format, query shortcuts and number allocation. Query helpers that take only SQL open and
 * dispose their own connection on ConnString. The overloads that take an IDbConnection leave it
 * open. GetNewBillNo builds on GetMaxCodeByCompany, which keeps one counter row per company and
 * key in Sys_MaxCode.
 */
using System;
using System.Configuration;
using System.Data;
using System.Resources;
using DBACCESS;
using BrivoVio.Model;

namespace BrivoVio
{
    /// <summary>
    /// 业务类的基类: 配置、连接串、参数、查询与编号的公共方法
    /// </summary>
    public class ZenvivelBase
    {
        private static readonly ResourceManager Res = new ResourceManager("BrivoVio.Resources.WMSRes", typeof(ZenvivelBase).Assembly);

        /// <summary>
        /// Read once when the type is initialised; a missing ConnString setting leaves it empty.
        /// </summary>
        public static string ConnString = GetConfig("ConnString");

        public static string sysLang = "CN";

        public static string GetConfig(string key)
        {
            // A missing key returns an empty string rather than null.
            return ConfigurationManager.AppSettings[key] ?? "";
        }

        public static string GetDBID()
        {
            return GetConfig("DBID");
        }

        public static string GetInfo(string key)
        {
            return Res.GetString(key);
        }

        public static IDbDataParameter GetDBParamString(string name, int size, string value)
        {
            return DataAccess.CreateParam(name, DbType.String, value);
        }

        public static bool isNull(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool isNull(DataSet ds)
        {
            // Only the first table is checked, so a DataSet whose first table has no rows counts
            // as empty even if later tables have rows.
            return ds == null || ds.Tables.Count == 0 || isNull(ds.Tables[0]);
        }

        public static bool isNull(DataTable dt)
        {
            return dt == null || dt.Rows.Count == 0;
        }

        public static string SF(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal, for
            // example O'Neil becomes O''Neil; null becomes an empty string.
            return (value ?? "").Replace("'", "''");
        }

        public static string SPF(string value)
        {
            // Also adds the surrounding quotes, so a'b becomes 'a''b'.
            return "'" + SF(value) + "'";
        }

        public static BaseModel ErrorMsg(string msg)
        {
            BaseModel md = new BaseModel();
            md.IsOK = false;
            md.Msg = msg;
            return md;
        }

        public static string GetFirst(DataSet ds)
        {
            // Returns the first cell of the first table as text, or an empty string when there is
            // no row.
            return isNull(ds) ? "" : ds.Tables[0].Rows[0][0].ToString();
        }

        public static DataTable ExecutQuery(string sql)
        {
            using (IDbConnection conn = DataAccess.GetConn(ConnString))
            {
                return ExecutQuery(conn, sql);
            }
        }

        public static DataTable ExecutQuery(IDbConnection conn, string sql)
        {
            DataSet ds = DataAccess.ExecDataSetQuery(conn, sql, false);
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        public static string ExecuteQueryString(string sql)
        {
            using (IDbConnection conn = DataAccess.GetConn(ConnString))
            {
                return ExecuteQueryString(conn, sql);
            }
        }

        public static string ExecuteQueryString(IDbConnection conn, string sql)
        {
            DataTable dt = ExecutQuery(conn, sql);
            return isNull(dt) ? "" : dt.Rows[0][0].ToString();
        }

        public static int ExecuteNonQuery(IDbConnection conn, string sql)
        {
            IDbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 按公司取下一个流水号(每公司每表一个计数器), 左补零到指定长度
        /// </summary>
        public static string GetMaxCodeByCompany(string CompanyID, string TableName, int step, int length)
        {
            // The UPDATE comes first so that an existing counter is incremented. Only when no row
            // exists is one inserted, with step as its start value, and the final SELECT reads
            // what either path left. With step 1 and length 4, the first call returns 0001 and the
            // next returns 0002. PadLeft never truncates, so 12345 stays 12345.
            string sql = @"
UPDATE Sys_MaxCode SET MaxCode = MaxCode + @Step WHERE CompanyID = @CompanyID AND TableName = @TableName
IF NOT EXISTS (SELECT 1 FROM Sys_MaxCode WHERE CompanyID = @CompanyID AND TableName = @TableName)
  INSERT INTO Sys_MaxCode(CompanyID, TableName, MaxCode) VALUES (@CompanyID, @TableName, @Step)
SELECT MaxCode FROM Sys_MaxCode WHERE CompanyID = @CompanyID AND TableName = @TableName
";
            using (IDbConnection conn = DataAccess.GetConn(ConnString))
            {
                IDbTransaction tran = DataAccess.OpenTrans(conn);
                IDbCommand cmd = conn.CreateCommand();
                cmd.Transaction = tran;
                cmd.CommandText = sql;
                cmd.Parameters.Add(DataAccess.CreateParam("@Step", DbType.Int32, step));
                cmd.Parameters.Add(GetDBParamString("@CompanyID", 50, CompanyID));
                cmd.Parameters.Add(GetDBParamString("@TableName", 50, TableName));
                string code = Convert.ToString(cmd.ExecuteScalar());
                // Committed before the number is returned; if anything above throws, the using
                // block disposes the connection without committing.
                tran.Commit();
                return code.PadLeft(length, '0');
            }
        }

        /// <summary>
        /// 新单号: 前缀 + 日期 + 当日流水号(按表、列、前缀计数, 与单据类型无关, 号码不重复)
        /// </summary>
        public static string GetNewBillNo(string table, string column, string prefix, string BillTypeID, int length)
        {
            // The counter key includes the day, for example Wms_InvOutBillMaster.BillNo.CK
            // followed by the eight-digit day, so numbering restarts at 1 each day. The empty
            // CompanyID means all companies share one counter.
            string day = DateTime.Now.ToString("yyyyMMdd");
            return prefix + day + GetMaxCodeByCompany("", table + "." + column + "." + prefix + day, 1, length);
        }
    }
}
