/*
 * Drives SaveBoxDetail2InBill, which books one scanned box against an inbound source bill. Bill
 * seeds a fresh database with a bill of 3 M1/Z1 and 2 M2/Z1, Receive wraps barcode and quantity
 * pairs into a URInBoxDetail, and Received and Stock sum what the call wrote. The cases: the first
 * box creates the receipt wave, a repeated or faulty box changes nothing, the last piece closes
 * the task, and a wave prepared beforehand with ProjectType 1 gathers boxes elsewhere.
 */
using System.Linq;
using BrivoVio;
using BrivoVio.Model;
using Xunit;

namespace BrivoVio.Tests
{
    public class ReceivingTests
    {
        // 来源单: M1/Z1 3 件, M2/Z1 2 件
        static void Bill(string billNo)
        {
            TestDb.Create();
            TestDb.Exec(string.Format(@"
INSERT INTO Wms_InBillMaster(CompanyID, BillNo, BillTypeID, StockID, VendCustID) VALUES ('C01', '{0}', 'IN', 'S01', 'V01')
INSERT INTO Wms_InBillDetail(CompanyID, BillNo, Sequence, MaterialID, SizeID, Qty) VALUES ('C01', '{0}', 1, 'M1', 'Z1', 3)
INSERT INTO Wms_InBillDetail(CompanyID, BillNo, Sequence, MaterialID, SizeID, Qty) VALUES ('C01', '{0}', 2, 'M2', 'Z1', 2)", billNo));
        }

        /// <summary>
        /// Company, personnel P01 and the InRule string pass straight through; each tuple becomes
        /// one BoxDetail line in order.
        /// </summary>
        static BaseModel Receive(string billNo, string box, string inRule, params (string Barcode, int Qty)[] lines)
        {
            return Zenvivel_WMS_URRFID.SaveBoxDetail2InBill(new URInBoxDetail
            {
                CompanyID = "C01", BillNo = billNo, BoxCode = box, PersonnelID = "P01", InRule = inRule,
                ListBoxDetail = lines.Select(l => new BoxDetail { Barcode = l.Barcode, Qty = l.Qty }).ToList()
            });
        }

        /// <summary>
        /// Asserts expecting 0 where no row matches rely on Util.ToInt turning the empty SUM result
        /// into 0.
        /// </summary>
        static int N(string sql) => Util.ToInt(TestDb.Value(sql));

        static int Received(string materialID) => N("SELECT SUM(ReceiptQty) FROM Wms_PickTaskReceiptDetail WHERE MaterialID = '" + materialID + "'");

        static int Stock(string storerID) => N("SELECT SUM(StorerQty) FROM Wms_Inv_MaterialStorer WHERE StorerID = '" + storerID + "'");

        [Fact]
        public void FirstBoxMakesTheWaveAndIsBookedOnce()
        {
            Bill("IB01");
            // Sample barcodes 690001 and 690003 resolve to M1 and M2; the first box creates a wave
            // with ProjectType 0 and books 2 and 2, putting 4 on ST-T001 and 4 in box lines of
            // type 1.
            var md = Receive("IB01", "T001", "", ("690001", 2), ("690003", 2));
            Assert.True(md.IsOK, md.Msg);
            Assert.Equal("0", TestDb.Value("SELECT ProjectType FROM Wms_PickTaskMaster WHERE StockID = 'S01'"));
            Assert.Equal(2, Received("M1"));
            Assert.Equal(2, Received("M2"));
            Assert.Equal(4, Stock("ST-T001"));
            Assert.Equal(4, N("SELECT SUM(Qty) FROM Wms_MaterialBoxDetail WHERE BoxType = '1'"));

            // Submitting T001 again is refused with IsAsk set and leaves M1 at 2.
            md = Receive("IB01", "T001", "", ("690001", 1));
            Assert.False(md.IsOK);
            Assert.True(md.IsAsk);
            Assert.Equal("箱号[T001]已经提交过了,不能再提交!", md.Msg);
            Assert.Equal(2, Received("M1"));
        }

        /// <summary>
        /// The good 690003 line comes first, so these prove a bad later line refuses the whole box:
        /// no receipt and no stock remain. 690002 is a known barcode whose item the bill does not
        /// hold.
        /// </summary>
        [Theory]
        [InlineData("999999", 1, "条码不存在:999999")]
        [InlineData("690002", 1, "条码对应的货号在波次中不存在:690002")]
        [InlineData("690001", 0, "收货数量必须大于0!")]
        public void BadLineRefusesTheWholeBox(string barcode, int qty, string msg)
        {
            Bill("IB01");
            var md = Receive("IB01", "T001", "", ("690003", 1), (barcode, qty));
            Assert.False(md.IsOK);
            Assert.Equal(msg, md.Msg);
            Assert.Equal(0, Received("M2"));
            Assert.Equal(0, Stock("ST-T001"));
        }

        [Fact]
        public void BillWithoutLinesMakesNoWave()
        {
            Bill("IB01");
            // With its lines deleted the bill yields a refusal and no wave row.
            TestDb.Exec("DELETE FROM Wms_InBillDetail");
            var md = Receive("IB01", "T001", "", ("690003", 1));
            Assert.False(md.IsOK);
            Assert.Equal("来源单[IB01]没有明细,不能产生收货波次!", md.Msg);
            Assert.Equal(0, N("SELECT COUNT(1) FROM Wms_PickTaskMaster"));
        }

        [Fact]
        public void SecondBoxJoinsTheWaveAndFullReceiptClosesTheTask()
        {
            Bill("IB01");
            // InRule 1: 按波次收货 (spWMS_UpdateReceiptDetail)
            Assert.True(Receive("IB01", "T001", "1", ("690001", 2), ("690003", 2)).IsOK);
            Assert.Equal("1", TestDb.Value("SELECT TaskStatus FROM Wms_PickTaskPerson WHERE TaskType = '0'"));

            var md = Receive("IB01", "T002", "", ("690001", 1));
            Assert.True(md.IsOK, md.Msg);
            Assert.Equal(1, N("SELECT COUNT(1) FROM Wms_PickTaskMaster"));
            Assert.Equal(3, Received("M1"));
            Assert.Equal(1, Stock("ST-T002"));
            Assert.Equal("2", TestDb.Value("SELECT MIN(TaskStatus) FROM Wms_PickTaskPerson WHERE TaskType = '0'"));
            Assert.Equal(0, N("SELECT COUNT(1) FROM Wms_PickTaskReceiptDetail WHERE ReceiptStatus <> '1'"));

            md = Receive("IB01", "T001", "", ("690003", 1));
            Assert.False(md.IsOK);
            Assert.Equal("来源单已经收货确认! 不能继续收货! ", md.Msg);
        }

        [Fact]
        public void ProjectType1WaveMadeBeforehandReceivesEveryBoxIntoQCUnderTheWaveBox()
        {
            // Wave PW1 with ProjectType 1 exists already for IB02, and storer ST-T003 is added for
            // the third box. The boxes bring 1 M2, then 2 M1 and 1 M2, then 1 M1: 3 M1 and 5
            // pieces in all, every piece on ST-QC and none on the tote storers, with box lines
            // merged per item under one box whose code is PW1.
            Bill("IB02");
            // 收货后播种的波次 PW1 事先做好(收货明细与收货任务)
            TestDb.Exec(@"
INSERT INTO Wms_Bas_Storer(CompanyID, StockID, StorerID, StorerCode, ExtentCode, ParentStorerID, AllowUsed) VALUES ('C01', 'S01', 'ST-T003', 'T003', '4', '', 1)
INSERT INTO Wms_PickTaskMaster(CompanyID, BillNo, StockID, ProjectType, PickType, SowingType, CheckType, InRule, Operator) VALUES ('C01', 'PW1', 'S01', '1', '0', '0', '0', '5', 'U01')
INSERT INTO Wms_PickTaskReceiptDetail(CompanyID, BillNo, Sequence, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, Qty)
VALUES ('C01', 'PW1', 1, 'IB02', 'IN', 'M1', 'Z1', 3), ('C01', 'PW1', 2, 'IB02', 'IN', 'M2', 'Z1', 2)
INSERT INTO Wms_PickTaskPerson(CompanyID, BillNo, Sequence, TaskType, SourceBillNo, SourceBillTypeID, PersonnelID, TaskStatus) VALUES ('C01', 'PW1', 1, '0', 'IB02', 'IN', 'P01', '1')");
            Assert.True(Receive("IB02", "T001", "", ("690003", 1)).IsOK);
            Assert.True(Receive("IB02", "T002", "", ("690001", 2), ("690003", 1)).IsOK);
            var md = Receive("IB02", "T003", "", ("690001", 1));
            Assert.True(md.IsOK, md.Msg);
            Assert.Equal(1, N("SELECT COUNT(1) FROM Wms_PickTaskMaster"));
            Assert.Equal(3, Received("M1"));
            Assert.Equal(5, Stock("ST-QC"));
            Assert.Equal(0, Stock("ST-T001") + Stock("ST-T002") + Stock("ST-T003"));
            // FinishSowing 按箱号 = 波次号找这个箱子
            string boxLines = " FROM Wms_MaterialBoxMaster a INNER JOIN Wms_MaterialBoxDetail b ON a.CompanyID = b.CompanyID AND a.BoxID = b.BoxID WHERE a.BoxCode = 'PW1' AND b.WaveBillNo = 'PW1'";
            Assert.Equal(2, N("SELECT COUNT(1)" + boxLines));
            Assert.Equal(3, N("SELECT SUM(b.Qty)" + boxLines + " AND b.MaterialID = 'M1'"));

            md = Receive("IB02", "T002", "", ("690001", 1));
            Assert.False(md.IsOK);
            Assert.Equal("箱号[T002]已经提交过了,不能再提交!", md.Msg);
        }
    }
}
