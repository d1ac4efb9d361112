using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using NLog;
using ZenvivelWMS;

namespace BrivoVio
{
    public class Zenvivel_WMS_OutTran : ZenvivelBase
    {
        private static string BuildInList(IEnumerable<string> values, string prefix, List<IDbDataParameter> paramList)
        {
            var names = new StringBuilder();
            int index = 0;
            foreach (string value in values)
            {
                string name = prefix + index;
                index++;
                names.Append(name + ",");
                paramList.Add(ZenvivelBase.GetDBParamString(name, 50, value));
            }
            // Every name is appended with a trailing comma, and only the last one is trimmed here.
            return names.ToString().TrimEnd(',');
        }

        #region 箱单出库交接
        /// <summary>
        /// Master indexes used: 0 CompanyID, 2 BillTypeID, 3 StockID, 4 WaveBillNo, 5 SourceBillNo,
        /// 6 SourceBillTypeID, 7 TransPers, 8 PersonnelID, 9 Operator, 10 ExpressID. Detail rows
        /// are [0] BoxID, [1] BoxCode, [2] Qty. The method returns early with IsOK false when
        /// either duplicate check finds rows. Otherwise it commits the handover and returns
        /// CreateOutBill's result, not its own model.
        /// </summary>
        public static Model.BaseModel SaveBill_OutTran(string[] master, List<string[]> detail)
        {
            Model.BaseModel m = new Model.BaseModel();
            string CompanyID = master[0];
            string UserID = master[8];
            // master[9] is written as Operator and later passed to CreateOutBill, where it becomes
            // the @OutOperator column.
            string Logger = master[9];
            string WaveBillNo = master[4];
            string SourceBillNo = master[5];
            string SourceBillTypeID = master[6];
            LogManager.GetLogger("error").Info(" 出库交接,-----开始------! WaveBillNo:" + WaveBillNo + ",SourceBillNo:" + SourceBillNo + ",SourceBillTypeID:" + SourceBillTypeID + " PersonnelID:" + UserID);

            var BoxIDs = new List<string>();
            foreach (string[] p in detail)
            {
                // This takes the detail's second element, which the insert below stores as
                // BoxCode, so the check compares box codes against Wms_OutBoxMaster.BoxCode.
                string BoxID = p[1];
                BoxIDs.Add(BoxID);
            }
            //检查已经交接的箱子
            var checkParams = new List<IDbDataParameter>
            {
                ZenvivelBase.GetDBParamString("@CompanyID", 50, master[0]),
                ZenvivelBase.GetDBParamString("@SourceBillNo", 50, master[5]),
                ZenvivelBase.GetDBParamString("@SourceBillType", 50, master[6])
            };
            string boxInList = BuildInList(BoxIDs, "@BoxCode", checkParams);
            // Finds boxes of this source bill that were already shipped by box through
            // Wms_OutBoxMaster, so the same box cannot go out by both paths.
            var dsCheckBoxCode = DBACCESS.DataAccess.ExecDataSetQuery(ConnString, "Select distinct BoxCode From Wms_OutBoxMaster Where CompanyID = @CompanyID  AND SourceBillNo = @SourceBillNo AND SourceBillType = @SourceBillType AND BoxCode in (" + boxInList + ")", checkParams.ToArray());
            if (!ZenvivelBase.isNull(dsCheckBoxCode))
            {
                var sb = new StringBuilder();
                foreach (DataRow dr in dsCheckBoxCode.Tables[0].Rows)
                {
                    string boxSourceBillNo = dr["BoxCode"].ToString();
                    // Each code is quoted and followed by a comma, giving a message tail such as
                    // 'B1','B2',.
                    sb.Append("'" + boxSourceBillNo + "',");
                }
                m.IsOK = false;
                m.Msg = "以下箱号已经按箱出库,请不要提交:\n" + sb.ToString();
                return m;
            }

            // Existence check that allows one handover master per company, source bill and source
            // bill type.
            string Sql = "select top 1 1 from Wms_MaterialOutTranMaster where CompanyID = @CompanyID and SourceBillNo=@SourceBillNo and @SourceBillTypeID=SourceBillTypeID";
            IDbDataParameter[] sqlPara = new IDbDataParameter[] { 
                ZenvivelBase.GetDBParamString("@CompanyID", 50, master[0]),
                ZenvivelBase.GetDBParamString("@SourceBillNo", 50, master[5]), 
                ZenvivelBase.GetDBParamString("@SourceBillTypeID", 50, master[6])
            };
            DataSet ds = DBACCESS.DataAccess.ExecDataSetQuery(ConnString, Sql, sqlPara);
            if (!ZenvivelBase.isNull(ds))
            {
                m.Msg = string.Format(ZenvivelBase.GetInfo("CheckSourceBillNoOutTran"), WaveBillNo, SourceBillNo);
                m.IsOK = false;
                LogManager.GetLogger("error").Info(" 出库交接,检查到重复:" + m.Msg);
                return m;
            }

            string SqlMatster = "Insert Into Wms_MaterialOutTranMaster (CompanyID,LogID,BillTypeID,StockID,WaveBillNo,SourceBillNo,SourceBillTypeID,TransPers,PersonnelID,Operator,ModifyDTM,TaskStatus,ExpressID) ";
            SqlMatster += " Values(@CompanyID,@LogID,@BillTypeID,@StockID,@WaveBillNo,@SourceBillNo,@SourceBillTypeID,@TransPers,@PersonnelID,@Operator,@ModifyDTM,@TaskStatus,@ExpressID) ";
            string SqlDetail = "Insert Into Wms_MaterialOutTranDetail (CompanyID,LogID,Seq,BoxID,BoxCode,Qty,ModifyDTM) ";
            SqlDetail += " Values(@CompanyID,@LogID,@Seq,@BoxID,@BoxCode,@Qty,@ModifyDTM) ";

            string BillTypeID = master[2];
            string TableName = "WMS_MaterialOutTran";
            // One LogID keys the master row, every detail row and the stored procedure call (via
            // WMSLogID), so all three must use the same value.
            string LogID = ZenvivelBase.GetMaxCodeByCompany(CompanyID, TableName, 1, 10);
            string WMSLogID = LogID;
            IDbDataParameter[] paramMaster = new IDbDataParameter[]
                {
                    ZenvivelBase.GetDBParamString("@CompanyID", 50, master[0]),
                    ZenvivelBase.GetDBParamString("@LogID", 50, LogID),
                    ZenvivelBase.GetDBParamString("@BillTypeID", 50, master[2]),
                    ZenvivelBase.GetDBParamString("@StockID", 50, master[3]),
                    ZenvivelBase.GetDBParamString("@WaveBillNo", 50, master[4]),
                    ZenvivelBase.GetDBParamString("@SourceBillNo", 50, master[5]),
                    ZenvivelBase.GetDBParamString("@SourceBillTypeID", 50, master[6]),
                    ZenvivelBase.GetDBParamString("@TransPers", 50, master[7]),
                    ZenvivelBase.GetDBParamString("@PersonnelID", 50, master[8]),
                    ZenvivelBase.GetDBParamString("@Operator", 50, master[9]),
                    ZenvivelBase.GetDBParamString("@ModifyDTM", 50,Util.timeFormate()),
                    ZenvivelBase.GetDBParamString("@TaskStatus", 50, "1"),
                    ZenvivelBase.GetDBParamString("@ExpressID", 50, master[10])
                };

            List<IDbDataParameter[]> paramListDetail = new List<IDbDataParameter[]>();
            // Seq numbers detail rows from 1 in input order and is sent as text, so three boxes
            // get "1", "2", "3".
            int Seq = 1;
            foreach (string[] detailArray in detail)
            {
                IDbDataParameter[] paramDetail 
                    = new IDbDataParameter[] 
                    {
                        ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                        ZenvivelBase.GetDBParamString("@LogID", 50, LogID),
                        ZenvivelBase.GetDBParamString("@Seq", 50, Seq+""),
                        ZenvivelBase.GetDBParamString("@BoxID", 50, detailArray[0]),
                        ZenvivelBase.GetDBParamString("@BoxCode", 50, detailArray[1]),
                        ZenvivelBase.GetDBParamString("@Qty", 50, detailArray[2]),
                        ZenvivelBase.GetDBParamString("@ModifyDTM", 50, Util.timeFormate())
                    };
                paramListDetail.Add(paramDetail);
                Seq++;
            }

            // The master insert, detail inserts and spWMS_UpdateStoreInfo all run on sqlT, so any
            // rollback below undoes the whole handover.
            using (IDbConnection connection = (IDbConnection)DBACCESS.DataAccess.GetConn(ZenvivelBase.ConnString))
            {
                IDbTransaction sqlT = (IDbTransaction)DBACCESS.DataAccess.OpenTrans(connection);
                int num = 0;
                try
                {
                    num = DBACCESS.DataAccess.TranExecuteNonQuery(sqlT, SqlMatster, paramMaster);

                    foreach (IDbDataParameter[] paraDetail1 in paramListDetail)
                    {
                        num += DBACCESS.DataAccess.TranExecuteNonQuery(sqlT, SqlDetail, paraDetail1);
                    }

                    // Names the output parameter that TranRunProc returns in ArrayRet; only
                    // ArrayRet[0] is read.
                    string[] par1 = new string[] { "@RetVal" };
                    string[] ArrayRet;
                    IDbDataParameter[] parNew = ZenvivelWMS.ZenvivelWMSPublic.CreateSPWMSUpdateStoreParam(CompanyID, WMSLogID, BillTypeID, master[9], 0, "", ZenvivelBase.sysLang);
                    DataSet dsWMS = DBACCESS.DataAccess.TranRunProc("spWMS_UpdateStoreInfo", parNew, sqlT, par1, out ArrayRet);
                    // Any row from the procedure counts as failure. A one-column result is used as
                    // the message. A result with a StorerQty column is shown as material, size and
                    // available quantity. With several columns and no StorerQty, Msg is left
                    // unchanged while IsOK becomes false.
                    if (dsWMS.Tables.Count > 0 && dsWMS.Tables[0].Rows.Count > 0)
                    {                        
                        sqlT.Rollback();
                        if (dsWMS.Tables[0].Columns.Count == 1)
                        {
                            m.Msg = dsWMS.Tables[0].Rows[0][0].ToString();
                        }
                        else if (dsWMS.Tables[0].Rows.Count > 0 && dsWMS.Tables[0].Columns.Contains("StorerQty"))
                        {
                            string StorerQty = dsWMS.Tables[0].Rows[0]["StorerQty"].ToString();
                            if (!string.IsNullOrEmpty(StorerQty))
                            {
                                // The "#0" format drops decimals, e.g. "12.00" becomes "12". An
                                // empty value is shown as "0".
                                StorerQty = Convert.ToDecimal(StorerQty).ToString("#0");
                            }
                            else
                            {
                                StorerQty = "0";
                            }
                            string msg = string.Format(FrmWMS_GetRes.GetInfo("WMS_MaterialOutTran7"), dsWMS.Tables[0].Rows[0]["MaterialCode"].ToString(), dsWMS.Tables[0].Rows[0]["SizeName"].ToString(), StorerQty);
                            m.Msg = msg;
                        }
                        m.IsOK = false;
                        return m;
                    }

                    // Reached only when the procedure returned no rows; a return value of "-1"
                    // still rolls back with the generic save error.
                    if (ArrayRet[0] == "-1")
                    {
                        sqlT.Rollback();
                        m.Msg = ZenvivelGetRes.GetInfo("ckSaveError");
                        m.IsOK = false;
                        return m;
                    }

                    sqlT.Commit();
                    m.IsOK = true;
                }
                catch (Exception)
                {
                    m.IsOK = false;
                    sqlT.Rollback();
                    num = 0;
                    throw;
                }
                finally
                {
                    DBACCESS.DataAccess.Close(connection);
                }
            }
            // Runs only after a successful commit and outside the transaction, so a failure in
            // bill creation leaves the handover rows in place and is reported through
            // CreateOutBill's model.
            return CreateOutBill(CompanyID, WaveBillNo, SourceBillNo, SourceBillTypeID, Logger);
        }
        /// <summary>
        /// Queries three result sets for one source bill and passes them to
        /// WMS_BuildInvOutBill.BuildInvOutBill3. The body runs only if a newly created BaseModel
        /// has IsOK set, so it depends on that class's initial value. On build failure it copies
        /// the message and sets IsAsk without changing IsOK here.
        /// </summary>
        public static Model.BaseModel CreateOutBill(string CompanyID, string WaveBillNo, string SourceBillNo, string SourceBillTypeID, string UserID)
        {
            Model.BaseModel m = new Model.BaseModel();
            if (m.IsOK)
            {
                #region Sql
                LogManager.GetLogger("error").Info(" 出库交接2,=====开始=====! WaveBillNo:" + WaveBillNo + ",SourceBillNo:" + SourceBillNo + ",SourceBillTypeID:" + SourceBillTypeID);
                // Result 1 echoes the parameters as a one-row header. Result 2 sums positive
                // BoxType '3' quantities of the boxes handed over for this source bill, per
                // material and size, numbered by MaterialID. Result 3 lists box codes of every
                // BoxType '3' detail for the source bill, whether or not the box was handed over.
                string sql = @" 
Select @CompanyID CompanyID,@BillNo BillNo,@SourceBillNo SourceBillNo,@SourceBillTypeID SourceBillTypeID,@OutOperator OutOperator ;
SELECT   a.CompanyID, b.SourceBillNo, b.SourceBillTypeID, b.WaveBillNo BillNo,
         Row_number( ) OVER (ORDER BY B.MaterialID) Sequence, b.MaterialID, b.SizeID,
         Sum( IsNull( b.Qty, 0 ) ) Qty
FROM     Wms_MaterialBoxMaster A
         INNER JOIN Wms_MaterialBoxDetail B ON a.CompanyID = b.CompanyID AND a.BoxID = b.BoxID
         INNER JOIN
         (SELECT DISTINCT pb.CompanyID, pb.BoxID
          FROM   Wms_MaterialOutTranMaster pa
                 INNER JOIN Wms_MaterialOutTranDetail pb
                   ON pa.CompanyID = pb.CompanyID AND pa.LogID = pb.LogID
          WHERE  pa.CompanyID = @CompanyID
          AND    pa.SourceBillNo = @SourceBillNo
          AND    pa.SourceBillTypeID = @SourceBillTypeID) c
           ON a.CompanyID = c.CompanyID AND a.BoxID = c.BoxID
WHERE    b.BoxType = '3'
AND      b.Qty > 0
AND      b.CompanyID = @CompanyID
AND      b.SourceBillNo = @SourceBillNo
AND      b.SourceBillTypeID = @SourceBillTypeID
GROUP BY a.CompanyID, b.SourceBillNo, b.SourceBillTypeID, b.WaveBillNo, b.MaterialID, b.SizeID 

SELECT DISTINCT a.CompanyID, a.SourceBillNo, a.SourceBillTypeID AS SourceBillType, b.BoxCode
FROM   Wms_MaterialBoxDetail a WITH(NOLOCK)
       INNER JOIN Wms_MaterialBoxMaster b WITH(NOLOCK)
         ON a.CompanyID = b.CompanyID
         AND a.BoxID = b.BoxID
WHERE  a.BoxType = '3'
AND    a.CompanyID = @CompanyID
AND    a.SourceBillNo = @SourceBillNo
AND    a.SourceBillTypeID = @SourceBillTypeID;
";
                #endregion
                IDbDataParameter[] parameter = new IDbDataParameter[] { 
                    ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                    ZenvivelBase.GetDBParamString("@SourceBillNo", 50, SourceBillNo),
                    ZenvivelBase.GetDBParamString("@SourceBillTypeID", 50, SourceBillTypeID),
                   ZenvivelBase.GetDBParamString("@BillNo", 50, WaveBillNo),
                    ZenvivelBase.GetDBParamString("@OutOperator", 50, UserID)
                };
                DataSet dsParam4OutBill = DBACCESS.DataAccess.ExecDataSetQuery(ConnString, sql, parameter);

                // The DataSet is passed in the order header, quantities, box codes, matching the
                // three SELECTs above.
                Model.BaseModel m1 = WMS_BuildInvOutBill.BuildInvOutBill3(CompanyID, WaveBillNo, SourceBillNo, SourceBillTypeID, dsParam4OutBill);
                if (!m1.IsOK)
                {
                    m.Msg = m1.Msg;
                    // IsAsk marks the handover as saved while the bill still needs attention. IsOK
                    // is not changed here.
                    m.IsAsk = true;
                    LogManager.GetLogger("error").Info(" 出库交接,异步失败! WaveBillNo:" + WaveBillNo + " SourceBillNo:" + SourceBillNo);
                }
                else
                {
                    LogManager.GetLogger("error").Info(" 出库交接,*****成功!***** WaveBillNo:" + WaveBillNo + " SourceBillNo:" + SourceBillNo);

                }
            }
            return m;
        }
        #endregion

        #region 整箱出库交接        
        /// <summary>
        /// arParameter[0] is CompanyID and [1] is StockID. The method runs one query batch, calls
        /// the confirm operation, then sets OutStatus '2' on both pick-task detail tables in one
        /// transaction. Failures are rolled back and written to Wms_Log instead of being thrown.
        /// </summary>
        public static void ExecWMS_AutoOutConfirm(string connString, string[] arParameter)
        {
            string CompanyID = arParameter[0].ToString();
            string StockID = arParameter[1].ToString();
            // Selects pick bills of this stock modified in the last ten days (GETDATE()-10
            // subtracts days) with OutStatus 1 that already have a handover master, taking its
            // PersonnelID as OutOperator. The batch returns those rows, the summed BoxType '3'
            // quantities per material and size, and the matching box codes as tables 0 to 2.
            string strWheretmp = @"SELECT DISTINCT A.CompanyID,''BoxCode,A.BillNo,B.SourceBillNo,B.SourceBillTypeID INTO #tbMaster FROM dbo.Wms_PickTaskMaster A
                                    INNER JOIN dbo.Wms_PickTaskPickDetail B ON B.CompanyID = A.CompanyID AND B.BillNo = A.BillNo 
                                    WHERE A.CompanyID = @CompanyID AND A.StockID = @StockID AND A.ModifyDTM>=(GETDATE()-10) AND A.ModifyDTM <= GETDATE() AND  OutStatus= 1 
                                    
                                    SELECT a.*,b.PersonnelID AS OutOperator INTO #tbMaster1 FROM #tbMaster a
										INNER JOIN Wms_MaterialOutTranMaster b ON b.CompanyID = a.CompanyID AND b.SourceBillNo = a.SourceBillNo AND b.SourceBillTypeID = a.SourceBillTypeID
                                    
									SELECT * FROM #tbMaster1

									Select a.CompanyID, '' BoxCode, b.SourceBillNo,b.SourceBillTypeID,b.WaveBillNo BillNo,Row_number() Over(Order By B.MaterialID) Sequence, b.MaterialID,b.SizeID, Sum(IsNull(b.Qty,0)) Qty 
                                    from Wms_MaterialBoxMaster A 
                                    Inner Join Wms_MaterialBoxDetail B On a.CompanyID = b.CompanyID and a.BoxID = b.BoxID 
                                    Inner Join #tbMaster1 D  ON B.CompanyID = D.CompanyID AND  B.SourceBillNo = D.SourceBillNo  AND b.SourceBillTypeID = D.SourceBillTypeID
                                    Where  b.BoxType = '3' and b.Qty > 0  
                                    Group by a.CompanyID,b.SourceBillNo,b.SourceBillTypeID,b.WaveBillNo,b.MaterialID,b.SizeID  


                                    SELECT DISTINCT a.CompanyID,a.SourceBillNo,a.SourceBillTypeID AS SourceBillType,c.BoxCode FROM dbo.Wms_MaterialBoxDetail a
                                    INNER JOIN #tbMaster1 b ON b.CompanyID = a.CompanyID AND  b.SourceBillNo = a.SourceBillNo  AND b.SourceBillTypeID = a.SourceBillTypeID
                                    INNER JOIN  Wms_MaterialBoxMaster c ON  c.BoxID = a.BoxID AND c.CompanyID = a.CompanyID
                                    WHERE a.BoxType = '3'
                                    ";
            IDbDataParameter[] parameter = new IDbDataParameter[]
            {
                ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                ZenvivelBase.GetDBParamString("@StockID", 50, StockID)
            };

            DataSet ds = DBACCESS.DataAccess.ExecDataSetQuery(connString, strWheretmp, parameter);
            // Does nothing unless table 0 has at least one candidate row.
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0] != null && ds.Tables[0].Rows.Count > 0)
            {
                IDbConnection conn = DBACCESS.DataAccess.GetConn(connString);
                IDbTransaction sqlT = DBACCESS.DataAccess.OpenTrans(conn);
                try
                {
                    DataSet dtResult = null;
                    if (ZenvivelBase.GetConfig("WMSCallType").ToUpper() == "ado".ToUpper())
                    {
                        // The confirm call does not take sqlT, so a later rollback undoes only the
                        // status updates below, not the confirm.
                        dtResult = Zenvivel_WMS_ScanPublic.ExecEspecialOperate2("WMS_MaterialOutConfirmWCF", ds);
                    }
                    else
                    {
                        try
                        {
                            BrivoVio.WmsService.ZenvivelI_BillClient gf = new WmsService.ZenvivelI_BillClient();
                            // The remote call gets a copy of the DataSet with fixed "CN" and
                            // module names and the current DBID. Only an exception stops the
                            // status updates; the returned data is converted but not inspected.
                            byte[] byresult = gf.ExecEspecialOperate3(ZenvivelBase.GetDBID(), "CN", "ZenvivelWMS", "Wms_ScanPublic", "WMS_MaterialOutConfirmWCF", ds.Copy());
                            gf.Close();
                            dtResult = Util.ByteToDataSet(byresult);
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                    }

                    // One batch updates Wms_PickTaskOutDetail and Wms_PickTaskPickDetail for the
                    // same pick bill and source bill.
                    string str = " Update Wms_PickTaskOutDetail Set OutStatus  = '2' "
                        + " Where CompanyID = @CompanyID and BillNo = @BillNo  "
                        + " and SourceBillNo = @SourceBillNo and SourceBillTypeID = @SourceBillTypeID "
                        + " Update Wms_PickTaskPickDetail Set OutStatus  = '2' "
                        + " Where CompanyID = @CompanyID and BillNo = @BillNo  "
                        + " and SourceBillNo = @SourceBillNo and SourceBillTypeID = @SourceBillTypeID ";
                    // Runs once per table-0 row; each row supplies its own company, bill and
                    // source bill keys.
                    foreach (DataRow Dr in ds.Tables[0].Rows)
                    {
                        IDbDataParameter[] updateParams = new IDbDataParameter[]
                        {
                            ZenvivelBase.GetDBParamString("@CompanyID", 50, Dr["CompanyID"].ToString()),
                            ZenvivelBase.GetDBParamString("@BillNo", 50, Dr["BillNo"].ToString()),
                            ZenvivelBase.GetDBParamString("@SourceBillNo", 50, Dr["SourceBillNo"].ToString()),
                            ZenvivelBase.GetDBParamString("@SourceBillTypeID", 50, Dr["SourceBillTypeID"].ToString())
                        };
                        DBACCESS.DataAccess.TranExecuteNonQuery(sqlT, str, updateParams);
                    }
                    sqlT.Commit();
                }
                catch (Exception ex)
                {
                    sqlT.Rollback();
                    // Quotes are doubled because the values are put into literals, and a null
                    // message is logged as empty. The log insert uses a separate call on
                    // connString after the rollback.
                    string strLog = string.Format(@"INSERT dbo.Wms_Log( CompanyID ,StockID ,LogFlag ,ErrorCode ,ErrorMsg ,ModifyDTM)
                                              VALUES  ( '{0}' ,  '{1}' , 'Auto' ,  null ,'{2}' ,GETDATE() )", CompanyID.Replace("'", "''"), StockID.Replace("'", "''"), (ex.Message ?? "").Replace("'", "''"));
                    DBACCESS.DataAccess.ExecuteNonQuery(connString, strLog);
                }
                finally
                {
                    DBACCESS.DataAccess.Close(conn);
                }
            }
        }
        /// <summary>
        /// Holds the arguments so a Thread can call the parameterless ExecWMS_AutoOutConfirm_Lun.
        /// CompanyID here is used only in the log text; the company actually processed is
        /// arParameter[0].
        /// </summary>
        public class ExecWMS_AutoOutConfirm_thread
        {
            private string CompanyID = null;
            private string[] arParameter = null;

            public ExecWMS_AutoOutConfirm_thread(string CompanyID, string[] arParameter)
            {
                this.CompanyID = CompanyID;
                this.arParameter = arParameter;
            }

            public void ExecWMS_AutoOutConfirm_Lun()
            {
                try
                {
                    Zenvivel_WMS_OutTran.ExecWMS_AutoOutConfirm(ZenvivelBase.ConnString, arParameter);
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger("error").Info("自动出库确认---后台处理出错---" + CompanyID + ":" + ex.Message);
                }

            }

        }
        #endregion

        #region 箱出库交接
        /// <summary>
        /// param holds CompanyID, StockID, BoxCode and OutType. If the procedure's first table has
        /// an ErrorMsg column, that message from the first row is returned with IsOK false.
        /// Otherwise the first three columns of row 0 go into MsgList and the second table becomes
        /// m.table. If no DataSet or table comes back, m is returned untouched.
        /// </summary>
        public static Model.TableModel GetBoxDetial4BoxOutTran(string[] param)
        {
            Model.TableModel m = new Model.TableModel();
            IDbDataParameter[] paramArray = new IDbDataParameter[] 
            {
                ZenvivelBase.GetDBParamString("@CompanyID", 50, param[0]),
                ZenvivelBase.GetDBParamString("@StockID", 50, param[1]),
                ZenvivelBase.GetDBParamString("@BoxCode", 50, param[2]),
                ZenvivelBase.GetDBParamString("@OutType", 50, param[3])
            };

            try
            {
                DataSet ds = DBACCESS.DataAccess.RunProc(ZenvivelBase.ConnString, paramArray, "spWMS_GetBoxDetial4BoxOutTran");
                if (ds != null && ds.Tables.Count >= 1)
                {
                    DataTable dtMaster = ds.Tables[0];
                   
                    if (dtMaster.Columns.Contains("ErrorMsg"))
                    {
                        string errorMsg = dtMaster.Rows[0]["ErrorMsg"].ToString();
                        m.IsOK = false;
                        m.Msg = errorMsg;
                        return m;
                    }
                    m.MsgList = new List<string>();
                    m.MsgList.Add(dtMaster.Rows[0][0].ToString());
                    m.MsgList.Add(dtMaster.Rows[0][1].ToString());
                    m.MsgList.Add(dtMaster.Rows[0][2].ToString());
                    // A missing second table throws here and is reported through the general catch
                    // as Msg.
                    m.table = ds.Tables[1];
                }
            }
            catch (SqlException Err)
            {
                m.IsOK = false;
                m.Msg = Err.Message;
            }
            catch (Exception Err)
            {
                m.IsOK = false;
                m.Msg = Err.Message;
            }
            return m;

        }

        /// <summary>
        /// 出库交接,能开箱的出库箱
        /// </summary>
        public static Model.BaseModel OutTran_Submit4BoxOutTran(string[] master, List<string[]> detail)
        {
            // master[0] to [3] are CompanyID, StockID, Operator and personnel ID.
            // OutBoxConfrim_Confirm_First reads [2] and [3] under the same positions.
            string CompanyID = master[0];
            string StockID = master[1];
            string Operator = master[2];
            string UserID = master[3];

            Model.BaseModel m = new Model.BaseModel();
            try
            {
                // Any exception from the first stage is returned as a failed model instead of
                // being thrown.
                m = OutBoxConfrim_Confirm_First(master, detail);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("error").Info("出库交接1---交接失败---:" + ex.Message);
                m.IsOK = false;
                m.Msg = "出库确认失败:" + ex.Message;
                return m;
            }

            if (m.IsOK)
            {
                // On success the first stage returns the new box handover bill number in Msg.
                string BoxOutBIllNo = m.Msg;
                OutBoxConfrimInThread fred = new OutBoxConfrimInThread(CompanyID, StockID, Operator, UserID, BoxOutBIllNo);
                // The thread is started and not joined, so the caller gets the result before the
                // split and write-back stages run; their outcome is only logged.
                Thread newThread = new Thread(fred.OutBoxConfrim_Confirm_Second_Third);
                newThread.Start();
                return m;
            }
            else
            {
                return m;
            }
        }

        /// <summary>
        /// Stage one of box handover. Detail rows supply BoxID in [0]. It rejects boxes already in
        /// either handover detail table, then in one transaction inserts the bill master, copies
        /// BoxType '3' box lines from vwWMS_BoxInfo and runs spWMS_UpdateStorerInfo4BoxOut per box.
        /// Every failure rolls back and returns IsOK false. Success returns the bill number in Msg.
        /// </summary>
        public static Model.BaseModel OutBoxConfrim_Confirm_First(string[] master, List<string[]> detail)
        {
            #region Sql
            Model.BaseModel m = new Model.BaseModel();

            var BoxIDs = new List<string>();
            foreach (string[] p in detail)
            {
                string BoxID = p[0];
                BoxIDs.Add(BoxID);
            }

            //检查已经交接的箱子
            var checkParams = new List<IDbDataParameter>();
            string boxInList = BuildInList(BoxIDs, "@BoxID", checkParams);
            // Blocks boxes already handed over by SaveBill_OutTran; this check and the next are
            // not limited to one company.
            var dsCheckBoxCode = DBACCESS.DataAccess.ExecDataSetQuery(ConnString, "Select distinct BoxCode From Wms_MaterialOutTranDetail Where BoxID in (" + boxInList + ")", checkParams.ToArray());
            if (!ZenvivelBase.isNull(dsCheckBoxCode))
            {
                var sb = new StringBuilder();
                foreach (DataRow dr in dsCheckBoxCode.Tables[0].Rows)
                {
                    string boxSourceBillNo = dr["BoxCode"].ToString();
                    sb.Append("'" + boxSourceBillNo + "',");
                }
                m.IsOK = false;
                m.Msg = "以下箱号已经出库交接,请不要提交:\n" + sb.ToString();
                return m;
            }
            var checkParams2 = new List<IDbDataParameter>();
            string boxInList2 = BuildInList(BoxIDs, "@BoxID", checkParams2);
            // Blocks boxes already on another box handover bill.
            var dsCheckBoxCode2 = DBACCESS.DataAccess.ExecDataSetQuery(ConnString, "Select BoxCode From Wms_MaterialOutTranBoxDetail Where BoxID in (" + boxInList2 + ")", checkParams2.ToArray());
            if (!ZenvivelBase.isNull(dsCheckBoxCode2))
            {
                var sb = new StringBuilder();
                foreach (DataRow dr in dsCheckBoxCode2.Tables[0].Rows)
                {
                    string boxSourceBillNo = dr["BoxCode"].ToString();
                    sb.Append("'" + boxSourceBillNo + "',");
                }
                m.IsOK = false;
                m.Msg = "以下箱号已经出库交接,请不要提交:\n" + sb.ToString();
                return m;
            }

            //单据主档
            string sql1 = "Insert Into Wms_MaterialOutTranBoxMaster (CompanyID, BillNo, BillDate, StockID, Operator, PersonnelID, Receipter, ObjectValue, ObjectCode, ExchangeObject, ModifyDTM, ExpressID) ";
            sql1 += " Values(@CompanyID,@BillNo,@BillDate,@StockID,@Operator,@PersonnelID,@Receipter,@ObjectValue,@ObjectCode,@ExchangeObject,@ModifyDTM, @ExpressID) ";

            //单据明档
            string sql_mb = @"
INSERT INTO Wms_MaterialOutTranBoxDetail(CompanyID, BillNo, BoxID, BoxCode, SourceBillNo, SourceBillTypeID, WaveBillNo, ModifyDTM)
  SELECT CompanyID, @BillNo, BoxID, BoxCode, SourceBillNo, SourceBillTypeID, WaveBillNo, getdate() ModifyDTM
  FROM   vwWMS_BoxInfo
  WHERE  CompanyID = @CompanyID
  AND    BoxID = @BoxID
  AND    BoxType = '3'
";

            #endregion

            string CompanyID = master[0];
            string StockID = master[1];
            string BillTypeID = master[2];
            // Despite the variable name, this is the new BillNo of Wms_MaterialOutTranBoxMaster,
            // generated with prefix "OB" and the bill type from master[2].
            string WaveBillNo = ZenvivelBase.GetNewBillNo("Wms_MaterialOutTranBoxMaster", "BillNo", "OB", BillTypeID, 3);

            IDbDataParameter[] pm1 
                = new IDbDataParameter[] 
                {
                    ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                    ZenvivelBase.GetDBParamString("@BillNo", 50, WaveBillNo),
                    ZenvivelBase.GetDBParamString("@BillDate", 50, Util.timeFormate()),
                    ZenvivelBase.GetDBParamString("@StockID", 50, StockID),                    
                    ZenvivelBase.GetDBParamString("@Operator", 50, master[2]),
                    ZenvivelBase.GetDBParamString("@PersonnelID", 50, master[3]),
                    ZenvivelBase.GetDBParamString("@Receipter", 50, master[4]),
                    ZenvivelBase.GetDBParamString("@ObjectValue", 50, master[5]),
                    ZenvivelBase.GetDBParamString("@ObjectCode", 50, master[6]),
                    ZenvivelBase.GetDBParamString("@ExchangeObject", 50, master[7]),
                    ZenvivelBase.GetDBParamString("@ModifyDTM", 50, Util.timeFormate()),
                    ZenvivelBase.GetDBParamString("@ExpressID", 50,master[8])
                };

            // Only the key parameters are built per box. The detail insert's column values come
            // from vwWMS_BoxInfo, so a box with no BoxType '3' rows there inserts nothing.
            var pm2 = new List<IDbDataParameter[]>();
            foreach (string[] detailArray in detail)
            {
                string BoxID = detailArray[0];
                IDbDataParameter[] pm2az
                    = new IDbDataParameter[] 
                    {
                        ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                        ZenvivelBase.GetDBParamString("@BillNo", 50, WaveBillNo),
                        ZenvivelBase.GetDBParamString("@BoxID", 50, BoxID),
                    };
                pm2.Add(pm2az);
            }
            using (IDbConnection conn = DBACCESS.DataAccess.GetConn(ZenvivelBase.ConnString))
            {
                IDbTransaction sqlT = DBACCESS.DataAccess.OpenTrans(conn);
                int num = 0;
                try
                {
                    num = DBACCESS.DataAccess.TranExecuteNonQuery(sqlT, sql1, pm1);

                    foreach (IDbDataParameter[] paraDetail1 in pm2)
                    {
                        num += DBACCESS.DataAccess.TranExecuteNonQuery(sqlT, sql_mb, paraDetail1);
                    }

                    // Storage is updated only after every detail insert, inside the same
                    // transaction, one procedure call per box.
                    foreach (string[] detailArray in detail)
                    {
                        string BoxID = detailArray[0];
                        IDbDataParameter[] parNew
                        = new IDbDataParameter[] 
                        {
                            ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                            ZenvivelBase.GetDBParamString("@StockID", 50, StockID),
                            ZenvivelBase.GetDBParamString("@BoxID", 50, BoxID)
                        };

                        DataSet ds2 = DBACCESS.DataAccess.TranRunProc("spWMS_UpdateStorerInfo4BoxOut", parNew, sqlT);
                        // A missing or empty result aborts the whole bill with the fixed -21
                        // message.
                        if (ZenvivelBase.isNull(ds2))
                        {
                            sqlT.Rollback();
                            m.IsOK = false;
                            m.Msg = "更新储位库存失败(-21)!";
                            return m;
                        }
                        DataTable dt = ds2.Tables[0];
                        DataRow dr = dt.Rows[0];

                        if (dt.Columns.Contains("ErrorCode"))
                        {
                            string ErrorCode = dr["ErrorCode"].ToString();
                            // ErrorCode "1" is the only success value; the loop moves on to the
                            // next box.
                            if (("1" == ErrorCode))
                            {
                                continue;
                            }
                            string ErrorMsg = dr["ErrorMsg"].ToString();
                            sqlT.Rollback();
                            m.IsOK = false;
                            m.Msg = ErrorMsg;
                            return m;
                        }
                        else
                        {
                            // A result without an ErrorCode column is treated as a stock shortage,
                            // reported as material, size and available quantity rounded to a whole
                            // number, and aborts the bill.
                            string StorerQty = dr["StorerQty"].ToString();
                            if (!string.IsNullOrEmpty(StorerQty))
                            {
                                StorerQty = Convert.ToDecimal(StorerQty).ToString("#0");
                            }
                            else
                            {
                                StorerQty = "0";
                            }
                            string msg = string.Format(FrmWMS_GetRes.GetInfo("WMS_MaterialOutTran7"), dr["MaterialCode"].ToString(), dr["SizeName"].ToString(), StorerQty);
                            sqlT.Rollback();
                            m.IsOK = false;
                            m.Msg = msg;
                            return m;
                        }
                    }
                    sqlT.Commit();
                }
                catch (Exception ex)
                {
                    // Unlike SaveBill_OutTran, exceptions are turned into a failed model and not
                    // rethrown.
                    sqlT.Rollback();
                    num = 0;
                    m.IsOK = false;
                    m.Msg = ex.Message;
                    return m;
                }
                finally
                {
                    DBACCESS.DataAccess.Close(conn);
                }
            }

            // IsOK is not set on success, so the IsOK check in OutTran_Submit4BoxOutTran depends
            // on BaseModel's initial value.
            m.Msg = WaveBillNo;
            return m;
        }

        /// <summary>
        /// Lists box handover lines for a stock with operator, personnel name and a derived
        /// OutStatus. arrParam[0] is the StockID, with quotes doubled. arrParam[1] is inserted
        /// verbatim after the StockID condition, so callers pass either an empty string or a
        /// fragment starting with AND.
        /// </summary>
        public static DataTable OutBoxConfrim_Result_Get(string[] arrParam)
        {
            string sql
                = @"
WITH OutBoxInfo
     AS (SELECT a.Operator,
                a.PersonnelID,
                a.ModifyDTM OutTime,
                b.*,
                CASE  
                  WHEN b.BoxID > ''  AND b.NewSourceBillNo > '' THEN 2
                  WHEN b.BoxID > '' THEN 1
                  ELSE  0
                END
                  OutStatus
         FROM   Wms_MaterialOutTranBoxMaster a
                INNER JOIN Wms_MaterialOutTranBoxDetail b
                  ON a.CompanyID = b.CompanyID
                  AND a.BillNo = b.BillNo
         WHERE  a.StockID = '{0}' {1})
SELECT a.*, os.CNStateName OutStatusName, c.PersonnelName
FROM   OutBoxInfo a
       LEFT JOIN Sys_State os
         ON os.StateId = a.OutStatus
         AND StateFixFlag = 'WMS_OutStatus'
       LEFT JOIN Bas_Personnel c
         ON a.CompanyID = c.CompanyID
         AND a.PersonnelID = c.PersonnelID
";

            var StockID = (arrParam[0] ?? "").Replace("'", "''");
            var param = arrParam[1];
            return ExecutQuery(string.Format(sql, StockID, param));
        }

        /// <summary>
        /// arrParam[0] is CompanyID and [1] is StockID; this runs the same pending-line pass that
        /// the background thread runs after each box bill.
        /// </summary>
        public static Model.BaseModel OutBoxConfrim_Result_FinishFailed(string[] arrParam)
        {
            var CompanyID = arrParam[0];
            var StockID = arrParam[1];
            return OutBoxConfrimInThread.OutBoxConfrim_FinishFailed(CompanyID, StockID);
        }

        /// <summary>
        /// Carries one box bill's context onto a background thread. The parameterless constructor
        /// leaves every field null, which only the static members can use safely.
        /// </summary>
        public class OutBoxConfrimInThread
        {
            private string CompanyID;
            private string StockID;
            private string Operator;
            private string PersonnelID;
            private string BoxOutBillNo;

            public OutBoxConfrimInThread() : base()
            {
            }
            public OutBoxConfrimInThread(string CompanyID, string StockID, string Operator, string PersonnelID, string BoxOutBillNo)
            {
                this.CompanyID = CompanyID;
                this.StockID = StockID;
                this.Operator = Operator;
                this.PersonnelID = PersonnelID;
                this.BoxOutBillNo = BoxOutBillNo;

            }

            /// <summary>
            /// Order matters: split data is read for this bill and processed first, then
            /// OutBoxConfrim_FinishFailed retries up to 50 lines of the stock that still lack
            /// OutBillNo, which can include this bill's lines. Returned models are discarded and
            /// exceptions are only logged.
            /// </summary>
            public void OutBoxConfrim_Confirm_Second_Third()
            {
                try
                {
                    DataSet dsParam4Split = GetParam4Split(CompanyID, StockID, Operator, PersonnelID, BoxOutBillNo);
                    OutBoxConfrim_Confirm_Second_Third_Do(dsParam4Split, this.CompanyID, BoxOutBillNo);
                    OutBoxConfrim_FinishFailed(CompanyID, StockID);
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger("error").Info("出库交接2---后台处理出错---" + BoxOutBillNo + ":" + ex.Message);
                }
            }

            /// <summary>
            /// Returns two tables for the second stage. The first has one header row per line of
            /// the box bill, with WaveBillNo renamed to BillNo and the given stock, operator and
            /// personnel. The second has material, size and quantity of BoxType '3' detail in those
            /// boxes for the line's source bill.
            /// </summary>
            private static DataSet GetParam4Split(string CompanyID, string StockID, string Operator, string PersonnelID, string BoxOutBIllNo)
            {
                string sqlParam4BillMaster = @"
SELECT a.CompanyID, @StockID StockID, WaveBillNo BillNo, a.SourceBillNo, a.SourceBillTypeID SourceBillTypeID, a.BoxCode, @Operator Operator,
       @PersonnelID PersonnelID
FROM   Wms_MaterialOutTranBoxDetail a
WHERE  a.CompanyID = @CompanyID
AND    a.BillNo = @BillNo;

WITH BoxInfo
     AS (SELECT a.CompanyID, @StockID StockID, a.BoxID, a.SourceBillNo, a.SourceBillTypeID
         FROM   Wms_MaterialOutTranBoxDetail a
         WHERE  a.CompanyID = @CompanyID
         AND    a.BillNo = @BillNo)
SELECT a.StockID, b.BoxCode, c.SourceBillNo, c.SourceBillTypeID, c.MaterialID, c.SizeID, c.Qty
FROM   BoxInfo a
       INNER JOIN Wms_MaterialBoxMaster b
         ON a.CompanyID = b.CompanyID
         AND a.StockID = b.StockID
         AND a.BoxID = b.BoxID
       INNER JOIN Wms_MaterialBoxDetail c
         ON b.CompanyID = c.CompanyID
         AND b.BoxID = c.BoxID
         AND BoxType = '3'
         AND a.SourceBillNo = c.SourceBillNo
         AND a.SourceBillTypeID = c.SourceBillTypeID
";
                IDbDataParameter[] paramArray = new IDbDataParameter[]
                {
                    ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                    ZenvivelBase.GetDBParamString("@StockID", 50, StockID),
                    ZenvivelBase.GetDBParamString("@Operator", 50, Operator),
                    ZenvivelBase.GetDBParamString("@PersonnelID", 50, PersonnelID),
                    ZenvivelBase.GetDBParamString("@BillNo", 50, BoxOutBIllNo)
                };
                DataSet dsParam4Split
                   = DBACCESS.DataAccess.ExecDataSetQuery(ZenvivelBase.ConnString, sqlParam4BillMaster, paramArray);

                return dsParam4Split;
            }
            /// <summary>
            /// Runs the second stage (splitting into outbound bills) in-process or remotely, keeps
            /// only successful rows and passes them to the third stage (write-back). Each failure
            /// path logs with LoggerFlag and returns IsAsk with a message asking for the bill to be
            /// produced on the PC. IsOK is never set here.
            /// </summary>
            private static Model.BaseModel OutBoxConfrim_Confirm_Second_Third_Do(DataSet dsParam4Split, string CompanyID, string LoggerFlag)
            {
                Model.BaseModel m = new Model.BaseModel();

                DataSet dsResultSecond = null;
                // Only the second stage follows WMSCallType; the third stage below always runs
                // in-process.
                if (ZenvivelBase.GetConfig("WMSCallType").ToUpper() == "ado".ToUpper())
                {
                    dsResultSecond = ZenvivelWms_ScanPublic.OutBoxConfrim_Confirm_Second(ZenvivelBase.ConnString, "CN", dsParam4Split);
                }
                else
                {
                    try
                    {
                        string DBID = ZenvivelBase.GetDBID();
                        LogManager.GetLogger("error").Info("出库交接2---开始异步调用---,DBID:" + DBID + " ;" + LoggerFlag);
                        BrivoVio.WmsService.ZenvivelI_BillClient i_BillClient = new WmsService.ZenvivelI_BillClient();
                        byte[] byParam = i_BillClient.ExecEspecialOperate3(DBID, "CN", "ZenvivelWMS", "Wms_ScanPublic", "OutBoxConfrim_Confirm_Second", dsParam4Split);
                        i_BillClient.Close();
                        dsResultSecond = Util.ByteToDataSet(byParam);
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetLogger("error").Info("出库交接2---调用程序出错---" + LoggerFlag + ":" + ex.Message);
                        m.IsAsk = true;
                        m.Msg = "已经出库确认,但产生出库单据失败(Second),请在PC端产生出库单据!";
                        return m;
                    }
                }


                if (ZenvivelBase.isNull(dsResultSecond))
                {
                    LogManager.GetLogger("error").Info("出库交接2---拆分失败1---: dsResultSecond is null " + LoggerFlag + ":");
                    m.IsAsk = true;
                    m.Msg = "已经出库确认,但产生出库单据失败(Second),请在PC端产生出库单据!";
                    return m;
                }
                else
                {
                    LogManager.GetLogger("error").Info("出库交接2---异步调用完成---" + LoggerFlag);
                }

                //只处理成功拆分的出库单
                dsResultSecond.Tables[0].DefaultView.RowFilter = " ErrorCode = '1' ";
                DataTable dtSuccess = dsResultSecond.Tables[0].DefaultView.ToTable();
                if (ZenvivelBase.isNull(dtSuccess))
                {
                    LogManager.GetLogger("error").Info("出库交接2---拆分失败2---: dsResultSecond Success is null " + LoggerFlag + ":");
                    m.IsAsk = true;
                    m.Msg = "已经出库确认,但产生出库单据失败(Second),请在PC端产生出库单据!";
                    return m;
                }

                DataSet dsResultSecondSuccess = new DataSet();
                dsResultSecondSuccess.Tables.Add(dtSuccess);
                try
                {
                    // The third stage gets the company wrapped in a one-element array plus the
                    // successful split rows.
                    DataSet dsResultThird = ZenvivelWms_ScanPublic.OutBoxConfrim_Confirm_Third(ZenvivelBase.ConnString, "CN", new string[] { CompanyID }, dsResultSecondSuccess);

                    // A null or empty result from the third stage is returned as it stands, the
                    // same as an ErrorCode "1" row; only row 0 of table 0 is checked.
                    if (ZenvivelBase.isNull(dsResultThird))
                    {
                        return m;
                    }
                    else
                    {
                        DataRow drResult = dsResultThird.Tables[0].Rows[0];
                        if (drResult["ErrorCode"].ToString() == "1")
                        {
                            return m;
                        }
                        else
                        {
                            string retMsg = drResult["ErrorMsg"].ToString();
                            LogManager.GetLogger("error").Info("出库交接3----回写失败1---:" + LoggerFlag + ":" + retMsg);
                        }
                        m.IsAsk = true;
                        m.Msg = "已经出库确认,但回写出库单据失败(Third),请在PC端产生出库单据!";
                        return m;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger("error").Info("出库交接3----回写失败2---:" + LoggerFlag + ":" + ex.Message);
                    m.IsAsk = true;
                    m.Msg = "已经出库确认,但回写出库单据失败(Third),请在PC端产生出库单据!";
                    return m;
                }

            }

            /// <summary>
            /// Retries bill generation for up to 50 box handover lines of this company and stock
            /// whose OutBillNo is empty. There is no ORDER BY, so which 50 are taken is not fixed.
            /// It builds the same two-table shape as GetParam4Split and uses the current time
            /// string as LoggerFlag.
            /// </summary>
            public static Model.BaseModel OutBoxConfrim_FinishFailed(string CompanyID, string StockID)
            {
                string strWheretmp = 
                    @"
                        --临时表
IF OBJECT_ID('tempdb..#BoxInfo') IS NOT NULL
  DROP TABLE #BoxInfo

SELECT Top 50 a.CompanyID, a.StockID, b.WaveBillNo, a.Operator, a.PersonnelID, b.BoxCode, b.SourceBillNo, b.SourceBillTypeID
INTO   #BoxInfo
FROM   Wms_MaterialOutTranBoxMaster a
       INNER JOIN Wms_MaterialOutTranBoxDetail b
         ON a.CompanyID = b.CompanyID
         AND a.BillNo = b.BillNo
WHERE  a.CompanyID = @CompanyID
AND    a.StockID = @StockID
AND    isnull(b.OutBillNo, '') = ''

--BoxInfo
SELECT * FROM #BoxInfo

--BoxDetail
SELECT a.StockID, b.BoxCode, c.SourceBillNo, c.SourceBillTypeID, c.MaterialID, c.SizeID, c.Qty
FROM   #BoxInfo a
       INNER JOIN Wms_MaterialBoxMaster b
         ON a.CompanyID = b.CompanyID
         AND a.StockID = b.StockID
         AND a.BoxCode = b.BoxCode
       INNER JOIN Wms_MaterialBoxDetail c
         ON b.CompanyID = c.CompanyID
         AND b.BoxID = c.BoxID
         AND a.WaveBillNo = c.WaveBillNo
         AND a.SourceBillNo = c.SourceBillNo
         AND a.SourceBillTypeID = c.SourceBillTypeID
         AND c.BoxType = '3'
";
                IDbDataParameter[] paramArray = new IDbDataParameter[]
                {
                    ZenvivelBase.GetDBParamString("@CompanyID", 50, CompanyID),
                    ZenvivelBase.GetDBParamString("@StockID", 50, StockID)
                };

                DataSet dsParam4Split = DBACCESS.DataAccess.ExecDataSetQuery(ZenvivelBase.ConnString, strWheretmp, paramArray);
                // With no pending lines it returns a new model without calling the stages.
                if (ZenvivelBase.isNull(dsParam4Split))
                {
                    return new Model.BaseModel();
                }
                else
                {
                    string LoggerFlag = Util.timeFormate();                   
                    return OutBoxConfrim_Confirm_Second_Third_Do(dsParam4Split, CompanyID, LoggerFlag);
                }

            }
        }
        #endregion


    }
}
