/*
 * Implements out-handover steps that turn scanned boxes into outbound bills and record the
 * resulting numbers. ExecEspecialOperate finds a public method by name through reflection.
 * WMS_MaterialOutConfirmWCF and OutBoxConfrim_Confirm_Second both hand each source bill's lines
 * and boxes to WMS_BuildInvOutBill.BuildInvOutBill. OutBoxConfrim_Confirm_Third writes out-bill
 * numbers back to box detail rows. All three return a one-table DataSet shaped by ResultTable,
 * with ErrorCode 1 for success and 0 for failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrivoVio;
using BrivoVio.Model;
using DBACCESS;

namespace ZenvivelWMS
{
    /// <summary>
    /// Wms_ScanPublic 模块的操作: 出库交接拆分出库单(Second)、回写(Third)、出库确认(WMS_MaterialOutConfirmWCF)
    /// </summary>
    public static class ZenvivelWms_ScanPublic
    {
        /// <summary>
        /// 按操作名执行本模块的操作, 与 Bill 服务的 ExecEspecialOperate3 相同
        /// </summary>
        public static DataSet ExecEspecialOperate(string connString, string sysLang, string optionType, DataSet dsParameter)
        {
            // Only a public method named optionType with exactly (string, string, DataSet)
            // parameters matches. If nothing matches, GetMethod returns null and the call throws.
            // An exception inside the invoked method arrives wrapped in TargetInvocationException.
            return (DataSet)typeof(ZenvivelWms_ScanPublic).GetMethod(optionType, new[] { typeof(string), typeof(string), typeof(DataSet) })
                .Invoke(null, new object[] { connString, sysLang, dsParameter });
        }

        /// <summary>
        /// 出库确认: 0 来源单 1 明细 2 箱, 每个来源单一张出库单
        /// </summary>
        public static DataSet WMS_MaterialOutConfirmWCF(string connString, string sysLang, DataSet ds)
        {
            DataTable dtResult = ResultTable();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // SF doubles quotes because the values are embedded in the DataTable.Select filter
                // strings below, where '' stands for one quote.
                string SourceBillNo = ZenvivelBase.SF(dr["SourceBillNo"].ToString());
                string SourceBillTypeID = ZenvivelBase.SF(dr["SourceBillTypeID"].ToString());
                DataRow[] lines = ds.Tables[1].Select(string.Format("SourceBillNo = '{0}' AND SourceBillTypeID = '{1}'", SourceBillNo, SourceBillTypeID));
                // Table 2 uses the column SourceBillType, not SourceBillTypeID. The query is lazy
                // and is only enumerated inside BuildInvOutBill.
                var boxCodes = ds.Tables[2].Select(string.Format("SourceBillNo = '{0}' AND SourceBillType = '{1}'", SourceBillNo, SourceBillTypeID)).Select(r => r["BoxCode"].ToString());
                BaseModel m = WMS_BuildInvOutBill.BuildInvOutBill(connString, dr["CompanyID"].ToString(), dr["BillNo"].ToString(), dr["SourceBillNo"].ToString(),
                    dr["SourceBillTypeID"].ToString(), dr["OutOperator"].ToString(), lines, boxCodes);
                // Adds one result row per source bill, with an empty BoxCode.
                AddResult(dtResult, dr["CompanyID"].ToString(), "", dr["SourceBillNo"].ToString(), dr["SourceBillTypeID"].ToString(), m);
            }
            return ToDataSet(dtResult);
        }

        /// <summary>
        /// 出库交接第二步: 按来源单拆分出库单. 0 箱(BillNo 或 WaveBillNo 为波次) 1 箱明细; 返回每箱一行 ErrorCode = '1' 为成功
        /// </summary>
        public static DataSet OutBoxConfrim_Confirm_Second(string connString, string sysLang, DataSet ds)
        {
            DataTable dtBox = ds.Tables[0];
            // The wave number is read from WaveBillNo when table 0 has that column, otherwise from
            // BillNo.
            string waveColumn = dtBox.Columns.Contains("WaveBillNo") ? "WaveBillNo" : "BillNo";
            DataTable dtResult = ResultTable();
            foreach (var bill in dtBox.Rows.Cast<DataRow>().GroupBy(r => r["SourceBillNo"] + "\u0001" + r["SourceBillTypeID"]))
            {
                DataRow first = bill.First();
                string SourceBillNo = first["SourceBillNo"].ToString();
                string SourceBillTypeID = first["SourceBillTypeID"].ToString();
                var boxCodes = bill.Select(r => r["BoxCode"].ToString()).ToList();
                DataTable dtLine = new DataTable();
                dtLine.Columns.Add("MaterialID");
                dtLine.Columns.Add("SizeID");
                dtLine.Columns.Add("Qty", typeof(decimal));
                // Only lines of this source bill whose box is in this group count. Quantities are
                // summed per MaterialID and SizeID, so 2 in one box and 1 in another for the same
                // size give one line of 3.
                var lines = ds.Tables[1].Rows.Cast<DataRow>()
                    .Where(r => r["SourceBillNo"].ToString() == SourceBillNo && r["SourceBillTypeID"].ToString() == SourceBillTypeID && boxCodes.Contains(r["BoxCode"].ToString()))
                    .GroupBy(r => new { MaterialID = r["MaterialID"].ToString(), SizeID = r["SizeID"].ToString() });
                foreach (var line in lines)
                {
                    dtLine.Rows.Add(line.Key.MaterialID, line.Key.SizeID, line.Sum(r => Convert.ToDecimal(r["Qty"])));
                }
                // The PersonnelID of the group's first row becomes the bill's operator. A group
                // with no matching lines gets the empty-lines error.
                BaseModel m = WMS_BuildInvOutBill.BuildInvOutBill(connString, first["CompanyID"].ToString(), first[waveColumn].ToString(), SourceBillNo, SourceBillTypeID,
                    first["PersonnelID"].ToString(), dtLine.Select(), boxCodes);
                // Every listed box of the group, repeats included, gets the same outcome and bill
                // number.
                foreach (string BoxCode in boxCodes)
                {
                    AddResult(dtResult, first["CompanyID"].ToString(), BoxCode, SourceBillNo, SourceBillTypeID, m);
                }
            }
            return ToDataSet(dtResult);
        }

        /// <summary>
        /// 出库交接第三步: 把出库单号回写到交接箱明细
        /// </summary>
        public static DataSet OutBoxConfrim_Confirm_Third(string connString, string sysLang, string[] arParameter, DataSet ds)
        {
            DataTable dtResult = ResultTable();
            BaseModel m = new BaseModel();
            using (IDbConnection conn = DataAccess.GetConn(connString))
            {
                IDbTransaction tran = DataAccess.OpenTrans(conn);
                try
                {
                    // All rows share one transaction, so one failure rolls back every write-back.
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // ISNULL(OutBillNo, '') = '' limits the update to rows not yet written
                        // back, so a box keeps its first bill number.
                        DataAccess.TranExecuteNonQuery(tran, @"
UPDATE Wms_MaterialOutTranBoxDetail SET OutBillNo = @OutBillNo, NewSourceBillNo = @OutBillNo
WHERE  CompanyID = @CompanyID AND BoxCode = @BoxCode AND SourceBillNo = @SourceBillNo AND SourceBillTypeID = @SourceBillTypeID AND ISNULL(OutBillNo, '') = ''",
                            new[]
                            {
                                ZenvivelBase.GetDBParamString("@OutBillNo", 50, dr["OutBillNo"].ToString()),
                                ZenvivelBase.GetDBParamString("@CompanyID", 50, arParameter[0]),
                                ZenvivelBase.GetDBParamString("@BoxCode", 50, dr["BoxCode"].ToString()),
                                ZenvivelBase.GetDBParamString("@SourceBillNo", 50, dr["SourceBillNo"].ToString()),
                                ZenvivelBase.GetDBParamString("@SourceBillTypeID", 50, dr["SourceBillTypeID"].ToString())
                            });
                    }
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    m = ZenvivelBase.ErrorMsg(ex.Message);
                }
                finally
                {
                    DataAccess.Close(conn);
                }
            }
            // Only one result row is returned, with empty box and bill fields. On success its
            // OutBillNo is taken from m.Msg, which is never set here.
            AddResult(dtResult, arParameter[0], "", "", "", m);
            return ToDataSet(dtResult);
        }

        private static DataTable ResultTable()
        {
            DataTable dt = new DataTable("Result");
            // All columns are created without a type and so hold strings.
            foreach (string name in new[] { "CompanyID", "BoxCode", "SourceBillNo", "SourceBillTypeID", "OutBillNo", "ErrorCode", "ErrorMsg" })
            {
                dt.Columns.Add(name);
            }
            return dt;
        }

        private static void AddResult(DataTable dt, string CompanyID, string BoxCode, string SourceBillNo, string SourceBillTypeID, BaseModel m)
        {
            // On success Msg goes into OutBillNo with ErrorCode 1; on failure Msg goes into
            // ErrorMsg with ErrorCode 0.
            dt.Rows.Add(CompanyID, BoxCode, SourceBillNo, SourceBillTypeID, m.IsOK ? m.Msg : "", m.IsOK ? "1" : "0", m.IsOK ? "" : m.Msg);
        }

        private static DataSet ToDataSet(DataTable dt)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }
    }
}
