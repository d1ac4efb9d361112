/*
 * Creates outbound bills from picked lines and box codes. BuildInvOutBill3 unpacks a three-table
 * DataSet and hands it to BuildInvOutBill. BuildInvOutBill allocates a CK number and, in one
 * transaction, writes the bill header, its numbered detail lines and one Wms_OutBoxMaster row per
 * distinct box. It then sets OutStatus 2 on the wave's pick and out detail rows for that source
 * bill. Params builds the named string parameters that every statement shares.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BrivoVio;
using BrivoVio.Model;
using DBACCESS;

namespace ZenvivelWMS
{
    /// <summary>
    /// 出库单: 每个来源单每次一张, 登记出库箱(一个箱对一个来源单只出库一次), 拣货明细出库状态置 2
    /// </summary>
    public static class WMS_BuildInvOutBill
    {
        /// <summary>
        /// 按出库交接参数产生出库单 ds: 0 来源单 1 明细(MaterialID, SizeID, Qty) 2 箱(BoxCode)
        /// </summary>
        public static BaseModel BuildInvOutBill3(string CompanyID, string WaveBillNo, string SourceBillNo, string SourceBillTypeID, DataSet ds)
        {
            // The operator comes from the first row of table 0 only; with no rows it is empty.
            string Operator = ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0]["OutOperator"].ToString() : "";
            var boxCodes = new List<string>();
            foreach (DataRow dr in ds.Tables[2].Rows)
            {
                boxCodes.Add(dr["BoxCode"].ToString());
            }
            // Every row of table 1 becomes a detail line, with no filtering by source bill.
            return BuildInvOutBill(ZenvivelBase.ConnString, CompanyID, WaveBillNo, SourceBillNo, SourceBillTypeID, Operator, ds.Tables[1].Select(), boxCodes);
        }

        /// <summary>
        /// 产生一张出库单, 成功时 Msg 为出库单号
        /// </summary>
        public static BaseModel BuildInvOutBill(string connString, string CompanyID, string WaveBillNo, string SourceBillNo, string SourceBillTypeID,
            string Operator, DataRow[] lines, IEnumerable<string> boxCodes)
        {
            BaseModel m = new BaseModel();
            // Checked before a number is allocated, so an empty call uses up no counter value.
            if (lines.Length == 0)
            {
                return ZenvivelBase.ErrorMsg("来源单[" + SourceBillNo + "]没有可出库的明细!");
            }
            // The number comes from a separate counter transaction that is already committed, so a
            // later rollback here still leaves that number used.
            string OutBillNo = ZenvivelBase.GetNewBillNo("Wms_InvOutBillMaster", "BillNo", "CK", SourceBillTypeID, 4);
            // One timestamp serves as both BillDate and ModifyDTM.
            string now = Util.timeFormate();
            using (IDbConnection conn = DataAccess.GetConn(connString))
            {
                IDbTransaction tran = DataAccess.OpenTrans(conn);
                try
                {
                    DataAccess.TranExecuteNonQuery(tran, @"
INSERT INTO Wms_InvOutBillMaster(CompanyID, BillNo, BillDate, WaveBillNo, SourceBillNo, SourceBillTypeID, Operator, ModifyDTM)
  VALUES (@CompanyID, @BillNo, @Now, @WaveBillNo, @SourceBillNo, @SourceBillTypeID, @Operator, @Now)",
                        Params(CompanyID, OutBillNo, "@Now", now, "@WaveBillNo", WaveBillNo, "@SourceBillNo", SourceBillNo,
                               "@SourceBillTypeID", SourceBillTypeID, "@Operator", Operator));
                    // Sequence follows the order of lines, starting at 1.
                    int Sequence = 1;
                    foreach (DataRow dr in lines)
                    {
                        DataAccess.TranExecuteNonQuery(tran,
                            "INSERT INTO Wms_InvOutBillDetail(CompanyID, BillNo, Sequence, MaterialID, SizeID, Qty) VALUES (@CompanyID, @BillNo, @Sequence, @MaterialID, @SizeID, @Qty)",
                            Params(CompanyID, OutBillNo, "@Sequence", (Sequence++).ToString(), "@MaterialID", dr["MaterialID"].ToString(),
                                   "@SizeID", dr["SizeID"].ToString(), "@Qty", dr["Qty"].ToString()));
                    }
                    // The HashSet drops repeats, so a box listed twice is inserted once instead of
                    // colliding with itself.
                    foreach (string BoxCode in new HashSet<string>(boxCodes))
                    {
                        // The INSERT adds a row only when this box is not yet registered for the
                        // same company, source bill and type. Zero affected rows therefore means a
                        // repeat, and the whole bill is rolled back.
                        int num = DataAccess.TranExecuteNonQuery(tran, @"
INSERT INTO Wms_OutBoxMaster(CompanyID, OutBillNo, SourceBillNo, SourceBillType, BoxCode)
  SELECT @CompanyID, @BillNo, @SourceBillNo, @SourceBillType, @BoxCode
  WHERE NOT EXISTS (SELECT 1 FROM Wms_OutBoxMaster WHERE CompanyID = @CompanyID AND SourceBillNo = @SourceBillNo AND SourceBillType = @SourceBillType AND BoxCode = @BoxCode)",
                            Params(CompanyID, OutBillNo, "@SourceBillNo", SourceBillNo, "@SourceBillType", SourceBillTypeID, "@BoxCode", BoxCode));
                        if (num == 0)
                        {
                            tran.Rollback();
                            return ZenvivelBase.ErrorMsg("来源单[" + SourceBillNo + "]的箱号[" + BoxCode + "]已经产生出库单,不能重复出库!");
                        }
                    }
                    // Runs only after every box has been accepted, so the status changes only when
                    // the whole bill is written.
                    DataAccess.TranExecuteNonQuery(tran, @"
UPDATE Wms_PickTaskPickDetail SET OutStatus = '2' WHERE CompanyID = @CompanyID AND BillNo = @WaveBillNo AND SourceBillNo = @SourceBillNo AND SourceBillTypeID = @SourceBillTypeID
UPDATE Wms_PickTaskOutDetail SET OutStatus = '2' WHERE CompanyID = @CompanyID AND BillNo = @WaveBillNo AND SourceBillNo = @SourceBillNo AND SourceBillTypeID = @SourceBillTypeID",
                        Params(CompanyID, OutBillNo, "@WaveBillNo", WaveBillNo, "@SourceBillNo", SourceBillNo, "@SourceBillTypeID", SourceBillTypeID));
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    return ZenvivelBase.ErrorMsg(ex.Message);
                }
                finally
                {
                    DataAccess.Close(conn);
                }
            }
            // On success IsOK keeps its default of true, and the new bill number goes in Msg.
            m.Msg = OutBillNo;
            return m;
        }

        private static IDbDataParameter[] Params(string CompanyID, string BillNo, params string[] namesAndValues)
        {
            var list = new List<IDbDataParameter>
            {
                ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                ZenvivelBase.GetDBParamString("@BillNo", 50, BillNo)
            };
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                list.Add(ZenvivelBase.GetDBParamString(namesAndValues[i], 50, namesAndValues[i + 1]));
            }
            return list.ToArray();
        }
    }
}
