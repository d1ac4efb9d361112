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
            var md = Zenvivel_WMS_URRFID.CheckStorer4InTask("C01", new List<string> { "", "T001" });
            Assert.False(md.IsOK);
            Assert.Equal("仓库ID不能为空!", md.Msg);
        }
    }
}
