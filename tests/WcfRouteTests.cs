/*
 * Repeats the box handover and the auto-confirm sweep with WMSCallType set to wcf, so their second
 * step goes to a BillService on a loopback port, and checks that failures leave work for the
 * recovery paths. Each test may rewrite the exe config file; Dispose stops the service, clears
 * NLog and restores the saved text so the next test starts on the default route. An NLog
 * MemoryTarget collects messages that tests wait on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NLog;
using NLog.Targets;
using WmsService;
using Xunit;

namespace BrivoVio.Tests
{
    /// <summary>
    /// J14: 箱出库交接第二步经 ZenvivelI_Bill 服务(WMSCallType 不是 ado), 服务为本机回环上的替身
    /// </summary>
    public class WcfRouteTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own port; FreePort binds
        /// port 0 for an OS-chosen port and releases it at once.
        /// </summary>
        private readonly string prefix = "http://127.0.0.1:" + FreePort() + "/";
        /// <summary>
        /// Config path and original text, read before any test edits them, let Dispose undo
        /// SetRoute.
        /// </summary>
        private readonly string configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
        private readonly string configText;
        /// <summary>
        /// Layout is the bare message, so Contains checks match message text only.
        /// </summary>
        private readonly MemoryTarget log = new MemoryTarget { Layout = "${message}" };
        private BillService service;

        public WcfRouteTests()
        {
            configText = File.ReadAllText(configFile);
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteTo(log));
        }

        public void Dispose()
        {
            service?.Stop();
            LogManager.Configuration = null;
            File.WriteAllText(configFile, configText);
            ConfigurationManager.RefreshSection("appSettings");
        }

        [Fact]
        public void J10_ThroughService_MakesAndWritesBackTheSameOutBillsAsAdo()
        {
            // The first run on the default route records the result; a fresh database through the
            // service must then yield identical rows, bill numbers included, and log the async
            // start message.
            NewDb();
            Assert.True(Submit().IsOK);
            string ado = OutBills();
            NewDb();
            SetRoute();
            StartService();
            Assert.True(Submit().IsOK);
            Assert.Equal(ado, OutBills());
            Assert.Contains(log.Logs, s => s.Contains("开始异步调用"));
        }

        [Fact]
        public void J10_ServiceStopped_LeavesTheBoxesForJ12()
        {
            NewDb();
            SetRoute();
            StartService();
            // Stopping right after starting leaves the route on a closed listener: Submit still
            // returns the handover number, the two calls for the two source bills each log an
            // error, and both boxes stay unbilled.
            service.Stop();
            Assert.StartsWith("OB", Submit().Msg);
            Assert.True(SpinWait.SpinUntil(() => log.Logs.Count(s => s.Contains("调用程序出错")) == 2, 30000));
            Assert.Equal("2", TestDb.Value(NotBilled));
            Assert.Equal("0", TestDb.Value("SELECT COUNT(*) FROM Wms_InvOutBillMaster"));

            // Once the service runs again, FinishFailed bills both rows without asking.
            StartService();
            Assert.False(Zenvivel_WMS_OutTran.OutBoxConfrim_Result_FinishFailed(new[] { "C01", "S01" }).IsAsk);
            Assert.Equal("0", TestDb.Value(NotBilled));
        }

        [Fact]
        public void J13_ServiceStopped_LeavesTheSourceBillForTheNextRun()
        {
            NewDb();
            // NewDb seeds no wave master, so one is added an hour old.
            TestDb.Exec(@"
UPDATE Wms_PickTaskPickDetail SET OutStatus = '1'
INSERT INTO Wms_PickTaskMaster(CompanyID, BillNo, StockID, ProjectType, ModifyDTM) VALUES ('C01', 'W1', 'S01', '2', '" + DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss") + @"')
INSERT INTO Wms_MaterialOutTranMaster(CompanyID, LogID, StockID, WaveBillNo, SourceBillNo, SourceBillTypeID, PersonnelID) VALUES ('C01', '1', 'S01', 'W1', 'SO1', 'XS', 'P01')");
            SetRoute();
            // With the service absent the sweep leaves SO1 at status 1 and writes one Auto log
            // row; once started, the next sweep bills SO1 and sets status 2.
            Zenvivel_WMS_OutTran.ExecWMS_AutoOutConfirm(ZenvivelBase.ConnString, new[] { "C01", "S01" });
            Assert.Equal("0", TestDb.Value("SELECT COUNT(*) FROM Wms_PickTaskPickDetail WHERE OutStatus <> '1'"));
            Assert.Equal("1", TestDb.Value("SELECT COUNT(*) FROM Wms_Log WHERE LogFlag = 'Auto'"));

            StartService();
            Zenvivel_WMS_OutTran.ExecWMS_AutoOutConfirm(ZenvivelBase.ConnString, new[] { "C01", "S01" });
            Assert.Equal("SO1", TestDb.Value("SELECT SourceBillNo FROM Wms_InvOutBillMaster"));
            Assert.Equal("2", TestDb.Value("SELECT OutStatus FROM Wms_PickTaskPickDetail WHERE SourceBillNo = 'SO1'"));
        }

        private const string NotBilled = "SELECT COUNT(*) FROM Wms_MaterialOutTranBoxDetail WHERE ISNULL(OutBillNo, '') = ''";

        private void SetRoute()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The indexer needs WMSCallType already present in the config; RefreshSection makes
            // the next AppSettings read see the saved file.
            config.AppSettings.Settings["WMSCallType"].Value = "wcf";
            config.AppSettings.Settings.Add("WmsServiceUrl", prefix + "ZenvivelI_Bill.svc");
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void StartService()
        {
            // Maps WMS01 to the current ConnString, so it must run after NewDb to serve that
            // test's database.
            service = BillService.Start(prefix, new Dictionary<string, string> { { "WMS01", ZenvivelBase.ConnString } });
        }

        // 新库: 波次 W1 的来源单 SO1、SO2 各装一箱, 货在箱储位上
        private static void NewDb()
        {
            TestDb.Create();
            TestDb.Exec(@"
INSERT INTO Wms_PickTaskPickDetail(CompanyID, BillNo, Sequence, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, Qty, PickQty)
  VALUES ('C01', 'W1', 1, 'SO1', 'XS', 'M1', 'Z1', 2, 2), ('C01', 'W1', 2, 'SO2', 'DB', 'M2', 'Z1', 3, 3)
INSERT INTO Wms_MaterialBoxMaster(CompanyID, BoxID, BoxCode, StockID) VALUES ('C01', 'W1-T001', 'T001', 'S01'), ('C01', 'W1-T002', 'T002', 'S01')
INSERT INTO Wms_MaterialBoxDetail(CompanyID, BoxID, Sequence, BoxType, WaveBillNo, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, Qty)
  VALUES ('C01', 'W1-T001', 1, '3', 'W1', 'SO1', 'XS', 'M1', 'Z1', 2), ('C01', 'W1-T002', 1, '3', 'W1', 'SO2', 'DB', 'M2', 'Z1', 3)
INSERT INTO Wms_Inv_MaterialStorer(CompanyID, StockID, StorerID, MaterialID, SizeID, StorerQty)
  VALUES ('C01', 'S01', 'ST-T001', 'M1', 'Z1', 2), ('C01', 'S01', 'ST-T002', 'M2', 'Z1', 3)");
        }

        private static Model.BaseModel Submit()
        {
            return Zenvivel_WMS_OutTran.OutTran_Submit4BoxOutTran(new[] { "C01", "S01", "U01", "P01", "", "", "", "", "" },
                new List<string[]> { new[] { "W1-T001" }, new[] { "W1-T002" } });
        }

        // 等后台线程回写出库单号, 返回回写、出库单、出库箱与出库状态
        private static string OutBills()
        {
            // Waits up to 30 s for every box to be billed, then flattens four ordered queries into
            // pipe-joined rows, one per line, so two runs compare as text.
            Assert.True(SpinWait.SpinUntil(() => TestDb.Value(NotBilled) == "0", 30000));
            return string.Join("\n", new[]
            {
                "SELECT BoxCode, SourceBillNo, OutBillNo, NewSourceBillNo FROM Wms_MaterialOutTranBoxDetail ORDER BY BoxCode",
                "SELECT m.BillNo, WaveBillNo, SourceBillNo, Operator, MaterialID, SizeID, Qty FROM Wms_InvOutBillMaster m JOIN Wms_InvOutBillDetail d ON m.BillNo = d.BillNo ORDER BY m.BillNo, Sequence",
                "SELECT OutBillNo, SourceBillNo, BoxCode FROM Wms_OutBoxMaster ORDER BY OutBillNo, BoxCode",
                "SELECT Sequence, OutStatus FROM Wms_PickTaskPickDetail ORDER BY Sequence"
            }.SelectMany(sql => ZenvivelBase.ExecutQuery(sql).Rows.Cast<DataRow>()).Select(r => string.Join("|", r.ItemArray)));
        }
    }
}
