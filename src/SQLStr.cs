namespace BrivoVio
{
    /// <summary>
    /// RF 端用到的 SQL 语句, 由调用方以 string.Format 填写参数(参数已用 SF 转义)
    /// </summary>
    public static class SQLStr
    {
        /// <summary>
        /// 收货任务信息 {0}CompanyID {1}来源单号 {2}PersonnelID {3}箱号 {4}InRule
        /// </summary>
        public const string sqlGetInTaskInfo = @"
DECLARE @StockID varchar(50)
DECLARE @StorerID varchar(50)
DECLARE @WaveBillNo varchar(50)
SELECT @StockID = StockID FROM Wms_InBillMaster WHERE CompanyID = '{0}' AND BillNo = '{1}'
IF @StockID IS NULL
BEGIN
  SELECT N'来源单[{1}]不存在!' ErrorMsg
  RETURN
END
SELECT @StorerID = StorerID FROM Wms_Bas_Storer WHERE CompanyID = '{0}' AND StockID = @StockID AND StorerCode = '{3}' AND ExtentCode = '4' AND AllowUsed = 1
IF @StorerID IS NULL
BEGIN
  SELECT N'箱号[{3}]不存在!' ErrorMsg
  RETURN
END
SELECT TOP 1 @WaveBillNo = BillNo FROM Wms_PickTaskReceiptDetail WHERE CompanyID = '{0}' AND SourceBillNo = '{1}'
SELECT a.BillNo SourceBillNo, a.BillTypeID SourceBillTypeID, a.StockID, ISNULL(b.ManagerUserID, '') UserID,
       ISNULL(@WaveBillNo, '') WaveBillNo, @StorerID StorerID
FROM   Wms_InBillMaster a
       LEFT JOIN Wms_UseStock b ON a.CompanyID = b.CompanyID AND a.StockID = b.StockID
WHERE  a.CompanyID = '{0}' AND a.BillNo = '{1}'
";

        /// <summary>
        /// 收货条码校验 {0}波次 {1}条码: 条码的货品; 波次中该货品的明细; 多属性货品
        /// </summary>
        public const string sqlRecMatCheck = @"
SELECT a.MaterialID, a.SizeID, b.MaterialCode
FROM   SD_Mat_MaterialSize a INNER JOIN SD_Mat_Material b ON a.MaterialID = b.MaterialID
WHERE  a.Barcode = '{1}'
SELECT r.BillNo, r.Sequence, r.MaterialID, r.SizeID, r.Qty, r.ReceiptQty
FROM   Wms_PickTaskReceiptDetail r INNER JOIN SD_Mat_MaterialSize a ON r.MaterialID = a.MaterialID AND r.SizeID = a.SizeID
WHERE  r.BillNo = '{0}' AND a.Barcode = '{1}'
SELECT b.MaterialID
FROM   SD_Mat_MaterialSize a INNER JOIN SD_Mat_Material b ON a.MaterialID = b.MaterialID
WHERE  a.Barcode = '{1}' AND b.IsMultiSize = 1
";

        /// <summary>
        /// 收货完成自动结束收货任务 {0}CompanyID {1}波次 {2}PersonnelID
        /// </summary>
        public const string sqlRecTaskFinishAuto = @"
IF NOT EXISTS (SELECT 1 FROM Wms_PickTaskReceiptDetail WHERE CompanyID = '{0}' AND BillNo = '{1}' AND ReceiptQty < Qty)
BEGIN
  UPDATE Wms_PickTaskPerson SET TaskStatus = '2', EndDate = GETDATE() WHERE CompanyID = '{0}' AND BillNo = '{1}' AND TaskType = '0'
  UPDATE Wms_PickTaskReceiptDetail SET ReceiptStatus = '1' WHERE CompanyID = '{0}' AND BillNo = '{1}'
END
";

        /// <summary>
        /// SKU 的应拣数量与已拣数量 {0}CompanyID {1}波次 {2}条码
        /// </summary>
        public const string sqlOutMatCheck = @"
SELECT ISNULL(SUM(a.Qty), 0) Qty, ISNULL(SUM(a.PickQty), 0) PickQty
FROM   Wms_PickTaskPickDetail a INNER JOIN SD_Mat_MaterialSize b ON a.MaterialID = b.MaterialID AND a.SizeID = b.SizeID
WHERE  a.CompanyID = '{0}' AND a.BillNo = '{1}' AND b.Barcode = '{2}'
";

        /// <summary>
        /// 播种位上的来源单与往来单位 {0}CompanyID {1}波次 {2}播种位ID
        /// </summary>
        public const string sqlGetCustAndSourceBySowingStorerID = @"
SELECT DISTINCT SourceBillNo, VendCustID
FROM   Wms_PickTaskPickDetail
WHERE  CompanyID = '{0}' AND BillNo = '{1}' AND SowingStorerID = '{2}'
";

        /// <summary>
        /// 播种位已拣未装箱数量 BoxDif {0}CompanyID {1}波次 {2}播种位ID; 没有拣货则无记录
        /// </summary>
        public const string sqlGetPickSowDiff = @"
SELECT p.PickQty - ISNULL(o.BoxQty, 0) BoxDif
FROM   (SELECT SUM(PickQty) PickQty FROM Wms_PickTaskPickDetail WHERE CompanyID = '{0}' AND BillNo = '{1}' AND SowingStorerID = '{2}') p,
       (SELECT SUM(BoxQty) BoxQty FROM Wms_PickTaskOutDetail WHERE CompanyID = '{0}' AND BillNo = '{1}' AND SowingStorerID = '{2}') o
WHERE  p.PickQty > 0
";
    }
}
