/*
 * Builds the fixed parameter list for spWMS_UpdateStoreInfo: six string inputs and an Int32
 * OperType. These are followed by @RetVal, an Int32 InputOutput parameter that starts at 0 and
 * that the procedure can overwrite.
 */
using System.Data;
using BrivoVio;
using DBACCESS;

namespace ZenvivelWMS
{
    public static class ZenvivelWMSPublic
    {
        /// <summary>
        /// spWMS_UpdateStoreInfo 的参数: 按交接记录(LogID)更新库存, @RetVal 为输出
        /// </summary>
        public static IDbDataParameter[] CreateSPWMSUpdateStoreParam(string CompanyID, string LogID, string BillTypeID, string Operator, int OperType, string Remark, string FormLang)
        {
            return new IDbDataParameter[]
            {
                ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                ZenvivelBase.GetDBParamString("@LogID", 50, LogID),
                ZenvivelBase.GetDBParamString("@BillTypeID", 50, BillTypeID),
                ZenvivelBase.GetDBParamString("@Operator", 50, Operator),
                DataAccess.CreateParam("@OperType", DbType.Int32, OperType),
                ZenvivelBase.GetDBParamString("@Remark", 50, Remark),
                ZenvivelBase.GetDBParamString("@FormLang", 50, FormLang),
                DataAccess.CreateInOutParam<int>("@RetVal", DbType.Int32, 0, 1)
            };
        }
    }
}
