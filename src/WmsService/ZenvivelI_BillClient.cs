/*
 * WCF client for ZenvivelI_Bill over BasicHttpBinding, with the endpoint read from the
 * WmsServiceUrl setting. The received-message limit is raised to int.MaxValue so that large
 * DataSet replies are accepted. ExecEspecialOperate3 forwards its arguments unchanged through the
 * channel.
 */
using System.Data;
using System.ServiceModel;

namespace BrivoVio.WmsService
{
    /// <summary>
    /// ZenvivelI_Bill 服务的客户端, 地址取配置 WmsServiceUrl
    /// </summary>
    public class ZenvivelI_BillClient : ClientBase<ZenvivelI_Bill>
    {
        public ZenvivelI_BillClient()
            : base(new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, new EndpointAddress(ZenvivelBase.GetConfig("WmsServiceUrl")))
        {
        }

        public byte[] ExecEspecialOperate3(string connString, string sysLang, string prgmLibrary, string modulecode, string optionType, DataSet dsParameter)
        {
            return Channel.ExecEspecialOperate3(connString, sysLang, prgmLibrary, modulecode, optionType, dsParameter);
        }
    }
}
