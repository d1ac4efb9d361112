/*
 * Checks CheckStorer4InTask's verdict on whether a tote may take a receipt: an empty stock ID is
 * refused, and otherwise only a tote whose storer row has no parent, holds no stock and is still
 * usable passes.
 */
using System.Collections.Generic;
using BrivoVio;
using Xunit;

namespace BrivoVio.Tests
{
    public class CheckStorer4InTaskTests
    {
        [Fact]
        public void MissingStockIsRefusedBeforeTheDatabase()
        {
            // This test never calls TestDb.Create, so the refusal cannot depend on database
            // contents.
            var md = Zenvivel_WMS_URRFID.CheckStorer4InTask("C01", new List<string> { "", "T001" });
            Assert.False(md.IsOK);
            Assert.Equal("仓库ID不能为空!", md.Msg);
        }

        /// <summary>
        /// Each setup alters storer ST-T001, which the call reaches through box code T001; an empty
        /// setup expects success with a null Msg.
        /// </summary>
        [Theory]
        [InlineData("", null)]
        [InlineData("UPDATE Wms_Bas_Storer SET ParentStorerID = 'SH01' WHERE StorerID = 'ST-T001'", "胶框没有下架,不能用于收货!")]
        [InlineData("INSERT INTO Wms_Inv_MaterialStorer(CompanyID, StockID, StorerID, MaterialID, SizeID, StorerQty) VALUES ('C01', 'S01', 'ST-T001', 'M2', 'Z1', 1)", "箱内已有库存,不能用于收货!")]
        [InlineData("UPDATE Wms_Bas_Storer SET AllowUsed = 0 WHERE StorerID = 'ST-T001'", "箱号不存在!")]
        public void OnlyAFreeToteTakesAReceipt(string setup, string refusal)
        {
            TestDb.Create();
            if (setup != "") TestDb.Exec(setup);
            var md = Zenvivel_WMS_URRFID.CheckStorer4InTask("C01", new List<string> { "S01", "T001" });
            Assert.Equal(refusal == null, md.IsOK);
            Assert.Equal(refusal, md.Msg);
        }
    }
}
