/*
 * Implements handheld warehouse operations against a SQL database: receiving a box of scanned
 * barcodes into a wave bill, vetting a reusable crate before receipt, comparing picked quantities
 * with sown or boxed ones, check-packing a box, and confirming that a sowing location's check is
 * complete. SaveBoxDetail2InBill finds or creates the wave and hands the box to RecToWaveBillNo or
 * RecToMoveStorer. Each of those validates every line, builds one INSERT INTO #MaterialTable per
 * line, and passes that batch as @Sql to a receipt procedure inside a transaction.
 * TransURCheckBoxDetail rebuilds a box's lines from stored box detail and calls SaveCheckBoxInfo,
 * which validates on a plain connection and then runs FinishSowing and FinishOutCheck in separate
 * transactions. Every member is static and shares only the inherited ConnString and helpers, so
 * each call opens and closes its own connections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DBACCESS;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.ServiceModel;
using NLog;
using BrivoVio.Model;

namespace BrivoVio
{
    /// <summary>
    /// Holds no fields of its own, so results depend only on the arguments and on the database rows
    /// read through ConnString at call time.
    /// </summary>
    public class Zenvivel_WMS_URRFID : ZenvivelBase
    {
        /// <summary>
        /// 收货到波次编号中去
        /// </summary>
        /// <param name="boxDetial"></param>
        /// <returns></returns>
        public static BaseModel SaveBoxDetail2InBill(URInBoxDetail boxDetial)
        {
            // Fresh result object; on the normal path it is discarded and the result of
            // RecToWaveBillNo or RecToMoveStorer is returned instead.
            BaseModel md = new BaseModel();
            // Each of these five properties is trimmed before any emptiness check, so callers must
            // send non-null strings for all of them, InRule included, even though an empty InRule
            // is accepted and defaulted below.
            string CompanyID = boxDetial.CompanyID.Trim();
            string BoxCode = boxDetial.BoxCode.Trim();
            string BillNo = boxDetial.BillNo.Trim();
            string PersonnelID = boxDetial.PersonnelID.Trim();
            string InRule = boxDetial.InRule.Trim();
            // Filled from the first row of the task-info query; WaveBillNo stays empty when the
            // source bill has no wave yet.
            string WaveBillNo = "";
            string StockID = "";
            string UserID = "";
            string SourceBillNo = "";
            string SourceBillTypeID = "";

            // Only the existing-wave branch overwrites this, so a wave created in this call keeps
            // "0" and the box always goes to RecToMoveStorer.
            string ProjectType = "0";

            // InRule is not required here; an empty value falls back to the default set just
            // below.
            if (isNull(CompanyID) || isNull(BoxCode) || isNull(BillNo) || isNull(PersonnelID))
            {
                md.IsOK = false;
                md.Msg = "必填参数不能为空004";
                return md;
            }

            if (isNull(InRule))
            {
                InRule = "5";//默认是5 按来源单子收 
            }

            // The SQLStr.sqlGetInTaskInfo template receives, in order, company, bill number,
            // personnel, box code and receive rule as placeholders {0} to {4}.
            string getInTaskInfostr = string.Format(SQLStr.sqlGetInTaskInfo,SF(CompanyID), SF(BillNo), SF(PersonnelID), SF(BoxCode), SF(InRule));
            var dtInTaskInfo = ExecutQuery(getInTaskInfostr);
            if (isNull(dtInTaskInfo))
            {
                return ErrorMsg("获取任务信息失败! null table ");
            }

            // The query reports business errors as a result set carrying an ErrorMsg column; the
            // first row's text is returned unchanged as the failure message.
            if (dtInTaskInfo.Columns.Contains("ErrorMsg"))
            {
                return ErrorMsg(dtInTaskInfo.Rows[0]["ErrorMsg"].ToString());
            }

            // Only the first row is read; any further rows returned by the task query are ignored.
            var dr0 = dtInTaskInfo.Rows[0];
            SourceBillNo = dr0["SourceBillNo"].ToString();
            SourceBillTypeID = dr0["SourceBillTypeID"].ToString();
            StockID = dr0["StockID"].ToString();//库区ID
            UserID = dr0["UserID"].ToString();//ManagerUserID
            WaveBillNo = dr0["WaveBillNo"].ToString();


            string StorerID = dr0["StorerID"].ToString();



            // No wave exists yet for this source bill, so one is created and committed in its own
            // transaction before any goods are received. The new wave therefore remains even if
            // the later receipt step fails.
            if (isNull(WaveBillNo))
            {

                #region 产生任务波次


                using (IDbConnection conn = DataAccess.GetConn(ConnString))
                {
                    IDbTransaction tran = DataAccess.OpenTrans(conn);

                    try
                    {

                        // Positional parameters for spWMS_CreateWaveBillIn: company, source bill,
                        // manager user, personnel and receive rule, each declared as a string of
                        // size 50.
                        IDbDataParameter[] prods = new IDbDataParameter[]{GetDBParamString("@CompanyID",50,CompanyID),//公司ID
                                                                 GetDBParamString("@SourceBillNo",50,SourceBillNo), //开始单据
                                                                 GetDBParamString("@UserID",50,UserID),GetDBParamString("@PersonnelID",50,PersonnelID),GetDBParamString("@InRule",50,InRule)};
                        DataSet ds = DataAccess.TranRunProc("spWMS_CreateWaveBillIn", prods, tran);
                        if (isNull(ds))
                        {
                            tran.Rollback();
                            md.IsOK = false;
                            md.Msg = "产生任务波次失败75!";
                            return md;
                        }
                        // Success is recognised only by a WaveBillNo column in the first table;
                        // any other shape is rolled back and treated as an error, and GetFirst
                        // supplies the message text.
                        if (ds.Tables[0].Columns.Contains("WaveBillNo"))//返回错误信息 
                        {
                            // The commit happens before the new number is read, so the wave is
                            // persisted even if reading the row fails.
                            tran.Commit();
                            DataRow dr1 = ds.Tables[0].Rows[0];
                            WaveBillNo = dr1["WaveBillNo"].ToString();
                        }
                        else
                        {
                            tran.Rollback();
                            md.IsOK = false;
                            md.Msg = GetFirst(ds);
                            return md;
                        }




                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        md.IsOK = false;
                        md.Msg = ex.Message;
                        return md;
                    }
                    finally
                    {
                        // The finally block closes the connection on every exit, including the
                        // early returns inside the try.
                        DataAccess.Close(conn);
                    }
                }


                #endregion


            }
            else
            {



                // For an existing wave, receipt is refused when this source bill's receipt status
                // in the wave is "1" or "2". Any other value, including no row at all, lets
                // receiving continue.
                string sqlReceiptStatus = @"Select top 1 ReceiptStatus From Wms_PickTaskReceiptDetail a Where a.CompanyID = '{0}' and a.BillNo = '{1}' and a.SourceBillNo = '{2}'";


                string ReceiptStatus = ExecuteQueryString(string.Format(sqlReceiptStatus, SF(CompanyID), SF(WaveBillNo), SF(SourceBillNo)));

                if ("2" == ReceiptStatus || "1" == ReceiptStatus)
                {
                    return ErrorMsg("来源单已经收货确认! 不能继续收货! ");
                }


                // Reads the wave header, because ProjectType and InRule for an existing wave come
                // from the wave itself rather than from the caller.
                string sqlpick = @"Select StockID,ProjectType,PickType,SowingType,CheckType,InRule From Wms_PickTaskMaster where CompanyID ={0} and BillNo ={1}";

                var dtpick = ExecutQuery(string.Format(sqlpick, SPF(CompanyID), SPF(WaveBillNo)));

                if (isNull(dtpick))
                {
                    md.IsOK = false;
                    md.Msg = "公司[" + CompanyID + "]中不存在波次[" + WaveBillNo + "]";
                    return md;
                }
                var drP = dtpick.Rows[0];
                ProjectType = drP["ProjectType"].ToString();

                // The wave's stored rule replaces both the caller's InRule and the "5" default, so
                // every box received into this wave uses the same rule.
                InRule = drP["InRule"].ToString();
            }


            // Only ProjectType "1" takes the RecToWaveBillNo path, which receives no InRule. "2",
            // "0" or any other value goes to RecToMoveStorer.
            if ("1" == ProjectType)
            {
                return RecToWaveBillNo(CompanyID,StockID,WaveBillNo,SourceBillNo, SourceBillTypeID, PersonnelID,UserID, BoxCode,boxDetial);
            }
            else
            {
                return RecToMoveStorer(CompanyID,StockID,WaveBillNo,SourceBillNo, SourceBillTypeID, PersonnelID, UserID, BoxCode,InRule,boxDetial);

            }





        }




        /// <summary>
        /// Works in two phases. First, on a plain connection, it checks for a duplicate box and
        /// validates every line, building the SQL batch. Then, in a fresh transaction, it registers
        /// the operator on the wave if needed and runs the receipt procedure with that batch.
        /// Nothing is written until every line has passed validation.
        /// </summary>
        private static BaseModel RecToMoveStorer(string CompanyID,string StockID,string WaveBillNo, string SourceBillNo, string SourceBillTypeID,string PersonnelID,string UserID, string BoxCode,string InRule, URInBoxDetail boxDetial)
        {
            BaseModel md = new BaseModel();
            // Duplicate-box probe: any material box with this code whose detail already carries
            // the wave number means the box was received before.
            string sql0 = @"
SELECT TOP 1 a.BoxCode
FROM   Wms_MaterialBoxMaster a
       INNER JOIN Wms_MaterialBoxDetail b
         ON a.CompanyID = b.CompanyID
         AND a.BoxID = b.BoxID
WHERE  b.WaveBillNo = {0}
AND    a.BoxCode = {1}
";
            // Per-line template: {3} is the raw integer quantity, {12} is the Materialtype code
            // chosen below, {13} is the receive rule and {14} is MaterialCode. No CREATE for
            // #MaterialTable is issued in this method, so the batch depends on the procedure that
            // receives it to have that table in scope.
            string sql1 = @"
INSERT INTO #MaterialTable(CompanyID, BillNo, MaterialID, MaterialCode, MaterialShortName, SizeID, BarCode, SizeName,
                           UnitID, Qty, PageQty, Materialtype, VendCustID, SourceBillNo, SourceBillTypeID, ReceiptType,
                           StockID, PersonnelID, Operator, BoxCode, IsSysBoxCode, InRule)
  SELECT {0} CompanyID, {1} BillNo, {10} MaterialID, {14} MaterialCode, '' MaterialShortName,
         {11} SizeID, {2} BarCode, '' SizeName, '' UnitID, {3} Qty,
         '0' PageQty, {12} Materialtype, '' VendCustID, {4} SourceBillNo, {5} SourceBillTypeID,
         '1' ReceiptType, {6} StockID, {7} PersonnelID, {8} Operator, {9} BoxCode,
         'False' IsSysBoxCode, {13} InRule
";
            // Collects one INSERT statement per box line by string concatenation; the finished
            // text is the only payload handed to the receipt procedure.
            string sbsql1 = "";
            //进remote 必须创建连接 出来都关闭
            IDbConnection cnn = DataAccess.GetConn(ConnString);
            // The cnn connection serves only reads, with no transaction; a failure here returns
            // before anything is written.
            try
            {


                // A non-empty result means the box is already on this wave. IsAsk is set alongside
                // the failure so callers can tell a repeat submission apart from other errors.
                string tmp = ExecuteQueryString(cnn, string.Format(sql0, SPF(WaveBillNo), SPF(BoxCode)));
                if (!isNull(tmp))
                {
                    md.IsOK = false;
                    md.IsAsk = true;
                    md.Msg = "箱号[" + BoxCode + "]已经提交过了,不能再提交!";
                    return md;
                }

                // Any bad line aborts the whole box, because the batch runs only after the loop
                // finishes. For example, lines A (qty 3) and B (qty 0) return the quantity error,
                // and A is not saved either.
                foreach (BoxDetail detail in boxDetial.ListBoxDetail)
                {

                    if (isNull(detail.Barcode))
                    {
                        md.IsOK = false;
                        md.Msg = "条码不能为空!";
                        return md;
                    }
                    if (detail.Qty <= 0)
                    {
                        md.IsOK = false;
                        md.Msg = "收货数量必须大于0!";
                        return md;
                    }

                    // sqlRecMatCheck yields several tables. Table 0 gives MaterialID, SizeID and
                    // MaterialCode for the barcode, table 1 must be non-empty for the barcode's
                    // material to count as part of the wave, and table 2 decides the Materialtype
                    // code.
                    DataSet dts = DataAccess.ExecDataSetQuery(cnn, string.Format(SQLStr.sqlRecMatCheck, SF(WaveBillNo), SF(detail.Barcode)), false);
                    if (isNull(dts))
                    {
                        md.IsOK = false;
                        md.Msg = "条码不存在:" + detail.Barcode;
                        return md;
                    }
                    if (isNull(dts.Tables[1]))
                    {
                        md.IsOK = false;
                        md.Msg = "条码对应的货号在波次中不存在:" + detail.Barcode;
                        return md;
                    }

                    // Only the first matching row is used when a barcode resolves to several
                    // materials or sizes.
                    string MaterialID = dts.Tables[0].Rows[0]["MaterialID"].ToString();
                    string SizeID = dts.Tables[0].Rows[0]["SizeID"].ToString();
                    string MaterialCode = dts.Tables[0].Rows[0]["MaterialCode"].ToString();   

                                    // An empty table 2 (the case marked as not multi-attribute)
                                    // writes Materialtype "2"; a non-empty one writes "0". All
                                    // other values in both calls are identical.
                                    if (isNull(dts.Tables[2]))
                                    {
                                        //不是多属性
                    sbsql1 += string.Format(sql1, SPF(CompanyID), SPF(WaveBillNo), SPF(detail.Barcode), (detail.Qty), SPF(SourceBillNo), SPF(SourceBillTypeID), SPF(StockID), SPF(PersonnelID), SPF(UserID), SPF(BoxCode), SPF(MaterialID), SPF(SizeID), SPF("2"), SPF(InRule), SPF(MaterialCode));
                                    }
                                    else
                                    {

                    sbsql1 += string.Format(sql1, SPF(CompanyID), SPF(WaveBillNo), SPF(detail.Barcode), (detail.Qty), SPF(SourceBillNo), SPF(SourceBillTypeID), SPF(StockID), SPF(PersonnelID), SPF(UserID), SPF(BoxCode), SPF(MaterialID), SPF(SizeID), SPF("0"),SPF(InRule),SPF(MaterialCode));
                                    }
                    
                }
            }
            catch (Exception ex)
            {
                // Errors during validation need no rollback, since this phase only reads.
                md.IsOK = false;
                md.Msg = ex.Message;
                return md;

            }
            finally
            {
                DataAccess.Close(cnn);
            }
                //收货 spWMS_UpdateReceiptDetail

                using (IDbConnection conn0 = DataAccess.GetConn(ConnString))
                {
                    // Writes run on a second connection under one transaction, so the personnel
                    // row and the receipt are committed or rolled back together.
                    IDbTransaction tran = DataAccess.OpenTrans(conn0);
                    try
                    {


                        // Checks whether this operator already has a task-person row on the wave,
                        // so the same person is not registered twice.
                        string sqlPperson = " Select PersonnelID From Wms_PickTaskPerson where CompanyID = {0} and BillNo = {1} and PersonnelID = {2} ";
                        string tmpP = ExecuteQueryString(string.Format(sqlPperson, SPF(CompanyID), SPF(WaveBillNo), SPF(PersonnelID)));
                        if (isNull(tmpP))
                        {
                            // The new Sequence is the current row count plus one. For example,
                            // three people already on the wave gives "4".
                            string sqlP = " Select count(1) + 1 pcount From Wms_PickTaskPerson where CompanyID = {0} and BillNo = {1} ";
                            string pcount = ExecuteQueryString(string.Format(sqlP, SPF(CompanyID), SPF(WaveBillNo)));

                            // Registers the operator with TaskType '0', TaskStatus '1' and zero
                            // in/out quantities; the SQL literals are fixed and only company,
                            // wave, sequence and personnel vary.
                            string sqlinsertP = @" 
INSERT INTO Wms_PickTaskPerson(CompanyID, BillNo, Sequence, TaskType, SourceBillNo, SourceBillTypeID, PersonnelID, InQty, OutQty, TaskStatus, SyncStatus)
VALUES      ({0}, {1}, {2}, N'0', N'', N'', {3}, N'0', N'0', N'1', N'0') 
";
                            DataAccess.TranExecuteNonQuery(tran, string.Format(sqlinsertP, SPF(CompanyID), SPF(WaveBillNo), SPF(pcount), SPF(PersonnelID)));

                        }

                        // @Sql carries the whole concatenated batch; @RetVal is declared as an
                        // in/out integer, but its value is not read after the call.
                        IDbDataParameter[] prods = new IDbDataParameter[]{
                                                                 GetDBParamString("@Sql",50,sbsql1) ,
DataAccess.CreateInOutParam<int>("@RetVal",DbType.Int32,0,1)
                                            };
                        // Receive rules "5" and "6" use spWMS_UpdateReceiptDetail2; every other
                        // rule uses spWMS_UpdateReceiptDetail. The procedure's returned data is
                        // not inspected, so only an exception marks failure.
                        if (InRule == "5" || InRule == "6")
                        {
                            DataAccess.TranRunProc("spWMS_UpdateReceiptDetail2", prods, tran);
                        }
                        else
                        {
                            DataAccess.TranRunProc("spWMS_UpdateReceiptDetail", prods, tran);
                        }

                            // The receipt is committed before the auto-finish statement runs, and
                            // that statement executes on its own connection through ConnString,
                            // outside this transaction.
                            tran.Commit();

                            string sql11 = string.Format(SQLStr.sqlRecTaskFinishAuto, SF(CompanyID), SF(WaveBillNo), SF(PersonnelID));
                            DataAccess.ExecuteNonQuery(ConnString, sql11);


                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        md.IsOK = false;
                        md.Msg = ex.Message;
                        return md;
                    }
                    finally
                    {
                        DataAccess.Close(conn0);
                    }
                }
            // On success md is still the fresh instance, so IsOK keeps whatever default BaseModel
            // gives it.
            return md;
        }

        /// <summary>
        /// Receiving path for ProjectType "1". Duplicates are detected through the
        /// WMS_Log_UR_RecToWaveBillNo_BoxCode log table instead of the box tables. The log row, the
        /// personnel registration and spWMS_UpdateReceiptDetail3 all run in one transaction.
        /// </summary>
        private static BaseModel RecToWaveBillNo(string CompanyID  ,   string StockID,string WaveBillNo, string SourceBillNo, string SourceBillTypeID, string PersonnelID, string UserID, string BoxCode, URInBoxDetail boxDetial)
        {
            BaseModel md = new BaseModel();



            // Because the log row is inserted in the same transaction as the receipt, a
            // rolled-back receipt leaves no log row, and the same box can be submitted again.
            string sqltmp0 = @"
SELECT TOP 1 BoxCode
FROM   WMS_Log_UR_RecToWaveBillNo_BoxCode
WHERE  CompanyID = {0}
AND    WaveBillNo = {1}
AND    BoxCode = {2}
";


            string tmp0 = ExecuteQueryString(string.Format(sqltmp0, SPF(CompanyID), SPF(WaveBillNo), SPF(BoxCode)));
            if (!isNull(tmp0))
            {
                md.IsOK = false;
                md.IsAsk = true;
                md.Msg = "箱号[" + BoxCode + "]已经提交过了,不能再提交!";
                return md;
            }


            // Unlike the RecToMoveStorer template, MaterialCode is written as '' and InRule as the
            // literal '0', so only placeholders {0} to {12} are used.
            string sql1 = @"
INSERT INTO #MaterialTable(CompanyID, BillNo, MaterialID, MaterialCode, MaterialShortName, SizeID, BarCode, SizeName,
                           UnitID, Qty, PageQty, Materialtype, VendCustID, SourceBillNo, SourceBillTypeID, ReceiptType,
                           StockID, PersonnelID, Operator, BoxCode, IsSysBoxCode, InRule)
  SELECT {0} CompanyID, {1} BillNo, {10} MaterialID, '' MaterialCode, '' MaterialShortName,
         {11} SizeID, {2} BarCode, '' SizeName, '' UnitID, {3} Qty,
         '0' PageQty, {12} Materialtype, '' VendCustID, {4} SourceBillNo, {5} SourceBillTypeID,
         '1' ReceiptType, {6} StockID, {7} PersonnelID, {8} Operator, {9} BoxCode,
         'False' IsSysBoxCode, '0' InRule
";
            string sbsql1 = "";
            //进remote 必须创建连接 出来都关闭
            using (IDbConnection cnn = DataAccess.GetConn(ConnString))
            {
                try
                {
                    // Same per-line rules as RecToMoveStorer: an empty barcode or a quantity of 0
                    // or less rejects the whole box before any write.
                    foreach (BoxDetail detail in boxDetial.ListBoxDetail)
                    {

                        if (isNull(detail.Barcode))
                        {
                            md.IsOK = false;
                            md.Msg = "条码不能为空!";
                            return md;
                        }
                        if (detail.Qty <= 0)
                        {
                            md.IsOK = false;
                            md.Msg = "收货数量必须大于0!";
                            return md;
                        }

                        // Table 1 must be non-empty; its absence is reported as the material
                        // missing from the source bill.
                        DataSet dts = DataAccess.ExecDataSetQuery(cnn, string.Format(SQLStr.sqlRecMatCheck, SF(WaveBillNo), SF(detail.Barcode)), false);
                        if (isNull(dts))
                        {
                            md.IsOK = false;
                            md.Msg = "条码不存在:" + detail.Barcode;
                            return md;
                        }
                        if (isNull(dts.Tables[1]))
                        {
                            md.IsOK = false;
                            md.Msg = "条码对应的货号在来源单当中不存在:" + detail.Barcode;
                            return md;
                        }

                        string MaterialID = dts.Tables[0].Rows[0]["MaterialID"].ToString();
                        string SizeID = dts.Tables[0].Rows[0]["SizeID"].ToString();

                        // An empty table 2 gives Materialtype "2"; otherwise "0".
                        if (isNull(dts.Tables[2]))
                        {
                            //不是多属性
                            sbsql1 += string.Format(sql1, SPF(CompanyID), SPF(WaveBillNo), SPF(detail.Barcode), (detail.Qty), SPF(SourceBillNo), SPF(SourceBillTypeID), SPF(StockID), SPF(PersonnelID), SPF(UserID), SPF(BoxCode), SPF(MaterialID), SPF(SizeID), SPF("2"));
                        }
                        else
                        {

                            sbsql1 += string.Format(sql1, SPF(CompanyID), SPF(WaveBillNo), SPF(detail.Barcode), (detail.Qty), SPF(SourceBillNo), SPF(SourceBillTypeID), SPF(StockID), SPF(PersonnelID), SPF(UserID), SPF(BoxCode), SPF(MaterialID), SPF(SizeID), SPF("0"));
                        }

                    }
                }
                catch (Exception ex)
                {
                    md.IsOK = false;
                    md.Msg = ex.Message;
                    return md;

                }
                finally
                {
                    DataAccess.Close(cnn);
                }
                //收货 spWMS_UpdateReceiptDetail

                IDbDataParameter[] prods = new IDbDataParameter[]{
                                                                 GetDBParamString("@Sql",50,sbsql1) ,
                                                                 GetDBParamString("@BoxCode",50,WaveBillNo) ,
DataAccess.CreateInOutParam<int>("@RetVal",DbType.Int32,0,1)
                                            };


                // The parameters built just above are bound once and then used inside this
                // transaction, after the read connection is already closed.
                using (IDbConnection conn = DataAccess.GetConn(ConnString))
                {
                    IDbTransaction tran = DataAccess.OpenTrans(conn);
                    try
                    {

                        // Logging the box code first, inside the transaction, is what the
                        // duplicate probe at the top relies on for later submissions.
                        string sql3 = "INSERT INTO WMS_Log_UR_RecToWaveBillNo_BoxCode(CompanyID, StockID, WaveBillNo, BoxCode, PersonnelID) VALUES ({0}, {1}, {2}, {3}, {4})";
                        DataAccess.TranExecuteNonQuery(tran, string.Format(sql3, SPF(CompanyID), SPF(StockID), SPF(WaveBillNo), SPF(BoxCode), SPF(PersonnelID)));

                        string sqlPperson = " Select PersonnelID From Wms_PickTaskPerson where CompanyID = {0} and BillNo = {1} and PersonnelID = {2} ";
                        string tmpP = ExecuteQueryString(string.Format(sqlPperson, SPF(CompanyID), SPF(WaveBillNo), SPF(PersonnelID)));
                        // An operator not yet on the wave is added with Sequence equal to the
                        // current count plus one, using the same row values as in RecToMoveStorer.
                        if (isNull(tmpP))
                        {
                            string sqlP = " Select count(1) + 1 pcount From Wms_PickTaskPerson where CompanyID = {0} and BillNo = {1} ";
                            string pcount = ExecuteQueryString(string.Format(sqlP, SPF(CompanyID), SPF(WaveBillNo)));

                            string sqlinsertP = @" 
INSERT INTO Wms_PickTaskPerson(CompanyID, BillNo, Sequence, TaskType, SourceBillNo, SourceBillTypeID, PersonnelID, InQty, OutQty, TaskStatus, SyncStatus)
VALUES      ({0}, {1}, {2}, N'0', N'', N'', {3}, N'0', N'0', N'1', N'0') 
";
                            DataAccess.TranExecuteNonQuery(tran, string.Format(sqlinsertP, SPF(CompanyID), SPF(WaveBillNo), SPF(pcount), SPF(PersonnelID)));

                        }


                        // Neither the dataset nor @RetVal from spWMS_UpdateReceiptDetail3 is
                        // checked, so only an exception causes a rollback and a failure result.
                        DataAccess.TranRunProc("spWMS_UpdateReceiptDetail3", prods, tran);
                        tran.Commit();

                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        md.IsOK = false;
                        md.Msg = ex.Message;
                        return md;
                    }
                    finally
                    {
                        DataAccess.Close(conn);
                    }
                }
            }


            return md;
        }



        /// <summary>
        /// 50 RF02一次性/货品胶框复用-扫描胶框绑定
        /// </summary>
        /// <param name="list">
        /// list[0]StockID 仓库
        /// list[1]BoxCode 箱号
        /// </param>
        /// <returns></returns>
        public static BaseModel CheckStorer4InTask(string CompanyID, List<string> list)
        {
            BaseModel md = new BaseModel();

            // The list must hold at least two entries, read as [0] StockID and [1] BoxCode; any
            // further entries are ignored.
            if (list == null || list.Count < 2)
            {
                md.IsOK = false;
                md.Msg = "必填参数不能为空!";
                return md;
            }

            string StockID = list[0];
            string BoxCode = list[1];
            if (isNull(StockID))
            {
                md.IsOK = false;
                md.Msg = "仓库ID不能为空!";
                return md;
            }
            if (isNull(BoxCode))
            {
                md.IsOK = false;
                md.Msg = "箱号不能为空!";
                return md;
            }

            using (IDbConnection conn = DataAccess.GetConn(ConnString))
            {
                try
                {

                    //是否是箱
                    string tmpsql = "Select StorerID From Wms_Bas_Storer Where CompanyID = {0} and StockID = {1} and StorerCode = {2} and ExtentCode = '4' And AllowUsed = 1 ";
                    // The crate must exist as a usable storer row (AllowUsed = 1) with extent code
                    // '4' in this stock; its StorerID is reused for the stock check below.
                    string StorerID = ExecuteQueryString(conn, string.Format(tmpsql, SPF(CompanyID), SPF(StockID), SPF(BoxCode)));
                    if (isNull(StorerID))
                    {
                        md.IsOK = false;
                        md.Msg = "箱号不存在!";
                        return md;
                    }


                    //是不是下架了
                    string tmpPsql = "Select ParentStorerID From Wms_Bas_Storer Where CompanyID = {0} and StockID = {1} and StorerCode = {2} and ExtentCode = '4' And ParentStorerID >'' And AllowUsed = 1 ";
                    // A non-empty ParentStorerID means the crate is still attached under another
                    // location, and it is refused until taken down.
                    string tmpP = ExecuteQueryString(conn, string.Format(tmpPsql, SPF(CompanyID), SPF(StockID), SPF(BoxCode)));
                    if (!isNull(tmpP))
                    {
                        md.IsOK = false;
                        md.Msg = "胶框没有下架,不能用于收货!";
                        return md;
                    }


                    //有库存则不能收货
                    string sqlio = " Select StorerQty From Wms_Inv_MaterialStorer Where CompanyID = {0} and StockID = {1} and StorerID = {2} and StorerQty > 0";
                    // Any inventory row with StorerQty above zero for this crate blocks its use
                    // for receiving.
                    string tmpio = ExecuteQueryString(conn, string.Format(sqlio, SPF(CompanyID), SPF(StockID), SPF(StorerID)));
                    if (!isNull(tmpio))
                    {
                        md.IsOK = false;
                        md.Msg = "箱内已有库存,不能用于收货!";
                        return md;
                    }


                }
                catch (Exception ee)
                {
                    md.IsOK = false;
                    md.Msg = ee.Message;
                    return md;
                }
                finally
                {
                    DataAccess.Close(conn);
                }
            }

            // Passing all three checks returns md unchanged, with no extra data in Msg.
            return md;

        }




        /// <summary>
        /// 49 RF02一次性/货品胶框复用-根据波次与播种位校验播种情况
        /// 判断的是拣货数量与播种数量的问题
        /// 所以复核完成在后面做的时候不用取播种完成的
        /// 因为取的是全部已播的
        /// </summary>
        public static BaseModel GetPickQty(string CompanyID, string WaveBillNo, string SowingNo)
        {
            BaseModel md = new BaseModel();
            // All three identifiers are required; the check runs before any query.
            if (isNull(CompanyID) || isNull(WaveBillNo) || isNull(SowingNo))
            {
                return ErrorMsg("必填参数不能为空!1097");
            }

            string StockID = "";
            string ProjectType = "";
            string PickType = "";
            string SowingType = "";
            string CheckType = "";
            string SowingStorerID = "";

            // Reads the wave header. Only StockID and ProjectType are used afterwards, the other
            // fields are read but not used.
            string sqlpick = @"Select StockID,ProjectType,PickType,SowingType,CheckType From Wms_PickTaskMaster where CompanyID ={0} and BillNo ={1}";

            var dtpick = ExecutQuery(string.Format(sqlpick, SPF(CompanyID), SPF(WaveBillNo)));

            if (isNull(dtpick))
            {
                md.IsOK = false;
                md.Msg = "公司[" + CompanyID + "]中不存在波次[" + WaveBillNo + "]";
                return md;
            }
            var drP = dtpick.Rows[0];
            StockID = drP["StockID"].ToString();
            ProjectType = drP["ProjectType"].ToString();
            PickType = drP["PickType"].ToString();
            SowingType = drP["SowingType"].ToString();
            CheckType = drP["CheckType"].ToString();

            // Only project types "1" and "2" are accepted; any other value, including empty, fails
            // with the value shown in the message.
            if ("1" != ProjectType && "2" != ProjectType)
            {
                md.IsOK = false;
                md.Msg = "波次[" + WaveBillNo + "]的任务类型错误:" + ProjectType;
                return md;
            }



            // Resolves the scanned sowing code to its StorerID within the wave's stock, which is
            // the key the pick detail rows use.
            string sqlSowing = " Select StorerID From Wms_Bas_Storer where CompanyID ={0} and StockID ={1} and StorerCode ={2} ";

            SowingStorerID = ExecuteQueryString(string.Format(sqlSowing, SPF(CompanyID), SPF(StockID), SPF(SowingNo)));

            if (isNull(SowingStorerID))
            {
                md.IsOK = false;
                md.Msg = "仓库[" + CompanyID + "][" + StockID + "]中不存在播种位[" + SowingNo + "]!";
                return md;
            }

            #region 拣货箱数和播种箱数不相等就不能完成

            // Totals the planned Qty and PickQty over every pick line assigned to this sowing
            // location in the wave.
            string sqlPick2 = @"
SELECT sum(Qty) Qty, sum(PickQty) PickQty
FROM   Wms_PickTaskPickDetail
WHERE  CompanyID = {0}
AND    BillNo = {1}
AND    SowingStorerID = {2}
";
            var dtPick2 = DataAccess.ExecDataTableQuery(ConnString, string.Format(sqlPick2, SPF(CompanyID), SPF(WaveBillNo), SPF(SowingStorerID)));
            if (isNull(dtPick2))
            {
                md.IsOK = false;
                md.Msg = "查询失败,NULL";
            }
            // Only the first row of the sums is read; the aggregate query returns a single row.
            int Qty = Util.ToInt(dtPick2.Rows[0]["Qty"].ToString());
            int PickQty = Util.ToInt(dtPick2.Rows[0]["PickQty"].ToString());
            // Msg always carries the picked total, whatever the outcome. For example, Qty 10 and
            // PickQty 10 gives IsOK true with Msg "10", while PickQty 7 gives IsOK false with Msg
            // "7".
            md.Msg = PickQty.ToString();
            if (Qty == PickQty)
            {
                md.IsOK = true;
            }
            else
            {
                md.IsOK = false;

            }
            #endregion

            return md;

        }


        /// <summary>
        /// 48 RF02一次性/货品胶框复用-扫描箱条码校验播种情况
        /// </summary>
        /// <param name="CompanyID"></param>
        /// <param name="WaveBillNo"></param>
        /// <param name="Barcode"></param>
        /// <returns></returns>
        public static BaseModel GetSKUPickQty(string CompanyID, string WaveBillNo,string Barcode)
        {

            BaseModel md = new BaseModel();
            if (isNull(CompanyID) || isNull(WaveBillNo) || isNull(Barcode))
            {
                return ErrorMsg("必填参数不能为空!1097");
            }

            string StockID = "";
            string ProjectType = "";
            string PickType = "";
            string SowingType = "";
            string CheckType = "";


            // Same header lookup and project-type rule as GetPickQty; here only ProjectType
            // affects the outcome.
            string sqlpick = @"Select StockID,ProjectType,PickType,SowingType,CheckType From Wms_PickTaskMaster where CompanyID ={0} and BillNo ={1}";

            var dtpick = ExecutQuery(string.Format(sqlpick, SPF(CompanyID), SPF(WaveBillNo)));

            if (isNull(dtpick))
            {
                md.IsOK = false;
                md.Msg = "公司[" + CompanyID + "]中不存在波次[" + WaveBillNo + "]";
                return md;
            }
            var drP = dtpick.Rows[0];
            StockID = drP["StockID"].ToString();
            ProjectType = drP["ProjectType"].ToString();
            PickType = drP["PickType"].ToString();
            SowingType = drP["SowingType"].ToString();
            CheckType = drP["CheckType"].ToString();

            if ("1" != ProjectType && "2" != ProjectType)
            {
                md.IsOK = false;
                md.Msg = "波次[" + WaveBillNo + "]的任务类型错误:" + ProjectType;
                return md;
            }


            #region 拣货数量和播种数量
            //判断对应的装箱量是否等于拣货量

            var dtSowQty = DataAccess.ExecDataTableQuery(ConnString, string.Format(SQLStr.sqlOutMatCheck, SF(CompanyID), SF(WaveBillNo), SF(Barcode)));

            // sqlOutMatCheck is filled with company, wave and barcode and must return Qty and
            // PickQty for that barcode within the wave.
            if (isNull(dtSowQty))
            {
                md.IsOK = false;
                md.Msg = "条码在波次内不存在:" + Barcode;
                return md;
            }
            int Qty = Util.ToInt(dtSowQty.Rows[0]["Qty"].ToString());
            int PickQty = Util.ToInt(dtSowQty.Rows[0]["PickQty"].ToString());

            // A planned quantity of zero is reported the same way as a barcode missing from the
            // wave.
            if (Qty ==0)
            {
                md.IsOK = false;
                md.Msg = "条码在波次内不存在:" + Barcode;
                return md;
            }

            md.Msg = PickQty.ToString();
            // Success needs full and non-zero picking. For example, Qty 5 and PickQty 5 gives true
            // with Msg "5", while PickQty 3 gives false with Msg "3".
            if (Qty == PickQty && PickQty > 0)
            {
                md.IsOK = true;
            }
            else
            {
                md.IsOK = false;

            }

            #endregion


            return md;

        }





        /// <summary>
        /// 43 RF02一次性/货品胶框复用-复核装箱、走这个、相应函数还是之前的--
        /// </summary>
        /// <param name="list0"></param>
        /// <returns></returns>
        public static BaseModel TransURCheckBoxDetail(List<string[]> list0)
        {

            BaseModel md = new BaseModel();
            // Only list0[0] is read. It must hold at least 14 entries, indexed 0 to 13, and each
            // is trimmed, so a null entry throws.
            string[] url = list0[0];//标题信息

            URCheckBoxDetail boxDetail = new URCheckBoxDetail();
            boxDetail.CompanyID = url[0].ToString().Trim();
            boxDetail.WaveBillNo = url[1].ToString().Trim();//BillNo
            boxDetail.SowingNo = url[2].ToString().Trim();//SowingNo
            boxDetail.BoxCode = url[3].ToString().Trim();
            boxDetail.BoxSize = url[4].ToString().Trim();
            boxDetail.BoxWeight = url[5].ToString().Trim();

            string FromFormID = url[6].ToString().Trim();
            string SourceBillNo = url[7].ToString().Trim();
            string SourceBillTypeID = url[8].ToString().Trim();
            string TaskType = url[9].ToString().Trim();
            string UserID = url[10].ToString().Trim();
            string PersonnelID = url[11].ToString().Trim();
            string Operator = url[12].ToString().Trim();
            string SowingStorerID = url[13].ToString().Trim();

            // For the WMS_MaterialPick_Cust form, spWMS_CheckPickTask is run with OperType "6".
            // Any table it returns counts as a refusal, and row 0, column 1 supplies the message.
            if (FromFormID.Equals("WMS_MaterialPick_Cust"))
            {
                string StockID = GetFirst(DataAccess.ExecDataSetQuery(ConnString, "Select StockID From Wms_PickTaskMaster where CompanyID = @CompanyID and BillNo = @BillNo",
                    new IDbDataParameter[] { GetDBParamString("@CompanyID", 50, boxDetail.CompanyID), GetDBParamString("@BillNo", 50, boxDetail.WaveBillNo) }));
                IDbDataParameter[] prodsCheck = new IDbDataParameter[]{
                                                                 GetDBParamString("@CompanyID",50,boxDetail.CompanyID),
                                                                 GetDBParamString("@BillNo",50,boxDetail.WaveBillNo),
                                                                 GetDBParamString("@ModuleCode",50,"WMS_MaterialBoxUp_Cust"),
                                                                 GetDBParamString("@SourceBillNo",50,SourceBillNo),
                                                                 GetDBParamString("@SourceBillTypeID",50,SourceBillTypeID),
                                                                 GetDBParamString("@OperType",50,"6"),
                                                                 GetDBParamString("@TaskType",50,TaskType),
                                                                 GetDBParamString("@StockID",50,StockID),
                                                                 GetDBParamString("@PersonnelID",50,PersonnelID),
                                                                 GetDBParamString("@Operator",50,Operator),
                                                                 GetDBParamString("@FormLang",50,"cn")
                                             };
                DataSet dscheckInfo = DataAccess.RunProc(ConnString, prodsCheck, "spWMS_CheckPickTask");
                //复核这里的问题处理之前要判断是否有没有拣货确认的
                if (dscheckInfo.Tables.Count > 0)
                {
                    md.IsOK = false;
                    md.Msg = dscheckInfo.Tables[0].Rows[0][1].ToString(); ;
                    return md;
                }
            }
            else
            {
                // Other forms instead refuse when any task-person row of this task type and source
                // bill has a TaskStatus other than '2'.
                string checkstr = @" 
Select Top 1 1  From Wms_PickTaskPerson  
Where CompanyID = '{0}' and BillNo = '{1}'   
and TaskType = '{2}'  and SourceBillNo = '{3}' 
and SourceBillTypeID = '{4}'    and TaskStatus <> '2' ";

                var tmpcheck = DataAccess.ExecDataTableQuery(ConnString, string.Format(checkstr, SF(boxDetail.CompanyID), SF(boxDetail.WaveBillNo), SF(TaskType), SF(SourceBillNo), SF(SourceBillTypeID)));
                if (tmpcheck.Rows.Count > 0)
                {
                    md.IsOK = false;
                    md.Msg = "当前来源单还没有拣货完成";
                    return md;
                }

            }





            // The box's lines are re-read from stored box detail of BoxType '5' for this wave and
            // box code, rather than taken from the caller.
            string sqldetail = @"
Select a.BarCode,a.Qty From Wms_MaterialBoxDetail a
inner join Wms_MaterialBoxMaster b
on a.BoxID = b.BoxID and a.CompanyID = b.CompanyID
where a.CompanyID = '{0}' and a.WaveBillNo = '{1}' and b.BoxCode = '{2}' and a.BoxType = '5'";

            var dtdetails = DataAccess.ExecDataTableQuery(ConnString, string.Format(sqldetail, SF(boxDetail.CompanyID), SF(boxDetail.WaveBillNo), SF(boxDetail.BoxCode)));
            List<BoxDetail> LBoxDetail = new List<BoxDetail>();
            for (int i = 0; i < dtdetails.Rows.Count; i++)
            {
                BoxDetail detail0 = new BoxDetail();
                detail0.Barcode = dtdetails.Rows[i][0].ToString().Trim();//Barcode
                // The stored quantity is parsed as a decimal and converted with Convert.ToInt32,
                // which rounds half to even. For example, 2.5 becomes 2 and 3.5 becomes 4.
                decimal valueDecimal = decimal.Parse(dtdetails.Rows[i][1].ToString().Trim());
                detail0.Qty = Convert.ToInt32(valueDecimal);
                LBoxDetail.Add(detail0);
            }


            // A box with no stored lines returns "please pick first" before SaveCheckBoxInfo runs.
            if (LBoxDetail.Count <= 0)
            {
                md.IsOK = false;
                md.Msg = "请先拣货!";
                return md;
            }

            boxDetail.ListBoxDetail = LBoxDetail;


            // isNeetSowing is never assigned here, so the sowing step in SaveCheckBoxInfo follows
            // URCheckBoxDetail's default unless the project-type rule there clears it.
            md = SaveCheckBoxInfo(boxDetail);



            if (md.IsOK)
            {//复核完成了 把播种位设置成处理最后一操作
                // Flags the pack-pick log row only after a successful check. Its SowingNo column
                // is matched against url[13], the header's SowingStorerID value.
                string sqlTmpPick = @"update Wms_LogPackPickBox set IsFlag = '1' where CompanyID = '{0}' and Billno = '{1}' and SowingNo = '{2}' and BoxCode = '{3}' and PersonnelID = '{4}'";

                DataAccess.ExecuteNonQuery(ConnString, string.Format(sqlTmpPick, SF(boxDetail.CompanyID), SF(boxDetail.WaveBillNo), SF(SowingStorerID), SF(boxDetail.BoxCode), SF(PersonnelID)));

            }

            return md;
        }



        /// <summary>
        /// 43 RF02一次性/货品胶框复用-复核装箱  建议不要用这个 请用TransURCheckBoxDetail这个
        /// </summary>
        /// <param name="boxDetail"></param>
        /// <returns></returns>
        public static BaseModel SaveCheckBoxInfo(URCheckBoxDetail boxDetail)
        {
            BaseModel md = new BaseModel();


            // These four fields are trimmed before validation, so they must be non-null; a null
            // value throws instead of producing the missing-parameter message.
            string CompanyID = boxDetail.CompanyID.Trim();
            string WaveBillNo = boxDetail.WaveBillNo.Trim();

            string SowingNo = boxDetail.SowingNo.Trim();
            string BoxCode = boxDetail.BoxCode.Trim();

            string StockID = "";
            string ProjectType = "";
            string PickType = "";
            string SowingType = "";
            string CheckType = "";
            string SowingStorerID = "";
            // Operator is replaced in two steps. It takes the wave header's Operator, and then the
            // stock's ManagerUserID when one exists, so the caller's value is overwritten whenever
            // the header row is read.
            string Operator = boxDetail.Operator;
            string BoxSize = boxDetail.BoxSize;
            string BoxWeight = boxDetail.BoxWeight;

            // PersonnelID is later taken from the wave's TaskType '5' row, and CheckPersonnelID
            // from its TaskType '3' row.
            string PersonnelID = "";
            string CheckPersonnelID = "";

            if (isNull(CompanyID) || isNull(BoxCode) || isNull(WaveBillNo) || isNull(SowingNo))
            {
                md.IsOK = false;
                md.Msg = "必填参数不能为空004";
                return md;
            }

            string sqlpick = @"Select StockID,ProjectType,PickType,SowingType,CheckType,Operator From Wms_PickTaskMaster where CompanyID ={0} and BillNo ={1}";

            var dtpick = ExecutQuery(string.Format(sqlpick, SPF(CompanyID), SPF(WaveBillNo)));

            if (isNull(dtpick))
            {
                md.IsOK = false;
                md.Msg = "公司[" + CompanyID + "]中不存在波次[" + WaveBillNo + "]";
                return md;
            }
            var drP = dtpick.Rows[0];
            StockID = drP["StockID"].ToString();
            ProjectType = drP["ProjectType"].ToString();
            PickType = drP["PickType"].ToString();
            SowingType = drP["SowingType"].ToString();
            CheckType = drP["CheckType"].ToString();
            Operator = drP["Operator"].ToString();

            if ("1" != ProjectType && "2" != ProjectType)
            {
                md.IsOK = false;
                md.Msg = "波次[" + WaveBillNo + "]的任务类型错误:" + ProjectType;
                return md;
            }


            //建立条码表
            string sql11 = " Create Table #BarcodeQty(Barcode varchar(99),Qty int) ";
            // The table-creation text and these per-barcode inserts are built once and executed
            // twice, because each temp table exists only on the connection that created it.
            string sp = " Insert Into #BarcodeQty(Barcode,Qty) values ({0}, {1}) ";


            StringBuilder BarcodeQty = new StringBuilder();

            DataTable dtMatInfo = null;

            // Read-only connection for validation; it is closed in the finally block before either
            // transaction opens.
            IDbConnection cnn = DataAccess.GetConn(ConnString);
            try
            {
                //条码不能重箱
                string tmpsql1 = @"
SELECT a.BoxCode
FROM   Wms_MaterialBoxMaster a
       INNER JOIN Wms_MaterialBoxDetail b ON a.CompanyID = b.CompanyID AND a.BoxID = b.BoxID
WHERE  a.CompanyID = {0} AND a.StockID = {1} AND a.BoxCode = {3} AND b.WaveBillNo = {2} AND b.BoxType = '3'
";
                string tmp1 = ExecuteQueryString(cnn, string.Format(tmpsql1, SPF(CompanyID), SPF(StockID), SPF(WaveBillNo), SPF(BoxCode)));
                if (!isNull(tmp1))
                {
                    md.IsOK = false;
                    md.IsAsk = true;
                    md.Msg = "波次[" + WaveBillNo + "]已经存在复核的箱号[" + BoxCode + "]";
                    return md;
                }




                // When the stock has a ManagerUserID, it becomes the Operator passed to both
                // FinishSowing and FinishOutCheck.
                string sqlwms = @" Select ManagerUserID From Wms_UseStock where CompanyID = {0} and  StockID = {1} ";

                string tmpwms = ExecuteQueryString(cnn, string.Format(sqlwms, SPF(CompanyID), SPF(StockID)));
                if (!isNull(tmpwms))
                {
                    Operator = tmpwms;
                }


                string sqlSowing = " Select StorerID From Wms_Bas_Storer where CompanyID ={0} and StockID ={1} and StorerCode ={2} ";

                SowingStorerID = ExecuteQueryString(cnn, string.Format(sqlSowing, SPF(CompanyID), SPF(StockID), SPF(SowingNo)));

                if (isNull(SowingStorerID))
                {
                    md.IsOK = false;
                    md.Msg = "仓库[" + CompanyID + "][" + StockID + "]中不存在播种位[" + SowingNo + "]!";
                    return md;
                }


                //播种位状态不是已经复核完成了
                string sqlSowingStatus = @"
Select top 1 SowingStorerID From Wms_PickTaskPickDetail where CompanyID ={0} and BillNo={1} and SowingStorerID ={2} 
union all
Select top 1 SowingStorerID From Wms_PickTaskOutDetail where CompanyID ={0} and BillNo={1} and SowingStorerID ={2}
";

                string tmpSowingStatus = ExecuteQueryString(cnn, string.Format(sqlSowingStatus, SPF(CompanyID), SPF(WaveBillNo), SPF(SowingStorerID)));

                if (isNull(tmpSowingStatus))
                {
                    md.IsOK = false;
                    md.Msg = "播种位[" + SowingNo + "]在波次[" + WaveBillNo + "]中不存在!";
                    return md;
                }



                // Builds a quoted, comma-separated list of source bills served by this sowing
                // location. For example, rows S1 and S2 give 'S1','S2' once the trailing comma is
                // trimmed.
                var dtCountSow = ExecutQuery(string.Format(SQLStr.sqlGetCustAndSourceBySowingStorerID, SF(CompanyID), SF(WaveBillNo), SF(SowingStorerID)));
                string SourceBillNos = "";
                foreach (DataRow drCS in dtCountSow.Rows)
                {
                    SourceBillNos += "'" + SF(drCS["SourceBillNo"].ToString()) + "',";
                }
                SourceBillNos = SourceBillNos.Trim(',');
                if (!isNull(SourceBillNos))
                {
                    // If any of those source bills already has a TaskType '5' row with TaskStatus
                    // '2', the sowing location counts as fully checked and packing is refused. The
                    // scalar is compared with "1".
                    string sqlSowingCountAll = @"
SELECT TOP 1 1 
FROM   Wms_PickTaskPerson a
WHERE  CompanyID = {0}
AND    BillNo = {1}
AND    TaskType = '5'
AND    TaskStatus = '2'
AND    SourceBillNo IN ({2})
";

                    string SowingCountAll = ExecuteQueryString(cnn, string.Format(sqlSowingCountAll, SPF(CompanyID), SPF(WaveBillNo), SourceBillNos));
                    if ("1" == SowingCountAll)
                    {
                        md.IsOK = false;
                        md.Msg = "播种位[" + SowingNo + "]已经复核完成,不能再装箱!";
                        return md;
                    }
                }


                //校验数量

                foreach (BoxDetail detail in boxDetail.ListBoxDetail)
                {

                    // Every line must have a barcode and a positive quantity before the temp table
                    // is created. Duplicate barcodes are not merged, so each one gets its own row.
                    if (isNull(detail.Barcode))
                    {
                        md.IsOK = false;
                        md.Msg = "条码不能为空!";
                        return md;
                    }
                    if (detail.Qty <= 0)
                    {
                        md.IsOK = false;
                        md.Msg = "数量必须大于0!";
                        return md;
                    }


                    BarcodeQty.AppendFormat(sp, SPF(detail.Barcode), detail.Qty);
                }
                // Creates and fills #BarcodeQty on cnn only; it disappears when cnn closes, which
                // is why the boxing transaction creates it again.
                ExecuteNonQuery(cnn, sql11);
                ExecuteNonQuery(cnn, BarcodeQty.ToString()); 



                #region 获取对应的收货人和复核人
                // LEFT JOINs keep unknown barcodes in the result with a null MaterialID, so they
                // can be reported next.
                string sgetmat = @"

SELECT b.MaterialID, c.MaterialCode, c.MaterialShortName, b.SizeID, d.SizeName, a.BarCode, a.Qty
FROM   #BarcodeQty a
       LEFT JOIN SD_Mat_MaterialSize b ON a.Barcode = b.Barcode
       LEFT JOIN SD_Mat_Material c ON b.MaterialID = c.MaterialID
       LEFT JOIN SD_Mat_Size d ON b.SizeID = d.SizeID
";


                dtMatInfo = ExecutQuery(cnn, sgetmat);

                // Only the first unresolved barcode is named; the whole box is refused.
                var dr1 = dtMatInfo.Select(" MaterialID is null ");
                if (dr1 != null && dr1.Length > 0)
                {
                    string Barcode = dr1[0]["BarCode"].ToString();
                    return ErrorMsg("条码[" + Barcode + "]不存在");
                }

                if (isNull(dtMatInfo))
                {
                    md.IsOK = false;
                    md.Msg = "服务端错误003:连接货品信息错误,null!";
                    return md;
                }

                // Without a TaskType '5' person on the wave there is no check task, and packing
                // stops here.
                string sqlCheckP = @" Select PersonnelID From Wms_PickTaskPerson where CompanyID ={0} and BillNo ={1} and TaskType = '5' ";

                PersonnelID = ExecuteQueryString(cnn, string.Format(sqlCheckP, SPF(CompanyID), SPF(WaveBillNo)));
                if (isNull(PersonnelID))
                {
                    md.IsOK = false;
                    md.Msg = "波次[" + WaveBillNo + "]没有找到复核任务!";
                    return md;
                }

                // Project type "2" with pick type "0" never sows, so the sowing-person lookup
                // below is skipped for it.
                if (ProjectType == "2" && PickType == "0")
                {
                    boxDetail.isNeetSowing = 0;
                }

                if (boxDetail.isNeetSowing == 1)
                {
                    // When sowing is required, a TaskType '3' person must exist; that person
                    // becomes the PersonnelID passed to FinishSowing.
                    string sqlCheckPSowing = @" Select PersonnelID From Wms_PickTaskPerson where CompanyID ={0} and BillNo ={1} and TaskType = '3' ";

                    CheckPersonnelID = ExecuteQueryString(cnn, string.Format(sqlCheckPSowing, SPF(CompanyID), SPF(WaveBillNo)));
                    if (isNull(CheckPersonnelID))
                    {
                        md.IsOK = false;
                        md.Msg = "波次[" + WaveBillNo + "]没有找到播种任务!";
                        return md;
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                md.IsOK = false;
                md.Msg = ex.Message;
                return md;
            }
            finally
            {
                DataAccess.Close(cnn);
            }








            // The same rule is applied outside the try block, so the sowing decision below sees it
            // even though the earlier assignment sat inside validation.
            if (ProjectType == "2" && PickType == "0")
            {
                boxDetail.isNeetSowing = 0;
            }





            // The sowing step commits in its own transaction; if boxing later fails, the sowing
            // already recorded stays in place.
            if (boxDetail.isNeetSowing == 1)
            {
                #region 播种板操作


                using (IDbConnection conn = DataAccess.GetConn(ConnString))
                {
                    IDbTransaction tran = DataAccess.OpenTrans(conn);


                    try
                    {

                        // Passes the stock manager as UserID and the sowing task person as
                        // PersonnelID; dtMatInfo here is the barcode-to-material join built during
                        // validation.
                        md = FinishSowing(tran, CompanyID, StockID, WaveBillNo, ProjectType/*项目类型*/, SowingStorerID, Operator, CheckPersonnelID,dtMatInfo);

                        if (!md.IsOK)
                        {
                            tran.Rollback();
                            return md;
                        }
                        tran.Commit();

                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        md.IsOK = false;
                        md.Msg = ex.Message;
                        return md;
                    }

                    finally
                    {
                        DataAccess.Close(conn);
                    }
                }
                #endregion
            }

            #region 装箱操作



            // The boxing transaction is separate from the sowing one; a rollback here undoes only
            // boxing.
            using (IDbConnection conn = DataAccess.GetConn(ConnString))
            {
                IDbTransaction tran = DataAccess.OpenTrans(conn);


                try
                {
                    // Recreates #BarcodeQty on this connection, inside the transaction, so the
                    // table is present again in this session for the procedure calls that follow.
                    DataAccess.TranExecuteNonQuery(tran, sql11);
                    DataAccess.TranExecuteNonQuery(tran, BarcodeQty.ToString());

                    //获取箱子的参数
                    IDbDataParameter[] prodsP1 = new IDbDataParameter[]{
                                                                 GetDBParamString("@CompanyID",50,CompanyID),
                                                                 GetDBParamString("@StockID",50,StockID),
                                                                 GetDBParamString("@WaveBillNo",50,WaveBillNo),
                                                                 GetDBParamString("@SowingStorerID",50,SowingStorerID)
                                             };
                    // dtMatInfo is replaced by the procedure's first table. FinishOutCheck reads
                    // its BillNo, VendCustID, SourceBillNo and SowingStorerID columns, which the
                    // earlier join did not have.
                    DataSet dsCheckP = DataAccess.TranRunProc("spWMS_GetBoxUpParam", prodsP1, tran);
                    dtMatInfo = dsCheckP.Tables[0];


                    if (isNull(dtMatInfo))
                    {
                        tran.Rollback();
                        md.IsOK = false;
                        md.Msg = "服务端错误003:获取可复核明细错误,null!";
                        return md;
                    }

                    // As with the task query, an ErrorMsg column marks a business error; its first
                    // row becomes the message and the transaction is rolled back.
                    if (dtMatInfo.Columns.Contains("ErrorMsg"))//返回错误信息 
                    {
                        tran.Rollback();
                        md.IsOK = false;
                        md.Msg = dtMatInfo.Rows[0]["ErrorMsg"].ToString();
                        return md;
                    }



                    // PersonnelID here is the TaskType '5' check person and Operator is the
                    // resolved operator; SowingType chooses the packing procedure.
                    md = FinishOutCheck(tran, CompanyID, StockID, WaveBillNo, SowingType, Operator, PersonnelID, BoxCode, BoxSize, BoxWeight, dtMatInfo);
                    if (!md.IsOK)
                    {
                        tran.Rollback();
                        return md;
                    }

                    #region 装箱扣除库存



                    // Commit happens only after FinishOutCheck reports IsOK, so a failed packing
                    // leaves no boxing changes.
                    tran.Commit();



                    #endregion

                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    md.IsOK = false;
                    md.Msg = ex.Message;
                    return md;
                }
                finally
                {
                    DataAccess.Close(conn);
                }
            }
            #endregion



            return md;

        }





        /// <summary>
        /// Runs inside the caller's transaction and neither commits nor rolls back; the caller
        /// decides from IsOK. Its two storer and box lookups use ExecuteQueryString without tran.
        /// </summary>
        public static BaseModel FinishSowing(IDbTransaction tran,string CompanyID, string StockID, string WaveBillNo, string ProjectType, string SowingStorerID, string UserID, string PersonnelID, DataTable dtMatInfo)
        {
            //播种
            BaseModel md = new BaseModel();

            string OperType = "1";
            string OCQCStorerID = "";
            string BoxID = "";
            // Project type "1" uses OperType "0", the 'QC' storer and a BoxID lookup. Every other
            // type uses OperType "1", the 'OC' storer and an empty BoxID.
            if (ProjectType == "1")
            {
                OperType = "0";
                string sqlqc = " Select StorerID From Wms_Bas_Storer where CompanyID ={0} and StockID ={1} and StorerCode ='QC' ";
                OCQCStorerID = ExecuteQueryString(string.Format(sqlqc, SPF(CompanyID), SPF(StockID)));

                string sqlbox = @"SELECT a.BoxID FROM   Wms_MaterialBoxMaster a  INNER JOIN Wms_MaterialBoxDetail b   ON a.CompanyID = b.CompanyID   AND a.BoxID = b.BoxID WHERE  a.CompanyID = {0} AND a.BoxCode = {1} AND b.WaveBillNo = {2}";
                BoxID = ExecuteQueryString(string.Format(sqlbox, SPF(CompanyID), SPF(WaveBillNo), SPF(WaveBillNo)));
            }
            else
            {
                OperType = "1";
                string sqloc = " Select StorerID From Wms_Bas_Storer where CompanyID ={0} and StockID ={1} and StorerCode ='OC' ";
                OCQCStorerID = ExecuteQueryString(string.Format(sqloc, SPF(CompanyID), SPF(StockID)));

                BoxID = "";
            }
            //获取OC失败
            if (isNull(OCQCStorerID))
            {
                md.IsOK = false;
                md.Msg = "仓库[" + CompanyID + "][" + StockID + "]中的OC或QC储位不存在!";
                return md;
            }

          

            //插入播中间表
            string sqlInsertSow1 = @"
INSERT INTO #MaterialSowing(CompanyID, BillNo, OperType, Sequence, OldStorerID, ExpSowingStorerID, SowingStorerID, MaterialID,
              MaterialCode, MaterialShortName, UnitID, SizeID, SizeName, BarCode, BoxID, BoxSequence, Qty )
  SELECT {0} CompanyID, {1} BillNo, {12} OperType, '' Sequence,
         {2} OldStorerID, {3} ExpSowingStorerID, {4} SowingStorerID, {5} MaterialID,
         {6} MaterialCode, {7} MaterialShortName, '' UnitID, {8} SizeID,
         {9} SizeName, {10} BarCode, {13} BoxID, '' BoxSequence, {11} Qty
";
            // One INSERT INTO #MaterialSowing per material row. OldStorerID is the OC/QC location,
            // both the expected and the actual sowing storer are the given sowing location, and
            // Qty is written raw.
            StringBuilder sbMatInfoSow = new StringBuilder();

            foreach (DataRow drr in dtMatInfo.Rows)
            {
                string MaterialID = drr["MaterialID"].ToString();
                string MaterialCode = drr["MaterialCode"].ToString();
                string MaterialShortName = drr["MaterialShortName"].ToString();
                string SizeID = drr["SizeID"].ToString();
                string SizeName = drr["SizeName"].ToString();
                string BarCode = drr["BarCode"].ToString();
                string Qty = drr["Qty"].ToString();
                sbMatInfoSow.AppendFormat(sqlInsertSow1, SPF(CompanyID), SPF(WaveBillNo), SPF(OCQCStorerID), SPF(SowingStorerID),
                                 SPF(SowingStorerID), SPF(MaterialID), SPF(MaterialCode), SPF(MaterialShortName), SPF(SizeID),
                                 SPF(SizeName), SPF(BarCode), Qty, SPF(OperType), SPF(BoxID));

            }

            //播种主sp
            IDbDataParameter[] prodsP = new IDbDataParameter[]{
                                                                 GetDBParamString("@CompanyID",50,CompanyID),
                                                                 GetDBParamString("@StockID",50,StockID),
                                                                 GetDBParamString("@PersonnelID",50,PersonnelID),//此次操作的任务领用人,之前没有设置这里默认是管理员也行,RF端有选择
                                                                 GetDBParamString("@Operator",50,UserID),
                                                                 GetDBParamString("@FormLang",50,"CN"),
                                                                 GetDBParamString("@SowSql",0,sbMatInfoSow.ToString()),
                                                                 DataAccess.CreateInOutParam<int>("@RetVal",DbType.Int32,0,1)
                                             };

            // Names the output parameter to read back; retValues[0] then holds @RetVal as text.
            string[] returnsP = new string[]{
                                        "@RetVal" 
                                };
            string[] retValues;
            // Failure is signalled in two ways: any row in the first returned table, whose first
            // value GetFirst turns into the message, or @RetVal equal to "-1".
            DataSet dsP = DataAccess.TranRunProc("spWMS_UpdateSowingInfo", prodsP, tran, returnsP, out retValues);
            if (dsP.Tables.Count > 0 && dsP.Tables[0].Rows.Count > 0)
            {
                md.IsOK = false;
                md.Msg = GetFirst(dsP);
                return md;
            }
            var retsP = retValues[0].ToString();
            if (retsP == "-1")
            {
                md.IsOK = false;
                md.Msg = "保存播种明细失败005!";
                return md;
            }


            return md;
        }

        /// <summary>
        /// Builds one INSERT INTO #MaterialTable per row of the boxing parameters and runs a
        /// packing procedure in the caller's transaction. Which procedure is chosen depends on
        /// SowingType, and any other SowingType value is an error.
        /// </summary>
        public static BaseModel FinishOutCheck(IDbTransaction tran, string CompanyID, string StockID, string WaveBillNo,string SowingType, string UserID, string PersonnelID, string BoxCode, string BoxSize, string BoxWeight, DataTable dtMatInfo)
        {
            BaseModel md = new BaseModel();

            //主表添加胶框,记录货品属性
            string sqlInsertSow2 = @"
INSERT INTO #MaterialTable(CompanyID, BillNo, MaterialID, MaterialCode, MaterialShortName, SizeID, BarCode, SizeName, UnitID, Qty,
              VendCustID, SourceBillNo, SourceBillTypeID, VendCustAddress, SowingStorerID, BoxSize, BoxWeight)
  SELECT {0} CompanyID, {1} BillNo, {2} MaterialID, {3} MaterialCode,
         {4} MaterialShortName, {5} SizeID, {6} BarCode, {7} SizeName,
         '' UnitID, {8} Qty, {9} VendCustID, {10} SourceBillNo,
         {11} SourceBillTypeID, '' VendCustAddress, {12} SowingStorerID, {13} BoxSize, {14} BoxWeight
";
            StringBuilder sbMatInfoSow = new StringBuilder();

            foreach (DataRow drr in dtMatInfo.Rows)
            {

                string BillNo = drr["BillNo"].ToString();
                string MaterialID = drr["MaterialID"].ToString();
                string MaterialCode = drr["MaterialCode"].ToString();
                string MaterialShortName = drr["MaterialShortName"].ToString();
                string SizeID = drr["SizeID"].ToString();
                string BarCode = drr["BarCode"].ToString();
                string Qty = drr["Qty"].ToString();
                string VendCustID = drr["VendCustID"].ToString();
                string SourceBillNo = drr["SourceBillNo"].ToString();
                string SourceBillTypeID = drr["SourceBillTypeID"].ToString();
                string SowingStorerID = drr["SowingStorerID"].ToString();


                // SizeName is always written empty and Qty is inserted raw; BoxSize and BoxWeight
                // repeat on every row of the box.
                sbMatInfoSow.AppendFormat(sqlInsertSow2, SPF(CompanyID), SPF(BillNo), SPF(MaterialID), SPF(MaterialCode), SPF(MaterialShortName), SPF(SizeID),
                                 SPF(BarCode), SPF(""), Qty, SPF(VendCustID), SPF(SourceBillNo), SPF(SourceBillTypeID), SPF(SowingStorerID), SPF(BoxSize), SPF(BoxWeight));

            }



            // @RetVal comes first here; the procedure also receives the batch as @Sql and the box
            // code as @BoxCode.
            IDbDataParameter[] prodsP = new IDbDataParameter[]{
                                        DataAccess.CreateInOutParam<int>("@RetVal",DbType.Int32,0,1),
                                        GetDBParamString("@Sql",50,sbMatInfoSow.ToString()),
                                                                 GetDBParamString("@CompanyID",50,CompanyID),
                                                                 GetDBParamString("@StockID",50,StockID),
                                                                 GetDBParamString("@PersonnelID",50,PersonnelID),//此次操作的任务领用人,之前没有设置这里默认是管理员也行,RF端有选择
                                                                 GetDBParamString("@Operator",50,UserID),
                                                                 GetDBParamString("@FormLang",50,"CN") ,
                                                                 GetDBParamString("@BoxCode",50,BoxCode)        
                                };


            string[] returnsP = new string[]{
                                        "@RetVal" 
                                };
            string[] retValues;

            // SowingType "0" checks by source bill through spWMS_SowingOutBoxDetail; "1" checks by
            // trading partner through spWMS_SowingOutBoxDetail_Cust.
            if ("0" == SowingType)//按来源单复核 
            {
                DataSet dsP = DataAccess.TranRunProc("spWMS_SowingOutBoxDetail", prodsP, tran, returnsP, out retValues);
                var retsP = retValues[0].ToString();
                if (retsP == "-1")
                {



                    // When @RetVal is "-1", the first table's columns choose the message: a DifQty
                    // column means a quantity mismatch, a StorerQty column means too little stock,
                    // and anything else gives a generic failure.
                    if (dsP.Tables[0].Columns.Contains("DifQty"))
                    {
                        return ErrorMsg("复核装箱数量有问题");
                    }
                    else
                        if (dsP.Tables[0].Columns.Contains("StorerQty"))
                        {
                            return ErrorMsg("复核装箱存在库存不足的情况");
                        }
                        else
                        {
                            return ErrorMsg("装箱失败1058!");
                        }


                }
            }

            else if ("1" == SowingType)//按往来单位复核
            {

                // Same result handling as the source-bill branch; only the procedure name and the
                // generic error code differ.
                DataSet dsP = DataAccess.TranRunProc("spWMS_SowingOutBoxDetail_Cust", prodsP, tran, returnsP, out retValues);
                var retsP = retValues[0].ToString();
                if (retsP == "-1")
                {

                    if (dsP.Tables[0].Columns.Contains("DifQty"))
                    {
                        return ErrorMsg("复核装箱数量有问题");
                    }
                    else
                        if (dsP.Tables[0].Columns.Contains("StorerQty"))
                        {
                            return ErrorMsg("复核装箱存在库存不足的情况");
                        }
                        else
                        {
                            return ErrorMsg("装箱失败1078!");
                        }


                }
            }
            else
            {

                // Any SowingType other than "0" or "1", including empty, is rejected before any
                // procedure runs.
                return ErrorMsg("波次错误: 不是按来源单复核也不是按往来单位复核!");
                
            }

            return md;
        }




        /// <summary>
        /// 42 RF02一次性/货品胶框复用-复核装箱
        /// </summary>
        /// <param name="CompanyID"></param>
        /// <param name="WaveBillNo"></param>
        /// <param name="SowingNo"></param>
        /// <returns></returns>
        public static BaseModel OutCheckComfirm(string CompanyID, string WaveBillNo, string SowingNo)
        {


            BaseModel md = new BaseModel();
            if (isNull(CompanyID) || isNull(WaveBillNo) || isNull(SowingNo))
            {
                return ErrorMsg("必填参数不能为空!1097");
            }
            string StockID = "";
            string ProjectType = "";
            string PickType = "";
            string SowingType = "";
            string CheckType = "";
            string SowingStorerID = "";

            string sqlpick = @"Select StockID,ProjectType,PickType,SowingType,CheckType From Wms_PickTaskMaster where CompanyID ={0} and BillNo ={1}";

            var dtpick = ExecutQuery(string.Format(sqlpick, SPF(CompanyID), SPF(WaveBillNo)));

            if (isNull(dtpick))
            {
                md.IsOK = false;
                md.Msg = "公司[" + CompanyID + "]中不存在波次[" + WaveBillNo + "]";
                return md;
            }
            var drP = dtpick.Rows[0];
            StockID = drP["StockID"].ToString();
            ProjectType = drP["ProjectType"].ToString();
            PickType = drP["PickType"].ToString();
            SowingType = drP["SowingType"].ToString();
            CheckType = drP["CheckType"].ToString();

            if ("1" != ProjectType && "2" != ProjectType)
            {
                md.IsOK = false;
                md.Msg = "波次[" + WaveBillNo + "]的任务类型错误:" + ProjectType;
                return md;
            }



            string sqlSowing = " Select StorerID From Wms_Bas_Storer where CompanyID ={0} and StockID ={1} and StorerCode ={2} ";

            SowingStorerID = ExecuteQueryString(string.Format(sqlSowing, SPF(CompanyID), SPF(StockID), SPF(SowingNo)));

            if (isNull(SowingStorerID))
            {
                md.IsOK = false;
                md.Msg = "仓库[" + CompanyID + "][" + StockID + "]中不存在播种位[" + SowingNo + "]!";
                return md;
            }


            // Any pick line at this sowing location with SowingQty below PickQty makes the scalar
            // 1 and blocks completion.
            string sqlgetnum = @"
SELECT Top 1 1
FROM   Wms_PickTaskPickDetail
WHERE  CompanyID = {0}
AND    BillNo = {1}
AND    SowingStorerID = {2}
AND    SowingQty < PickQty
";
            int num1 = DataAccess.ExecuteScalar<int>(ConnString, string.Format(sqlgetnum, SPF(CompanyID), SPF(WaveBillNo), SPF(SowingStorerID)));
            if (num1 == 1)
            {
                return ErrorMsg("还有拣货数量没有复核,不能复核完成!");
            }




            // sqlGetPickSowDiff must return a BoxDif column; a positive value means boxes are
            // still unchecked.
            string stra = SQLStr.sqlGetPickSowDiff;



            var dtpickresult = ExecutQuery(string.Format(stra, SF(CompanyID), SF(WaveBillNo), SF(SowingStorerID)));



            if (isNull(dtpickresult))
            {
                return ErrorMsg("波次[" + WaveBillNo + "]播种位[" + SowingNo + "]没有拣货数量!");
            }

            var drcheck = dtpickresult.Rows[0];
            int BoxDif = Util.ToInt(drcheck["BoxDif"].ToString());
            if (BoxDif > 0)
            {
                return ErrorMsg("波次[" + WaveBillNo + "]播种位[" + SowingNo + "]还有数量没有复核!");
            }


            //获取往来单位


            var dtCountSow = ExecutQuery(string.Format(SQLStr.sqlGetCustAndSourceBySowingStorerID, SF(CompanyID), SF(WaveBillNo), SF(SowingStorerID)));

            // Source bills for the sowing location are required, because every later status
            // statement filters on them.
            if (isNull(dtCountSow))
            {
                return ErrorMsg("获取往来单位/来源单失败! dtVendCustID");
            }


            // Builds the quoted list, for example 'S1','S2', which is spliced directly into the IN
            // clauses below.
            string SourceBillNos = "";
            foreach (DataRow drCS in dtCountSow.Rows)
            {
                SourceBillNos += "'" + SF(drCS["SourceBillNo"].ToString()) + "',";
            }
            SourceBillNos = SourceBillNos.Trim(',');

            //设置完成的状态 pick

            string sqlpk0 = @"
DECLARE @PickQty INT
DECLARE @Qty INT

SELECT @PickQty = sum(PickQty),
       @Qty     = sum(Qty)
FROM Wms_PickTaskPickDetail
WHERE CompanyID = '{0}' AND BillNo = '{1}' AND SourceBillNo IN ({2})

IF @Qty = @PickQty
  BEGIN
    UPDATE a
    SET    TaskStatus = '2'
    FROM   Wms_PickTaskPerson a
    WHERE  CompanyID = '{0}' AND BillNo = '{1}' AND TaskType = '2' AND SourceBillNo IN ({2})
  END
";
            // Marks the TaskType '2' rows of those source bills as '2' only when summed Qty equals
            // summed PickQty. For example, 20 against 20 updates them, while 20 against 18 leaves
            // them as they are. This runs before the checks below, so it stays applied even if one
            // of them refuses.
            DataAccess.ExecuteNonQuery(ConnString, string.Format(sqlpk0, SF(CompanyID), SF(WaveBillNo), SourceBillNos));




            //拣货是否存在未做完的
            if ("1" == ProjectType)
            {
                // Project type "1" also requires every TaskType '0' receiving row of the wave to
                // have left status '0' or '1'; a null status counts as '0'.
                string sql1 = @"
SELECT TaskStatus
FROM   Wms_PickTaskPerson
WHERE  CompanyID = {0}
AND    BillNo = {1}
AND    TaskType = '0' 
AND isnull(TaskStatus,'0') in ('0','1') 
";
                //收货未完成
                string tmp1 = ExecuteQueryString(string.Format(sql1, SPF(CompanyID), SPF(WaveBillNo)));
                if (!isNull(tmp1))
                {
                    return ErrorMsg("收货任务还没有完成不能完成复核! " + WaveBillNo);
                }

                string sql2 = @"
SELECT TaskStatus
FROM   Wms_PickTaskPerson
WHERE  CompanyID = {0}
AND    BillNo = {1}
AND  TaskType = '2' 
AND isnull(TaskStatus,'0') in ('0','1') AND SourceBillNo in ({2})
";
                // A TaskType '2' row of these source bills that is still '0' or '1' means picking
                // is unfinished.
                string tmp2 = ExecuteQueryString(string.Format(sql2, SPF(CompanyID), SPF(WaveBillNo), SourceBillNos));
                if (!isNull(tmp2))
                {
                    return ErrorMsg("拣货任务还没有完成不能完成复核! " + WaveBillNo);
                }

            }
            else
            {
                // Other project types skip the receiving check and only require picking of these
                // source bills to be finished.
                string sql2 = @"
SELECT TaskStatus
FROM   Wms_PickTaskPerson
WHERE  CompanyID = {0}
AND  BillNo = {1}
AND TaskType = '2' 
AND isnull(TaskStatus,'0') in ('0','1') 
 AND SourceBillNo in ({2})
";
                string tmp2 = ExecuteQueryString(string.Format(sql2, SPF(CompanyID), SPF(WaveBillNo), SourceBillNos));
                if (!isNull(tmp2))
                {
                    return ErrorMsg("拣货任务还没有完成不能完成复核! " + WaveBillNo);
                }

            }


            //复核任务状态是否为完成
            string sqlComplete = @"
--完成播种状态
UPDATE a
SET    a.TaskStatus = '2',EndDate = getdate()
FROM   Wms_PickTaskPerson a
WHERE  CompanyID = {0}
AND    BillNo = {1}
AND    TaskType = '3'

--完成复核状态
UPDATE a
SET    a.TaskStatus = '2',EndDate = getdate()
FROM   Wms_PickTaskPerson a
WHERE  CompanyID = {0}
AND    BillNo = {1}
AND    TaskType = '5'
AND    SourceBillNo IN ({2})
";

            // Closes every TaskType '3' row of the wave, regardless of source bill, and the
            // TaskType '5' rows of these source bills, setting status '2' and EndDate to the
            // server time.
            DataAccess.ExecuteNonQuery(ConnString, string.Format(sqlComplete, SPF(CompanyID), SPF(WaveBillNo), SourceBillNos));




            // md is returned untouched on success, so IsOK keeps BaseModel's default value.
            return md;
        }



    }




}
