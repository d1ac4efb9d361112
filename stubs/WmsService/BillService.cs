// 远程 ZenvivelI_Bill 服务(Bill 服务)的替身: 本机回环上的 HttpListener, 应答 ZenvivelI_BillClient 发来的 SOAP 1.1 调用
// (ExecEspecialOperate3), 按 DBID 找连接串, 执行 ZenvivelWMS 的 Wms_ScanPublic 操作, 返回带架构的 DataSet XML 字节.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BrivoVio;
using ZenvivelWMS;

namespace WmsService
{
    public class BillService
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tns = "http://tempuri.org/";

        private readonly HttpListener listener = new HttpListener();
        private readonly IDictionary<string, string> connStrings;

        private BillService(IDictionary<string, string> connStrings)
        {
            this.connStrings = connStrings;
        }

        /// <summary>
        /// 在 prefix(如 http://127.0.0.1:8731/)上开始应答; connStrings: DBID => 连接串
        /// </summary>
        public static BillService Start(string prefix, IDictionary<string, string> connStrings)
        {
            BillService service = new BillService(connStrings);
            service.listener.Prefixes.Add(prefix);
            service.listener.Start();
            new Thread(service.Listen) { IsBackground = true }.Start();
            return service;
        }

        public void Stop()
        {
            listener.Close();
        }

        public static void Main()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            var dbs = ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().ToDictionary(c => c.Name, c => c.ConnectionString);
            string prefix = ZenvivelBase.GetConfig("ServiceUrl");
            Start(prefix, dbs);
            Console.WriteLine("ZenvivelI_Bill 替身服务已启动: " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (HttpListenerException)
                {
                    // 客户端已断开
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string action = (context.Request.Headers["SOAPAction"] ?? "").Trim('"');
            XElement reply;
            if (action != "http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate3")
            {
                reply = Fault("a:ActionNotSupported", "The message with Action '" + action + "' cannot be processed at the receiver.");
            }
            else
            {
                try
                {
                    reply = ExecEspecialOperate3(XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First());
                }
                catch (Exception ex)
                {
                    reply = Fault("s:Server", ex.GetBaseException().Message);
                }
            }
            byte[] bytes = new UTF8Encoding(false).GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", reply)).ToString(SaveOptions.DisableFormatting));
            context.Response.StatusCode = reply.Name == Soap + "Fault" ? 500 : 200;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private XElement ExecEspecialOperate3(XElement request)
        {
            string dbid = (string)request.Element(Tns + "connString");
            string sysLang = (string)request.Element(Tns + "sysLang");
            string prgmLibrary = (string)request.Element(Tns + "prgmLibrary");
            string modulecode = (string)request.Element(Tns + "modulecode");
            string optionType = (string)request.Element(Tns + "optionType");
            DataSet ds = (DataSet)new DataContractSerializer(typeof(DataSet)).ReadObject(request.Element(Tns + "dsParameter").CreateReader(), false);
            string connString;
            if (!connStrings.TryGetValue(dbid ?? "", out connString))
            {
                throw new Exception("未知的数据库编号(DBID): " + dbid);
            }
            if (prgmLibrary != "ZenvivelWMS" || modulecode != "Wms_ScanPublic")
            {
                throw new Exception("不支持的模块: " + prgmLibrary + "." + modulecode);
            }
            ZenvivelBase.ConnString = connString;
            DataSet result = ZenvivelWms_ScanPublic.ExecEspecialOperate(connString, sysLang, optionType, ds);
            MemoryStream ms = new MemoryStream();
            result.WriteXml(ms, XmlWriteMode.WriteSchema);
            return new XElement(Tns + "ExecEspecialOperate3Response", new XElement(Tns + "ExecEspecialOperate3Result", Convert.ToBase64String(ms.ToArray())));
        }

        private static XElement Fault(string code, string message)
        {
            return new XElement(Soap + "Fault",
                new XAttribute(XNamespace.Xmlns + "a", "http://schemas.microsoft.com/ws/2005/05/addressing/none"),
                new XElement("faultcode", code),
                new XElement("faultstring", message));
        }
    }
}
