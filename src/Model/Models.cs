/*
 * Plain data carriers passed between the calls and their callers. BaseModel carries a success flag
 * and a message, TableModel adds a string list and a table, and the box types carry lines of
 * scanned barcode and quantity.
 */
using System.Collections.Generic;
using System.Data;

namespace BrivoVio.Model
{
    public class BaseModel
    {
        /// <summary>
        /// Defaults to true, so a new model reads as success until something sets it false, as
        /// ZenvivelBase.ErrorMsg does.
        /// </summary>
        public bool IsOK { get; set; } = true;
        public string Msg { get; set; }
        public bool IsAsk { get; set; }
    }

    public class TableModel : BaseModel
    {
        public List<string> MsgList { get; set; }
        public DataTable table { get; set; }
    }

    public class BoxDetail
    {
        public string Barcode { get; set; }
        public int Qty { get; set; }
    }

    public class URInBoxDetail
    {
        public string CompanyID { get; set; }
        public string BoxCode { get; set; }
        public string BillNo { get; set; }
        public string PersonnelID { get; set; }
        public string InRule { get; set; }
        public List<BoxDetail> ListBoxDetail { get; set; }
    }

    public class URCheckBoxDetail
    {
        public string CompanyID { get; set; }
        public string WaveBillNo { get; set; }
        public string SowingNo { get; set; }
        public string BoxCode { get; set; }
        public string BoxSize { get; set; }
        public string BoxWeight { get; set; }
        public string Operator { get; set; }
        /// <summary>
        /// Defaults to 1 when the caller does not set it.
        /// </summary>
        public int isNeetSowing { get; set; } = 1;
        public List<BoxDetail> ListBoxDetail { get; set; }
    }
}
