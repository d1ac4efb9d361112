/*
 * Runs a scripted pass against a fresh local database. It deletes the old database files, loads
 * two SQL scripts, calls Zenvivel_WMS_URRFID and Zenvivel_WMS_OutTran with fixed sample values,
 * and prints each returned IsOK and Msg through Show. The box identifier returned by
 * GetBoxDetial4BoxOutTran is passed into OutTran_Submit4BoxOutTran. The program then polls
 * OutBoxConfrim_Result_Get until every row reports OutStatus 2.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using BrivoVio;
using BrivoVio.Model;
using DBACCESS;

// 示例: 像 RF 服务层那样调用本库 — 收箱、复核装箱、复核完成、按箱出库交接
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
// The -wal and -shm companions are removed together with the main file so the run starts from an
// empty database; File.Delete does not throw when a file is absent.
foreach (string f in new[] { "example.db", "example.db-wal", "example.db-shm" })
{
    File.Delete(f);
}
// SampleData.sql runs before Example.sql, in separate calls, and each call opens its own
// connection.
DataAccess.ExecuteNonQuery(ZenvivelBase.ConnString, File.ReadAllText("SampleData.sql"));
DataAccess.ExecuteNonQuery(ZenvivelBase.ConnString, File.ReadAllText("Example.sql"));

Show("CheckStorer4InTask T001", Zenvivel_WMS_URRFID.CheckStorer4InTask("C01", new List<string> { "S01", "T001" }));
Show("SaveBoxDetail2InBill IN001/T001", Zenvivel_WMS_URRFID.SaveBoxDetail2InBill(new URInBoxDetail
{
    CompanyID = "C01", BillNo = "IN001", BoxCode = "T001", PersonnelID = "P01", InRule = "5",
    ListBoxDetail = new List<BoxDetail> { new BoxDetail { Barcode = "690001", Qty = 3 }, new BoxDetail { Barcode = "690003", Qty = 2 } }
}));
Show("GetSKUPickQty W1/690001", Zenvivel_WMS_URRFID.GetSKUPickQty("C01", "W1", "690001"));
Show("GetPickQty W1/B01", Zenvivel_WMS_URRFID.GetPickQty("C01", "W1", "B01"));
Show("SaveCheckBoxInfo W1/B01/X001", Zenvivel_WMS_URRFID.SaveCheckBoxInfo(new URCheckBoxDetail
{
    CompanyID = "C01", WaveBillNo = "W1", SowingNo = "B01", BoxCode = "X001", BoxSize = "M", BoxWeight = "2",
    ListBoxDetail = new List<BoxDetail> { new BoxDetail { Barcode = "690001", Qty = 2 }, new BoxDetail { Barcode = "690003", Qty = 1 } }
}));
Show("OutCheckComfirm W1/B01", Zenvivel_WMS_URRFID.OutCheckComfirm("C01", "W1", "B01"));

TableModel box = Zenvivel_WMS_OutTran.GetBoxDetial4BoxOutTran(new[] { "C01", "S01", "X001", "0" });
Show("GetBoxDetial4BoxOutTran X001", box);
// MsgList[0] is taken as the box identifier for the submit call below, so the list must hold at
// least one entry.
string BoxID = box.MsgList[0];
Show("OutTran_Submit4BoxOutTran " + BoxID, Zenvivel_WMS_OutTran.OutTran_Submit4BoxOutTran(
    new[] { "C01", "S01", "U01", "P01", "", "", "", "", "" }, new List<string[]> { new[] { BoxID } }));

// 出库单由后台线程按来源单产生并回写
DataTable result = null;
// Polls at most 50 times, 200 ms apart, so it gives up after about 10 seconds and prints whatever
// the last poll returned.
for (int i = 0; i < 50; i++)
{
    Thread.Sleep(200);
    result = Zenvivel_WMS_OutTran.OutBoxConfrim_Result_Get(new[] { "S01", "" });
    if (result.Select("OutStatus <> 2").Length == 0)
    {
        break;
    }
}
foreach (DataRow dr in result.Rows)
{
    Console.WriteLine("箱 {0} 来源单 {1} 出库单 {2} 状态 {3} 交接人 {4}", dr["BoxCode"], dr["SourceBillNo"], dr["OutBillNo"], dr["OutStatusName"], dr["PersonnelName"]);
}

static void Show(string call, BaseModel md)
{
    Console.WriteLine("{0}: IsOK={1} Msg={2}", call, md.IsOK, md.Msg);
}
