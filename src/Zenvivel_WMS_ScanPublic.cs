using System.Data;
using ZenvivelWMS;

namespace BrivoVio
{
    /// <summary>
    /// 直接(ado)调用 Wms_ScanPublic 模块的操作, 与 Bill 服务所做的相同
    /// </summary>
    public class Zenvivel_WMS_ScanPublic : ZenvivelBase
    {
        public static DataSet ExecEspecialOperate2(string optionType, DataSet ds)
        {
            return ZenvivelWms_ScanPublic.ExecEspecialOperate(ConnString, sysLang, optionType, ds);
        }
    }
}
