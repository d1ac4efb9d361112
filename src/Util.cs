/*
 * Small shared helpers for a local timestamp string, tolerant integer parsing, and turning
 * schema-carrying DataSet XML bytes back into a DataSet.
 */
using System;
using System.Data;
using System.IO;

namespace BrivoVio
{
    public static class Util
    {
        public static string timeFormate()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Parses as decimal and then truncates toward zero: "3.9" gives 3, "-2.5" gives -2, and
        /// null or unparseable text gives 0.
        /// </summary>
        public static int ToInt(string value)
        {
            decimal d;
            return decimal.TryParse(value, out d) ? (int)d : 0;
        }

        /// <summary>
        /// 服务端返回的字节(带架构的 DataSet XML)还原为 DataSet
        /// </summary>
        public static DataSet ByteToDataSet(byte[] bytes)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(new MemoryStream(bytes), XmlReadMode.ReadSchema);
            return ds;
        }
    }
}
