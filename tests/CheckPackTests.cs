using System.Collections.Generic;
using System.Linq;
using BrivoVio;
using BrivoVio.Model;
using Xunit;

namespace BrivoVio.Tests
{
    public class CheckPackTests
    {
        // 已拣波次 W1: 来源单 SO1 (M1/Z1 2 件, 条码 690001) 与 SO2 (M2/Z1 1 件, 条码 690003) 同在播种位 B01, 往来单位都是 K1;
        // 需要播种时货在 OC, 不需要播种(PickType '0')时已在播种位
        private static void Wave(string pickType, string sowingType)
        {
            TestDb.Create();
            // sowed is spliced into the UPDATE as SQL text. For PickType '0' it is the column name
            // PickQty, so SowingQty copies PickQty (2 for SO1, 1 for SO2). Otherwise it is the
            // literal 0, which leaves every line still to sow.
            string sowed = pickType == "0" ? "PickQty" : "0";
            // storer decides which Wms_Inv_MaterialStorer rows receive the stock of M1 (2) and M2
            // (1), so the sowing cases start with nothing at ST-B01.
            string storer = pickType == "0" ? "ST-B01" : "ST-OC";
            // Each pick detail line starts with PickQty equal to Qty. The five Wms_PickTaskPerson
            // tasks for P01 and P02 all start at TaskStatus '1', which
            // CheckCompletesOnlyWhenAllPickedGoodsArePacked later expects to be moved to '2'.
            TestDb.Exec($@"
INSERT INTO Wms_PickTaskMaster(CompanyID, BillNo, StockID, ProjectType, PickType, SowingType, CheckType, Operator) VALUES ('C01', 'W1', 'S01', '2', '{pickType}', '{sowingType}', '0', 'U01')
INSERT INTO Wms_PickTaskPickDetail(CompanyID, BillNo, Sequence, SourceBillNo, SourceBillTypeID, VendCustID, StorerID, SowingStorerID, MaterialID, SizeID, Qty, PickQty)
VALUES ('C01', 'W1', 1, 'SO1', 'XS', 'K1', 'ST-QC', 'ST-B01', 'M1', 'Z1', 2, 2), ('C01', 'W1', 2, 'SO2', 'XS', 'K1', 'ST-QC', 'ST-B01', 'M2', 'Z1', 1, 1)
UPDATE Wms_PickTaskPickDetail SET SowingQty = {sowed}
INSERT INTO Wms_PickTaskOutDetail(CompanyID, BillNo, Sequence, SourceBillNo, SourceBillTypeID, VendCustID, SowingStorerID, MaterialID, SizeID, Qty)
VALUES ('C01', 'W1', 1, 'SO1', 'XS', 'K1', 'ST-B01', 'M1', 'Z1', 2), ('C01', 'W1', 2, 'SO2', 'XS', 'K1', 'ST-B01', 'M2', 'Z1', 1)
INSERT INTO Wms_PickTaskPerson(CompanyID, BillNo, Sequence, TaskType, SourceBillNo, SourceBillTypeID, PersonnelID, TaskStatus)
VALUES ('C01', 'W1', 1, '2', 'SO1', 'XS', 'P01', '1'), ('C01', 'W1', 2, '2', 'SO2', 'XS', 'P01', '1'), ('C01', 'W1', 3, '3', '', '', 'P01', '1'),
       ('C01', 'W1', 4, '5', 'SO1', 'XS', 'P02', '1'), ('C01', 'W1', 5, '5', 'SO2', 'XS', 'P02', '1')
INSERT INTO Wms_Inv_MaterialStorer(CompanyID, StockID, StorerID, MaterialID, SizeID, StorerQty)
VALUES ('C01', 'S01', '{storer}', 'M1', 'Z1', 2), ('C01', 'S01', '{storer}', 'M2', 'Z1', 1)");
        }

        /// <summary>
        /// Every call targets company C01, wave W1 and sowing position B01, with box size S and
        /// weight 1. Only the box code and the lines vary, giving one BoxDetail per tuple in the
        /// order given.
        /// </summary>
        private static BaseModel Pack(string boxCode, params (string Barcode, int Qty)[] lines)
        {
            return Zenvivel_WMS_URRFID.SaveCheckBoxInfo(new URCheckBoxDetail
            {
                CompanyID = "C01", WaveBillNo = "W1", SowingNo = "B01", BoxCode = boxCode, BoxSize = "S", BoxWeight = "1",
                ListBoxDetail = lines.Select(l => new BoxDetail { Barcode = l.Barcode, Qty = l.Qty }).ToList()
            });
        }

        private static int Qty(string sql)
        {
            return Util.ToInt(TestDb.Value(sql));
        }

        /// <summary>
        /// Filters on storer and material only, leaving company, stock and size out, since the
        /// fixture uses a single C01, S01 and Z1.
        /// </summary>
        private static int Stock(string storerID, string materialID)
        {
            return Qty($"SELECT StorerQty FROM Wms_Inv_MaterialStorer WHERE StorerID = '{storerID}' AND MaterialID = '{materialID}'");
        }

        [Fact]
        public void SkuPickQtyTellsWhetherTheSkuIsFullyPicked()
        {
            Wave("1", "0");
            // Msg carries the picked quantity for the barcode and IsOK tells whether it reaches
            // the line's Qty. SO1 has Qty 2 and PickQty 2, so Msg is "2" and IsOK is true.
            var md = Zenvivel_WMS_URRFID.GetSKUPickQty("C01", "W1", "690001");
            Assert.True(md.IsOK);
            Assert.Equal("2", md.Msg);

            // With PickQty cut to 1 of 2, Msg reports "1" and IsOK turns false.
            TestDb.Exec("UPDATE Wms_PickTaskPickDetail SET PickQty = 1 WHERE Sequence = 1");
            md = Zenvivel_WMS_URRFID.GetSKUPickQty("C01", "W1", "690001");
            Assert.False(md.IsOK);
            Assert.Equal("1", md.Msg);

            // A barcode the wave does not contain gets a message naming that barcode instead of a
            // quantity.
            md = Zenvivel_WMS_URRFID.GetSKUPickQty("C01", "W1", "690002");
            Assert.Equal("条码在波次内不存在:690002", md.Msg);
        }

        [Fact]
        public void PickQtyTellsWhetherTheSowingPositionIsFullyPicked()
        {
            Wave("1", "0");
            // Picked quantities are summed over the sowing position: 2 for SO1 plus 1 for SO2
            // gives "3".
            var md = Zenvivel_WMS_URRFID.GetPickQty("C01", "W1", "B01");
            Assert.True(md.IsOK);
            Assert.Equal("3", md.Msg);

            // Dropping SO2's PickQty to 0 leaves 2 of 3 picked, so IsOK is false and Msg is "2".
            TestDb.Exec("UPDATE Wms_PickTaskPickDetail SET PickQty = 0 WHERE Sequence = 2");
            md = Zenvivel_WMS_URRFID.GetPickQty("C01", "W1", "B01");
            Assert.False(md.IsOK);
            Assert.Equal("2", md.Msg);
        }

        [Fact]
        public void CheckBoxSowsFromOcAndPacksTheSourceBillIntoTheBox()
        {
            // PickType '1' leaves both goods at ST-OC with SowingQty 0, so this Pack has to sow
            // before it can pack.
            Wave("1", "0");
            var md = Pack("X01", ("690001", 2));
            Assert.True(md.IsOK, md.Msg);

            // The type '3' box detail row takes its wave, source bill, bill type and customer from
            // the pick detail, here W1/SO1/XS/K1.
            Assert.Equal("W1/SO1/XS/K1", TestDb.Value("SELECT CONCAT(d.WaveBillNo, '/', d.SourceBillNo, '/', d.SourceBillTypeID, '/', d.VendCustID) FROM Wms_MaterialBoxDetail d INNER JOIN Wms_MaterialBoxMaster m ON d.BoxID = m.BoxID WHERE m.BoxCode = 'X01' AND d.BoxType = '3'"));
            Assert.Equal(2, Qty("SELECT SowingQty FROM Wms_PickTaskPickDetail WHERE Sequence = 1"));
            Assert.Equal(2, Qty("SELECT BoxQty FROM Wms_PickTaskOutDetail WHERE Sequence = 1"));
            // Stock follows the goods: the 2 pieces leave ST-OC, are sowed to ST-B01 and end in
            // the box's own storer (StorerCode X01, ExtentCode '4'), so both earlier storers show
            // 0.
            Assert.Equal(0, Stock("ST-OC", "M1"));
            Assert.Equal(0, Stock("ST-B01", "M1"));
            Assert.Equal(2, Stock(TestDb.Value("SELECT StorerID FROM Wms_Bas_Storer WHERE StorerCode = 'X01' AND ExtentCode = '4'"), "M1"));

            // Reusing box code X01 in the same wave is answered with a question rather than a
            // plain failure: IsAsk is set and Msg names the wave and the box.
            md = Pack("X01", ("690003", 1));
            Assert.True(md.IsAsk);
            Assert.Equal("波次[W1]已经存在复核的箱号[X01]", md.Msg);
        }

        [Fact]
        public void CheckBoxRefusesWhatCannotBeSowedOrPacked()
        {
            Wave("1", "0");
            // An unknown barcode is refused with a message naming it.
            Assert.Equal("条码[999]不存在", Pack("X01", ("999", 1)).Msg);

            // With only 1 piece at ST-OC against 2 to sow, the call fails with the stock-shortage
            // message.
            TestDb.Exec("UPDATE Wms_Inv_MaterialStorer SET StorerQty = 1 WHERE StorerID = 'ST-OC' AND MaterialID = 'M1'");
            Assert.Equal("货品[TS-001][M]库存不足,不能播种!", Pack("X01", ("690001", 2)).Msg);

            // 播种最多播到已拣未播的数量, 超出的在装箱时拒绝; 已播的留在播种位, 再装箱不重复播种
            TestDb.Exec("UPDATE Wms_Inv_MaterialStorer SET StorerQty = 2 WHERE StorerID = 'ST-OC' AND MaterialID = 'M1'");
            // Worked: with PickQty 2 and SowingQty 0, 2 pieces can be sowed and 2 checked. A
            // request for 3 therefore fails at packing, but only after sowing has moved 2 pieces
            // to ST-B01.
            Assert.Equal("条码[690001]的数量[3]大于可复核数量[2]!", Pack("X01", ("690001", 3)).Msg);
            Assert.Equal(2, Stock("ST-B01", "M1"));
            Assert.True(Pack("X01", ("690001", 2)).IsOK);
            Assert.Equal(0, Stock("ST-OC", "M1"));

            // 播种出错时不装箱, 即使货已在播种位上
            TestDb.Exec("UPDATE Wms_PickTaskPickDetail SET SowingQty = PickQty WHERE Sequence = 2; UPDATE Wms_Inv_MaterialStorer SET StorerID = 'ST-B01' WHERE MaterialID = 'M2'");
            // SO2 is marked fully sowed with its piece already at ST-B01. spWMS_UpdateSowingInfo
            // is then replaced by a procedure that only returns, so the sowing step does none of
            // its work. Pack X02 must then fail and leave M2's 1 piece at ST-B01.
            TestDb.Exec("ALTER PROCEDURE spWMS_UpdateSowingInfo AS RETURN");
            Assert.False(Pack("X02", ("690003", 1)).IsOK);
            Assert.Equal(1, Stock("ST-B01", "M2"));
        }

        [Fact]
        public void MixedSourceBillsShareABoxOnlyWhenCheckingPerCustomer()
        {
            Wave("1", "0");
            // Under SowingType '0', SO1 and SO2 are refused in one box with code 1058, even though
            // both belong to customer K1.
            Assert.Equal("装箱失败1058!", Pack("X01", ("690001", 2), ("690003", 1)).Msg);

            // SowingType '1' with SO2 moved to customer K2 is refused with code 1078. A mixed box
            // therefore needs both that sowing type and one shared customer.
            TestDb.Exec("UPDATE Wms_PickTaskMaster SET SowingType = '1'; UPDATE Wms_PickTaskPickDetail SET VendCustID = 'K2' WHERE Sequence = 2");
            Assert.Equal("装箱失败1078!", Pack("X01", ("690001", 2), ("690003", 1)).Msg);

            TestDb.Exec("UPDATE Wms_PickTaskPickDetail SET VendCustID = 'K1' WHERE Sequence = 2");
            // Back on K1, the mixed box is accepted and its type '3' rows cover both source bills.
            // Its BoxID is the wave and box code joined by a hyphen, W1-X01.
            var md = Pack("X01", ("690001", 2), ("690003", 1));
            Assert.True(md.IsOK, md.Msg);
            Assert.Equal("SO1,SO2", TestDb.Value("SELECT CONCAT(MIN(SourceBillNo), ',', MAX(SourceBillNo)) FROM Wms_MaterialBoxDetail WHERE BoxID = 'W1-X01' AND BoxType = '3'"));
        }

        [Fact]
        public void PickedBoxIsPackedOnceItsSourceBillIsPicked()
        {
            Wave("1", "0");
            // Box X05 already holds 2 of M1 for SO1 as a type '5' row, with a matching
            // Wms_LogPackPickBox entry. Meanwhile SO1 is picked only 1 of its 2.
            TestDb.Exec(@"
INSERT INTO Wms_MaterialBoxMaster(CompanyID, BoxID, BoxCode, StockID) VALUES ('C01', 'W1-X05', 'X05', 'S01')
INSERT INTO Wms_MaterialBoxDetail(CompanyID, BoxID, Sequence, BoxType, WaveBillNo, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, BarCode, Qty)
VALUES ('C01', 'W1-X05', 1, '5', 'W1', 'SO1', 'XS', 'M1', 'Z1', '690001', 2)
INSERT INTO Wms_LogPackPickBox(CompanyID, BillNo, SowingNo, BoxCode, PersonnelID) VALUES ('C01', 'W1', 'ST-B01', 'X05', 'P01')
UPDATE Wms_PickTaskPickDetail SET PickQty = 1 WHERE Sequence = 1");
            // The row is read by position. Its first six values match what Pack sends as company,
            // wave, sowing number, box code, size and weight. Later values include SO1, XS, 2 and
            // the ST-B01 storer also used in the log row.
            var list = new List<string[]> { new[] { "C01", "W1", "B01", "X05", "S", "1", "WMS_MaterialPick_Cust", "SO1", "XS", "2", "U01", "P01", "U01", "ST-B01" } };

            // The call is refused while SO1's PickQty (1) is below its Qty (2), and it succeeds
            // once PickQty reaches 2.
            Assert.Equal("来源单[SO1]还没有拣货完成,不能复核装箱!", Zenvivel_WMS_URRFID.TransURCheckBoxDetail(list).Msg);

            TestDb.Exec("UPDATE Wms_PickTaskPickDetail SET PickQty = 2 WHERE Sequence = 1");
            var md = Zenvivel_WMS_URRFID.TransURCheckBoxDetail(list);
            Assert.True(md.IsOK, md.Msg);
            // Success turns the picked box into type '3' rows totalling 2, puts the stock under
            // the box storer ST-X05 and sets the log row's IsFlag to '1'.
            Assert.Equal(2, Qty("SELECT SUM(Qty) FROM Wms_MaterialBoxDetail WHERE BoxID = 'W1-X05' AND BoxType = '3'"));
            Assert.Equal(2, Stock("ST-X05", "M1"));
            Assert.Equal("1", TestDb.Value("SELECT IsFlag FROM Wms_LogPackPickBox"));
        }

        [Fact]
        public void CheckCompletesOnlyWhenAllPickedGoodsArePacked()
        {
            // PickType '0' starts both goods fully sowed at ST-B01, so no sowing is needed in this
            // test.
            Wave("0", "0");
            Assert.True(Pack("X01", ("690001", 2)).IsOK);
            // Confirmation is refused while SO2's 1 piece of M2 is not yet in a box.
            Assert.Equal("波次[W1]播种位[B01]还有数量没有复核!", Zenvivel_WMS_URRFID.OutCheckComfirm("C01", "W1", "B01").Msg);

            // With M2's stock at 0, packing fails with the insufficient-stock message even though
            // nothing needs sowing.
            TestDb.Exec("UPDATE Wms_Inv_MaterialStorer SET StorerQty = 0 WHERE MaterialID = 'M2'");
            Assert.Equal("复核装箱存在库存不足的情况", Pack("X02", ("690003", 1)).Msg);
            TestDb.Exec("UPDATE Wms_Inv_MaterialStorer SET StorerQty = 1 WHERE MaterialID = 'M2'");
            Assert.True(Pack("X02", ("690003", 1)).IsOK);

            // Once both lines are packed, confirmation succeeds and no Wms_PickTaskPerson row is
            // left with a TaskStatus other than '2'.
            var md = Zenvivel_WMS_URRFID.OutCheckComfirm("C01", "W1", "B01");
            Assert.True(md.IsOK, md.Msg);
            Assert.Equal("0", TestDb.Value("SELECT COUNT(1) FROM Wms_PickTaskPerson WHERE TaskStatus <> '2'"));
        }
    }
}
