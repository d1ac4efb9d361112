/*
 * Drives the box handover code on a fresh database per test: SaveBill_OutTran for one source bill,
 * GetBoxDetial4BoxOutTran for a box lookup, OutTran_Submit4BoxOutTran whose background thread
 * later writes out-bill numbers onto box rows, FinishFailed for rows that thread left empty, and
 * the ExecWMS_AutoOutConfirm sweep. PackedBoxes seeds the common start and assertions read the
 * tables through TestDb. Tests swap ConnString for an unreadable file only at their end, since
 * every later call would fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace BrivoVio.Tests
{
    /// <summary>
    /// 出库交接: 波次 W1 的两个来源单 SO1(XS)、SO2(DB) 已装箱 W1-T001、W1-T002, 货在箱储位上
    /// </summary>
    public class OutTranTests
    {
        /// <summary>
        /// Company and stock pair for FinishFailed and the sweep.
        /// </summary>
        private static readonly string[] Stock = { "C01", "S01" };

        /// <summary>
        /// Seeds wave W1: SO1/XS as 2 of M1 in W1-T001 and SO2/DB as 3 of M2 in W1-T002, both fully
        /// picked, with the same stock on ST-T001 and ST-T002; ModifyDTM of Days(0) keeps the wave
        /// recent.
        /// </summary>
        private static void PackedBoxes()
        {
            TestDb.Create();
            TestDb.Exec(@"
INSERT INTO Wms_PickTaskMaster(CompanyID, BillNo, StockID, ProjectType, ModifyDTM) VALUES ('C01', 'W1', 'S01', '2', '" + Days(0) + @"')
INSERT INTO Wms_PickTaskPickDetail(CompanyID, BillNo, Sequence, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, Qty, PickQty) VALUES ('C01', 'W1', 1, 'SO1', 'XS', 'M1', 'Z1', 2, 2)
INSERT INTO Wms_PickTaskPickDetail(CompanyID, BillNo, Sequence, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, Qty, PickQty) VALUES ('C01', 'W1', 2, 'SO2', 'DB', 'M2', 'Z1', 3, 3)
INSERT INTO Wms_MaterialBoxMaster(CompanyID, BoxID, BoxCode, StockID) VALUES ('C01', 'W1-T001', 'T001', 'S01')
INSERT INTO Wms_MaterialBoxMaster(CompanyID, BoxID, BoxCode, StockID) VALUES ('C01', 'W1-T002', 'T002', 'S01')
INSERT INTO Wms_MaterialBoxDetail(CompanyID, BoxID, Sequence, BoxType, WaveBillNo, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, BarCode, Qty) VALUES ('C01', 'W1-T001', 1, '3', 'W1', 'SO1', 'XS', 'M1', 'Z1', '690001', 2)
INSERT INTO Wms_MaterialBoxDetail(CompanyID, BoxID, Sequence, BoxType, WaveBillNo, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, BarCode, Qty) VALUES ('C01', 'W1-T002', 1, '3', 'W1', 'SO2', 'DB', 'M2', 'Z1', '690003', 3)
INSERT INTO Wms_Inv_MaterialStorer(CompanyID, StockID, StorerID, MaterialID, SizeID, StorerQty) VALUES ('C01', 'S01', 'ST-T001', 'M1', 'Z1', 2)
INSERT INTO Wms_Inv_MaterialStorer(CompanyID, StockID, StorerID, MaterialID, SizeID, StorerQty) VALUES ('C01', 'S01', 'ST-T002', 'M2', 'Z1', 3)");
        }

        /// <summary>
        /// Returns a time `ago` days back plus one extra hour, as yyyy-MM-dd HH:mm:ss text for SQL
        /// literals; Days(11) is eleven days and an hour before now, Days(0) one hour before.
        /// </summary>
        private static string Days(int ago)
        {
            return DateTime.Now.AddDays(-ago).AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Converts one scalar to decimal so it compares with literals such as 2m.
        /// </summary>
        private static decimal Qty(string sql)
        {
            return Convert.ToDecimal(TestDb.Value(sql));
        }

        /// <summary>
        /// Master fields are positional: company C01, type CK, stock S01, wave W1, the given source
        /// bill and type, then fixed IDs; the one box line is box ID, code and 0.
        /// </summary>
        private static Model.BaseModel SaveBill(string SourceBillNo, string SourceBillTypeID, string BoxCode)
        {
            string[] master = { "C01", "", "CK", "S01", "W1", SourceBillNo, SourceBillTypeID, "P02", "P01", "U01", "" };
            return Zenvivel_WMS_OutTran.SaveBill_OutTran(master, new List<string[]> { new[] { "W1-" + BoxCode, BoxCode, "0" } });
        }

        [Fact]
        public void SaveBill_OutTran_TakesTheBoxOutAndBillsTheSourceBillOnce()
        {
            PackedBoxes();
            // Handing over SO1 with T001 empties ST-T001 but not ST-T002, records the box once,
            // creates SO1's out bill with 2 pieces and an out-box row for T001, and moves only
            // SO1's pick line to status 2.
            var m = SaveBill("SO1", "XS", "T001");
            Assert.True(m.IsOK && !m.IsAsk, m.Msg);
            Assert.Equal(0m, Qty("SELECT StorerQty FROM Wms_Inv_MaterialStorer WHERE StorerID = 'ST-T001'"));
            Assert.Equal(3m, Qty("SELECT StorerQty FROM Wms_Inv_MaterialStorer WHERE StorerID = 'ST-T002'"));
            Assert.Equal("1", TestDb.Value("SELECT COUNT(*) FROM Wms_MaterialOutTranDetail WHERE BoxID = 'W1-T001'"));
            string OutBillNo = TestDb.Value("SELECT BillNo FROM Wms_InvOutBillMaster WHERE SourceBillNo = 'SO1' AND WaveBillNo = 'W1'");
            Assert.Equal(2m, Qty("SELECT SUM(Qty) FROM Wms_InvOutBillDetail WHERE BillNo = '" + OutBillNo + "'"));
            Assert.Equal("T001", TestDb.Value("SELECT BoxCode FROM Wms_OutBoxMaster WHERE OutBillNo = '" + OutBillNo + "'"));
            Assert.Equal("2", TestDb.Value("SELECT OutStatus FROM Wms_PickTaskPickDetail WHERE SourceBillNo = 'SO1'"));
            Assert.Equal("0", TestDb.Value("SELECT OutStatus FROM Wms_PickTaskPickDetail WHERE SourceBillNo = 'SO2'"));

            // A second handover of SO1, even with another box, is refused with the
            // CheckSourceBillNoOutTran text filled with wave and source bill, and the transfer
            // master keeps one row.
            var again = SaveBill("SO1", "XS", "T002");
            Assert.False(again.IsOK);
            Assert.Equal(string.Format(ZenvivelBase.GetInfo("CheckSourceBillNoOutTran"), "W1", "SO1"), again.Msg);
            Assert.Equal("1", TestDb.Value("SELECT COUNT(*) FROM Wms_MaterialOutTranMaster"));
        }

        [Fact]
        public void SaveBill_OutTran_BoxShortOfStockSavesNothing()
        {
            PackedBoxes();
            // With ST-T001 at 1 but the box holding 2, the save fails with WMS_MaterialOutTran7
            // filled with TS-001, M and 1, and the following asserts show it wrote nothing.
            TestDb.Exec("UPDATE Wms_Inv_MaterialStorer SET StorerQty = 1 WHERE StorerID = 'ST-T001'");
            var m = SaveBill("SO1", "XS", "T001");
            Assert.False(m.IsOK);
            Assert.Equal(string.Format(FrmWMS_GetRes.GetInfo("WMS_MaterialOutTran7"), "TS-001", "M", "1"), m.Msg);
            Assert.Equal("0", TestDb.Value("SELECT COUNT(*) FROM Wms_MaterialOutTranMaster"));
            Assert.Equal(1m, Qty("SELECT StorerQty FROM Wms_Inv_MaterialStorer WHERE StorerID = 'ST-T001'"));
            Assert.Equal("0", TestDb.Value("SELECT OutStatus FROM Wms_PickTaskPickDetail WHERE SourceBillNo = 'SO1'"));
        }

        [Fact]
        public void GetBoxDetial4BoxOutTran_AnswersThePackedBoxOrItsError()
        {
            PackedBoxes();
            // Arguments are company, stock, box code and 1; success puts box ID and wave in
            // MsgList[0..1], the quantity 2 in MsgList[2], and one TS-001 line in the table.
            var m = Zenvivel_WMS_OutTran.GetBoxDetial4BoxOutTran(new[] { "C01", "S01", "T001", "1" });
            Assert.True(m.IsOK, m.Msg);
            Assert.Equal(new[] { "W1-T001", "W1" }, m.MsgList.GetRange(0, 2));
            Assert.Equal(2m, Convert.ToDecimal(m.MsgList[2]));
            Assert.Equal("TS-001", Assert.Single(m.table.Select())["MaterialCode"]);

            var unknown = Zenvivel_WMS_OutTran.GetBoxDetial4BoxOutTran(new[] { "C01", "S01", "T009", "1" });
            Assert.False(unknown.IsOK);
            Assert.Equal("箱号[T009]不存在!", unknown.Msg);
        }

        // 等后台线程回写出库单号
        private static void WaitForOutBills()
        {
            // Polls up to 100 times 100 ms apart, about ten seconds, until no box row has an empty
            // or NULL OutBillNo, and returns quietly on timeout so the caller's asserts fail
            // instead; the last 300 ms lets the thread finish its remaining writes.
            for (int i = 0; i < 100 && TestDb.Value("SELECT COUNT(*) FROM Wms_MaterialOutTranBoxDetail WHERE ISNULL(OutBillNo, '') = ''") != "0"; i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(300);
        }

        [Fact]
        public void OutTran_Submit4BoxOutTran_BillsEachSourceBillInTheBackground()
        {
            PackedBoxes();
            // 来源单 SO1 的第二箱 W1-T003, 在第二次交接中出库
            TestDb.Exec(@"
INSERT INTO Wms_Bas_Storer(CompanyID, StockID, StorerID, StorerCode, ExtentCode, ParentStorerID, AllowUsed) VALUES ('C01', 'S01', 'ST-T003', 'T003', '4', '', 1)
INSERT INTO Wms_MaterialBoxMaster(CompanyID, BoxID, BoxCode, StockID) VALUES ('C01', 'W1-T003', 'T003', 'S01')
INSERT INTO Wms_MaterialBoxDetail(CompanyID, BoxID, Sequence, BoxType, WaveBillNo, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, BarCode, Qty) VALUES ('C01', 'W1-T003', 1, '3', 'W1', 'SO1', 'XS', 'M2', 'Z1', '690003', 1)
INSERT INTO Wms_Inv_MaterialStorer(CompanyID, StockID, StorerID, MaterialID, SizeID, StorerQty) VALUES ('C01', 'S01', 'ST-T003', 'M2', 'Z1', 1)");
            // Submit master: company, stock, U01, P01 and five empty fields; boxes are named by
            // box ID only.
            string[] master = { "C01", "S01", "U01", "P01", "", "", "", "", "" };
            var m = Zenvivel_WMS_OutTran.OutTran_Submit4BoxOutTran(master, new List<string[]> { new[] { "W1-T001" }, new[] { "W1-T002" } });
            Assert.True(m.IsOK, m.Msg);
            // Submission returns at once with the handover bill number, starting OB, in Msg; out
            // bills come from the background thread, hence the wait.
            Assert.StartsWith("OB", m.Msg);
            WaitForOutBills();
            // T002's written-back number must be SO2's out bill, and two distinct numbers mean one
            // out bill per source bill.
            Assert.Equal(TestDb.Value("SELECT BillNo FROM Wms_InvOutBillMaster WHERE SourceBillNo = 'SO2' AND SourceBillTypeID = 'DB'"),
                TestDb.Value("SELECT OutBillNo FROM Wms_MaterialOutTranBoxDetail WHERE BoxCode = 'T002'"));
            Assert.Equal("2", TestDb.Value("SELECT COUNT(DISTINCT OutBillNo) FROM Wms_MaterialOutTranBoxDetail"));

            // The second argument is a SQL fragment appended to the result query, here narrowing
            // it through alias a to this handover bill; both boxes must read as shipped under one
            // person.
            var list = Zenvivel_WMS_OutTran.OutBoxConfrim_Result_Get(new[] { "S01", "AND a.BillNo = '" + m.Msg + "'" });
            Assert.Equal(2, list.Rows.Count);
            foreach (System.Data.DataRow dr in list.Rows)
            {
                Assert.Equal("已出库", dr["OutStatusName"]);
                Assert.Equal("张三", dr["PersonnelName"]);
            }

            // 同一来源单的第二次交接产生第二张出库单, 只含这次的箱
            Assert.True(Zenvivel_WMS_OutTran.OutTran_Submit4BoxOutTran(master, new List<string[]> { new[] { "W1-T003" } }).IsOK);
            // After the second handover every storer row is 0 and SO1 has two out bills; the joins
            // through OutBillNo show T001's bill holds its 2 of M1 and T003's only 1, so each bill
            // covers just its own boxes.
            WaitForOutBills();
            Assert.Equal("0", TestDb.Value("SELECT COUNT(*) FROM Wms_Inv_MaterialStorer WHERE StorerQty <> 0"));
            Assert.Equal("2", TestDb.Value("SELECT COUNT(*) FROM Wms_InvOutBillMaster WHERE SourceBillNo = 'SO1'"));
            string lines = " FROM Wms_InvOutBillDetail d INNER JOIN Wms_MaterialOutTranBoxDetail b ON d.BillNo = b.OutBillNo WHERE b.BoxCode = ";
            Assert.Equal(2m, Qty("SELECT SUM(d.Qty)" + lines + "'T001' AND d.MaterialID = 'M1'"));
            Assert.Equal(1m, Qty("SELECT SUM(d.Qty)" + lines + "'T003'"));
            // With every box billed, nothing remains off status 2 and FinishFailed succeeds
            // without asking.
            Assert.Empty(Zenvivel_WMS_OutTran.OutBoxConfrim_Result_Get(new[] { "S01", "" }).Select("OutStatus <> 2"));
            var redo = Zenvivel_WMS_OutTran.OutBoxConfrim_Result_FinishFailed(Stock);
            Assert.True(redo.IsOK && !redo.IsAsk, redo.Msg);

            // 已出库的箱再产生出库单被拒绝
            TestDb.Exec("UPDATE Wms_MaterialOutTranBoxDetail SET OutBillNo = NULL, NewSourceBillNo = NULL WHERE BoxCode = 'T003'");
            Assert.True(Zenvivel_WMS_OutTran.OutBoxConfrim_Result_FinishFailed(Stock).IsAsk);
            Assert.Equal("2", TestDb.Value("SELECT COUNT(*) FROM Wms_InvOutBillMaster WHERE SourceBillNo = 'SO1'"));

            // Resubmitting a box already handed over is refused, and the message quotes its code.
            var again = Zenvivel_WMS_OutTran.OutTran_Submit4BoxOutTran(master, new List<string[]> { new[] { "W1-T001" } });
            Assert.False(again.IsOK);
            Assert.Contains("'T001'", again.Msg);

            // 后台线程遇到数据库错误只记日志, 不抛出(否则整个进程退出); 没回写的箱留给 FinishFailed
            ZenvivelBase.ConnString = NotADatabase();
            // The thread body is invoked directly with this handover's number, so Record.Exception
            // sees anything it throws.
            Assert.Null(Record.Exception(() => new Zenvivel_WMS_OutTran.OutBoxConfrimInThread("C01", "S01", "U01", "P01", m.Msg).OutBoxConfrim_Confirm_Second_Third()));
        }

        [Fact]
        public void OutBoxConfrim_Result_FinishFailed_BillsABoxWithoutOutBill()
        {
            PackedBoxes();
            // Leaves handover OB1 holding box T001 with no OutBillNo; FinishFailed must make SO1's
            // out bill and write its number onto that row.
            TestDb.Exec(@"
INSERT INTO Wms_MaterialOutTranBoxMaster(CompanyID, BillNo, StockID, Operator, PersonnelID) VALUES ('C01', 'OB1', 'S01', 'U01', 'P01')
INSERT INTO Wms_MaterialOutTranBoxDetail(CompanyID, BillNo, BoxID, BoxCode, SourceBillNo, SourceBillTypeID, WaveBillNo) VALUES ('C01', 'OB1', 'W1-T001', 'T001', 'SO1', 'XS', 'W1')");
            var m = Zenvivel_WMS_OutTran.OutBoxConfrim_Result_FinishFailed(Stock);
            Assert.True(m.IsOK && !m.IsAsk, m.Msg);
            string OutBillNo = TestDb.Value("SELECT BillNo FROM Wms_InvOutBillMaster WHERE SourceBillNo = 'SO1' AND WaveBillNo = 'W1'");
            Assert.NotEqual("", OutBillNo);
            Assert.Equal(OutBillNo, TestDb.Value("SELECT OutBillNo FROM Wms_MaterialOutTranBoxDetail"));
        }

        [Fact]
        public void ExecWMS_AutoOutConfirm_BillsHandedOverSourceBillsOfTheLastTenDays()
        {
            PackedBoxes();
            // Marks both pick lines handed over, ages the wave to eleven days, past the ten in the
            // test name, and logs one transfer master per source bill; the sweep must then bill
            // nothing.
            TestDb.Exec(@"
UPDATE Wms_PickTaskPickDetail SET OutStatus = '1'
UPDATE Wms_PickTaskMaster SET ModifyDTM = '" + Days(11) + @"'
INSERT INTO Wms_MaterialOutTranMaster(CompanyID, LogID, StockID, WaveBillNo, SourceBillNo, SourceBillTypeID, PersonnelID) VALUES ('C01', '1', 'S01', 'W1', 'SO1', 'XS', 'P01')
INSERT INTO Wms_MaterialOutTranMaster(CompanyID, LogID, StockID, WaveBillNo, SourceBillNo, SourceBillTypeID, PersonnelID) VALUES ('C01', '2', 'S01', 'W1', 'SO2', 'DB', 'P01')");
            Zenvivel_WMS_OutTran.ExecWMS_AutoOutConfirm(ZenvivelBase.ConnString, Stock);
            Assert.Equal("0", TestDb.Value("SELECT COUNT(*) FROM Wms_InvOutBillMaster"));

            TestDb.Exec("UPDATE Wms_PickTaskMaster SET ModifyDTM = '" + Days(0) + "'");
            // With the wave recent again, one run of ExecWMS_AutoOutConfirm_Lun bills both source
            // bills: 2 plus 3 gives 5 pieces and every pick line reaches status 2.
            new Zenvivel_WMS_OutTran.ExecWMS_AutoOutConfirm_thread("C01", Stock).ExecWMS_AutoOutConfirm_Lun();
            Assert.Equal("2", TestDb.Value("SELECT COUNT(*) FROM Wms_InvOutBillMaster WHERE WaveBillNo = 'W1'"));
            Assert.Equal(5m, Qty("SELECT SUM(Qty) FROM Wms_InvOutBillDetail"));
            Assert.Equal("0", TestDb.Value("SELECT COUNT(*) FROM Wms_PickTaskPickDetail WHERE OutStatus <> '2'"));

            // 后台轮询遇到数据库错误不抛出
            ZenvivelBase.ConnString = NotADatabase();
            Assert.Null(Record.Exception(() => new Zenvivel_WMS_OutTran.ExecWMS_AutoOutConfirm_thread("C01", Stock).ExecWMS_AutoOutConfirm_Lun()));
        }

        /// <summary>
        /// Writes plain text to a new temp file and returns a connection string on it, so any later
        /// query fails to open a database.
        /// </summary>
        private static string NotADatabase()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "not a database");
            return "Data Source=" + file;
        }
    }
}
