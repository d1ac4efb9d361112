/*
 * Gives each test its own database: Create points ZenvivelBase.ConnString at a new GUID-named temp
 * file with BrivoVio.Schema.sql as schema and loads SampleData.sql, while Exec and Value run SQL
 * through whatever ConnString holds. That string is one shared static, so the assembly runs tests
 * one at a time.
 */
using System;
using System.IO;
using BrivoVio;
using DBACCESS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivoVio.Tests
{
    /// <summary>
    /// 每个测试一个新的库: 由库的架构脚本建在 SQL Server 替身上, 载入示例数据
    /// </summary>
    public static class TestDb
    {
        public static void Create()
        {
            string file = Path.Combine(Path.GetTempPath(), "brivovio-test-" + Guid.NewGuid().ToString("N") + ".db");
            // Every later Exec and Value follows this string until a test replaces it.
            ZenvivelBase.ConnString = "Data Source=" + file + ";Schema=" + Path.Combine(AppContext.BaseDirectory, "BrivoVio.Schema.sql");
            Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SampleData.sql")));
        }

        public static void Exec(string sql)
        {
            DataAccess.ExecuteNonQuery(ZenvivelBase.ConnString, sql);
        }

        public static string Value(string sql)
        {
            return ZenvivelBase.ExecuteQueryString(sql);
        }
    }
}
