-- 仓库RF后端的数据库架构 (SQL Server T-SQL): 表、视图、基础数据与存储过程, 按 GO 分批执行
-- ==== 表 ====
CREATE TABLE Sys_State(StateFixFlag varchar(50) NOT NULL, StateId varchar(10) NOT NULL, CNStateName nvarchar(50), PRIMARY KEY (StateFixFlag, StateId))
CREATE TABLE Sys_MaxCode(CompanyID varchar(50) NOT NULL, TableName varchar(100) NOT NULL, MaxCode int NOT NULL, PRIMARY KEY (CompanyID, TableName))
CREATE TABLE Bas_Personnel(CompanyID varchar(50) NOT NULL, PersonnelID varchar(50) NOT NULL, PersonnelName nvarchar(50), PRIMARY KEY (CompanyID, PersonnelID))
CREATE TABLE Wms_UseStock(CompanyID varchar(50) NOT NULL, StockID varchar(50) NOT NULL, ManagerUserID varchar(50), PRIMARY KEY (CompanyID, StockID))
CREATE TABLE Wms_Bas_Storer(CompanyID varchar(50) NOT NULL, StockID varchar(50) NOT NULL, StorerID varchar(50) NOT NULL, StorerCode varchar(50) NOT NULL,
  ExtentCode varchar(10), ParentStorerID varchar(50), AllowUsed bit DEFAULT 1, PRIMARY KEY (CompanyID, StorerID))
CREATE TABLE Wms_Inv_MaterialStorer(CompanyID varchar(50) NOT NULL, StockID varchar(50) NOT NULL, StorerID varchar(50) NOT NULL, MaterialID varchar(50) NOT NULL,
  SizeID varchar(50) NOT NULL, StorerQty decimal(18,2) DEFAULT 0, PRIMARY KEY (CompanyID, StockID, StorerID, MaterialID, SizeID))
CREATE TABLE SD_Mat_Material(MaterialID varchar(50) PRIMARY KEY, MaterialCode varchar(50), MaterialShortName nvarchar(100), IsMultiSize bit DEFAULT 0)
CREATE TABLE SD_Mat_Size(SizeID varchar(50) PRIMARY KEY, SizeName nvarchar(50))
CREATE TABLE SD_Mat_MaterialSize(MaterialID varchar(50) NOT NULL, SizeID varchar(50) NOT NULL, Barcode varchar(99) NOT NULL PRIMARY KEY)

-- 入库来源单
CREATE TABLE Wms_InBillMaster(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, BillTypeID varchar(50) NOT NULL, StockID varchar(50),
  VendCustID varchar(50), PRIMARY KEY (CompanyID, BillNo))
CREATE TABLE Wms_InBillDetail(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, Sequence int NOT NULL, MaterialID varchar(50), SizeID varchar(50),
  Qty decimal(18,2), PRIMARY KEY (CompanyID, BillNo, Sequence))

-- 波次任务
CREATE TABLE Wms_PickTaskMaster(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, BillDate varchar(20), StockID varchar(50), ProjectType varchar(10),
  PickType varchar(10), SowingType varchar(10), CheckType varchar(10), InRule varchar(10), Operator varchar(50), ModifyDTM varchar(20), PRIMARY KEY (CompanyID, BillNo))
CREATE TABLE Wms_PickTaskReceiptDetail(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, Sequence int NOT NULL, SourceBillNo varchar(50),
  SourceBillTypeID varchar(50), MaterialID varchar(50), SizeID varchar(50), Qty decimal(18,2) DEFAULT 0, ReceiptQty decimal(18,2) DEFAULT 0,
  ReceiptStatus varchar(10) DEFAULT '0', PRIMARY KEY (CompanyID, BillNo, Sequence))
CREATE TABLE Wms_PickTaskPickDetail(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, Sequence int NOT NULL, SourceBillNo varchar(50),
  SourceBillTypeID varchar(50), VendCustID varchar(50), StorerID varchar(50), SowingStorerID varchar(50), MaterialID varchar(50), SizeID varchar(50),
  Qty decimal(18,2) DEFAULT 0, PickQty decimal(18,2) DEFAULT 0, SowingQty decimal(18,2) DEFAULT 0, OutStatus varchar(10) DEFAULT '0',
  PRIMARY KEY (CompanyID, BillNo, Sequence))
CREATE TABLE Wms_PickTaskOutDetail(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, Sequence int NOT NULL, SourceBillNo varchar(50),
  SourceBillTypeID varchar(50), VendCustID varchar(50), SowingStorerID varchar(50), MaterialID varchar(50), SizeID varchar(50),
  Qty decimal(18,2) DEFAULT 0, BoxQty decimal(18,2) DEFAULT 0, OutStatus varchar(10) DEFAULT '0', PRIMARY KEY (CompanyID, BillNo, Sequence))
CREATE TABLE Wms_PickTaskPerson(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, Sequence int NOT NULL, TaskType varchar(10),
  SourceBillNo varchar(50), SourceBillTypeID varchar(50), PersonnelID varchar(50), InQty decimal(18,2) DEFAULT 0, OutQty decimal(18,2) DEFAULT 0,
  TaskStatus varchar(10), SyncStatus varchar(10), EndDate datetime, PRIMARY KEY (CompanyID, BillNo, Sequence))

-- 箱(胶框)
CREATE TABLE Wms_MaterialBoxMaster(CompanyID varchar(50) NOT NULL, BoxID varchar(50) NOT NULL, BoxCode varchar(50) NOT NULL, StockID varchar(50),
  BoxSize varchar(50), BoxWeight varchar(50), PersonnelID varchar(50), Operator varchar(50), ModifyDTM datetime, PRIMARY KEY (CompanyID, BoxID))
CREATE TABLE Wms_MaterialBoxDetail(CompanyID varchar(50) NOT NULL, BoxID varchar(50) NOT NULL, Sequence int NOT NULL, BoxType varchar(10),
  WaveBillNo varchar(50), SourceBillNo varchar(50), SourceBillTypeID varchar(50), VendCustID varchar(50), MaterialID varchar(50), SizeID varchar(50),
  BarCode varchar(99), Qty decimal(18,2) DEFAULT 0, PRIMARY KEY (CompanyID, BoxID, Sequence))
CREATE TABLE WMS_Log_UR_RecToWaveBillNo_BoxCode(CompanyID varchar(50) NOT NULL, StockID varchar(50), WaveBillNo varchar(50) NOT NULL,
  BoxCode varchar(50) NOT NULL, PersonnelID varchar(50), PRIMARY KEY (CompanyID, WaveBillNo, BoxCode))
CREATE TABLE Wms_LogPackPickBox(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, SowingNo varchar(50), BoxCode varchar(50),
  PersonnelID varchar(50), IsFlag varchar(10) DEFAULT '0')

-- 出库交接
CREATE TABLE Wms_MaterialOutTranMaster(CompanyID varchar(50) NOT NULL, LogID varchar(50) NOT NULL, BillTypeID varchar(50), StockID varchar(50),
  WaveBillNo varchar(50), SourceBillNo varchar(50), SourceBillTypeID varchar(50), TransPers varchar(50), PersonnelID varchar(50), Operator varchar(50),
  ModifyDTM varchar(20), TaskStatus varchar(10), ExpressID varchar(50), PRIMARY KEY (CompanyID, LogID))
CREATE TABLE Wms_MaterialOutTranDetail(CompanyID varchar(50) NOT NULL, LogID varchar(50) NOT NULL, Seq int NOT NULL, BoxID varchar(50), BoxCode varchar(50),
  Qty decimal(18,2), ModifyDTM varchar(20), PRIMARY KEY (CompanyID, LogID, Seq))
CREATE TABLE Wms_MaterialOutTranBoxMaster(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, BillDate varchar(20), StockID varchar(50),
  Operator varchar(50), PersonnelID varchar(50), Receipter varchar(50), ObjectValue varchar(50), ObjectCode varchar(50), ExchangeObject varchar(50),
  ModifyDTM varchar(20), ExpressID varchar(50), PRIMARY KEY (CompanyID, BillNo))
CREATE TABLE Wms_MaterialOutTranBoxDetail(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, BoxID varchar(50) NOT NULL, BoxCode varchar(50),
  SourceBillNo varchar(50) NOT NULL, SourceBillTypeID varchar(50), WaveBillNo varchar(50), ModifyDTM datetime, OutBillNo varchar(50), NewSourceBillNo varchar(50),
  PRIMARY KEY (CompanyID, BillNo, BoxID, SourceBillNo))
CREATE TABLE Wms_OutBoxMaster(CompanyID varchar(50) NOT NULL, OutBillNo varchar(50) NOT NULL, SourceBillNo varchar(50), SourceBillType varchar(50),
  BoxCode varchar(50) NOT NULL, PRIMARY KEY (CompanyID, OutBillNo, BoxCode))

-- 出库单
CREATE TABLE Wms_InvOutBillMaster(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, BillDate varchar(20), WaveBillNo varchar(50),
  SourceBillNo varchar(50), SourceBillTypeID varchar(50), Operator varchar(50), ModifyDTM varchar(20), PRIMARY KEY (CompanyID, BillNo))
CREATE TABLE Wms_InvOutBillDetail(CompanyID varchar(50) NOT NULL, BillNo varchar(50) NOT NULL, Sequence int NOT NULL, MaterialID varchar(50),
  SizeID varchar(50), Qty decimal(18,2), PRIMARY KEY (CompanyID, BillNo, Sequence))

CREATE TABLE Wms_Log(CompanyID varchar(50), StockID varchar(50), LogFlag varchar(50), ErrorCode varchar(50), ErrorMsg nvarchar(4000), ModifyDTM datetime)
GO
CREATE VIEW vwWMS_BoxInfo
AS
SELECT DISTINCT a.CompanyID, a.BoxID, a.BoxCode, b.SourceBillNo, b.SourceBillTypeID, b.WaveBillNo, b.BoxType
FROM   Wms_MaterialBoxMaster a
       INNER JOIN Wms_MaterialBoxDetail b ON a.CompanyID = b.CompanyID AND a.BoxID = b.BoxID
GO
INSERT INTO Sys_State(StateFixFlag, StateId, CNStateName) VALUES ('WMS_OutStatus', '0', N'未交接')
INSERT INTO Sys_State(StateFixFlag, StateId, CNStateName) VALUES ('WMS_OutStatus', '1', N'已交接')
INSERT INTO Sys_State(StateFixFlag, StateId, CNStateName) VALUES ('WMS_OutStatus', '2', N'已出库')
GO
-- 储位库存增减(收货、播种、装箱、出库共用): 按调用方的 #Move(StorerID, MaterialID, SizeID, Qty) 加到储位库存, 没有的库存行新增
CREATE PROCEDURE spWMS_MoveStorerQty
  @CompanyID varchar(50), @StockID varchar(50)
AS
BEGIN
  SET NOCOUNT ON
  UPDATE Wms_Inv_MaterialStorer
  SET    StorerQty = StorerQty + ISNULL((SELECT SUM(v.Qty) FROM #Move v WHERE v.StorerID = Wms_Inv_MaterialStorer.StorerID
                                           AND v.MaterialID = Wms_Inv_MaterialStorer.MaterialID AND v.SizeID = Wms_Inv_MaterialStorer.SizeID), 0)
  WHERE  CompanyID = @CompanyID AND StockID = @StockID AND StorerID IN (SELECT StorerID FROM #Move)
  INSERT INTO Wms_Inv_MaterialStorer(CompanyID, StockID, StorerID, MaterialID, SizeID, StorerQty)
  SELECT @CompanyID, @StockID, v.StorerID, v.MaterialID, v.SizeID, SUM(v.Qty)
  FROM   #Move v
  WHERE  NOT EXISTS (SELECT 1 FROM Wms_Inv_MaterialStorer i WHERE i.CompanyID = @CompanyID AND i.StockID = @StockID
                       AND i.StorerID = v.StorerID AND i.MaterialID = v.MaterialID AND i.SizeID = v.SizeID)
  GROUP BY v.StorerID, v.MaterialID, v.SizeID
END
GO
-- ==== 收货 ====
-- 按来源单产生收货波次: 波次主表(收货波次, 项目类型 0)、收货明细(按 SKU 汇总)、收货任务; 返回 WaveBillNo 或错误信息
CREATE PROCEDURE spWMS_CreateWaveBillIn
  @CompanyID varchar(50), @SourceBillNo varchar(50), @UserID varchar(50), @PersonnelID varchar(50), @InRule varchar(10)
AS
BEGIN
  SET NOCOUNT ON
  DECLARE @WaveBillNo varchar(50)
  SET @WaveBillNo = CONCAT('RW', @SourceBillNo)
  IF NOT EXISTS (SELECT 1 FROM Wms_InBillDetail WHERE CompanyID = @CompanyID AND BillNo = @SourceBillNo)
  BEGIN
    SELECT CONCAT(N'来源单[', @SourceBillNo, N']没有明细,不能产生收货波次!') ErrorMsg
    RETURN
  END
  INSERT INTO Wms_PickTaskMaster(CompanyID, BillNo, StockID, ProjectType, PickType, SowingType, CheckType, InRule, Operator)
  SELECT CompanyID, @WaveBillNo, StockID, '0', '0', '0', '0', @InRule, @UserID
  FROM   Wms_InBillMaster WHERE CompanyID = @CompanyID AND BillNo = @SourceBillNo
  INSERT INTO Wms_PickTaskReceiptDetail(CompanyID, BillNo, Sequence, SourceBillNo, SourceBillTypeID, MaterialID, SizeID, Qty, ReceiptQty, ReceiptStatus)
  SELECT d.CompanyID, @WaveBillNo, ROW_NUMBER() OVER (ORDER BY MIN(d.Sequence)), d.BillNo, m.BillTypeID, d.MaterialID, d.SizeID, SUM(d.Qty), 0, '0'
  FROM   Wms_InBillDetail d INNER JOIN Wms_InBillMaster m ON d.CompanyID = m.CompanyID AND d.BillNo = m.BillNo
  WHERE  d.CompanyID = @CompanyID AND d.BillNo = @SourceBillNo
  GROUP BY d.CompanyID, d.BillNo, m.BillTypeID, d.MaterialID, d.SizeID
  INSERT INTO Wms_PickTaskPerson(CompanyID, BillNo, Sequence, TaskType, SourceBillNo, SourceBillTypeID, PersonnelID, InQty, OutQty, TaskStatus, SyncStatus)
  SELECT CompanyID, @WaveBillNo, 1, '0', BillNo, BillTypeID, @PersonnelID, 0, 0, '1', '0'
  FROM   Wms_InBillMaster WHERE CompanyID = @CompanyID AND BillNo = @SourceBillNo
  SELECT @WaveBillNo WaveBillNo
END
GO
-- 收货(三种收货共用): 建 #MaterialTable, EXEC(@Sql), 收货数量记到收货明细(@BySourceBill 1 时按来源单), 记录箱子, 货品进储位;
-- @WaveBoxCode 为空时每个胶框一箱、货品进胶框储位, 否则一个波次一箱(箱号 @WaveBoxCode, 明细累加)、货品进 QC 储位
CREATE PROCEDURE spWMS_ReceiveBox
  @Sql nvarchar(max), @BySourceBill bit, @WaveBoxCode varchar(50) = NULL
AS
BEGIN
  SET NOCOUNT ON
  DECLARE @CompanyID varchar(50)
  DECLARE @StockID varchar(50)
  CREATE TABLE #MaterialTable(CompanyID varchar(50), BillNo varchar(50), MaterialID varchar(50), MaterialCode varchar(50), MaterialShortName nvarchar(100),
    SizeID varchar(50), BarCode varchar(99), SizeName nvarchar(50), UnitID varchar(50), Qty decimal(18,2), PageQty decimal(18,2), Materialtype varchar(10),
    VendCustID varchar(50), SourceBillNo varchar(50), SourceBillTypeID varchar(50), ReceiptType varchar(10), StockID varchar(50), PersonnelID varchar(50),
    Operator varchar(50), BoxCode varchar(50), IsSysBoxCode varchar(10), InRule varchar(10))
  EXEC(@Sql)
  IF @WaveBoxCode IS NOT NULL
    UPDATE #MaterialTable SET BoxCode = @WaveBoxCode
  SELECT CompanyID, BillNo, SourceBillNo, SourceBillTypeID, VendCustID, StockID, BoxCode, MaterialID, SizeID, MIN(BarCode) BarCode, SUM(Qty) Qty
  INTO   #Rec FROM #MaterialTable
  GROUP BY CompanyID, BillNo, SourceBillNo, SourceBillTypeID, VendCustID, StockID, BoxCode, MaterialID, SizeID
  UPDATE a SET a.ReceiptQty = a.ReceiptQty + b.Qty
  FROM   Wms_PickTaskReceiptDetail a
         INNER JOIN #Rec b ON a.CompanyID = b.CompanyID AND a.BillNo = b.BillNo AND (@BySourceBill = 0 OR a.SourceBillNo = b.SourceBillNo)
                           AND a.MaterialID = b.MaterialID AND a.SizeID = b.SizeID
  INSERT INTO Wms_MaterialBoxMaster(CompanyID, BoxID, BoxCode, StockID, PersonnelID, Operator, ModifyDTM)
  SELECT DISTINCT CompanyID, CONCAT(BillNo, '-', BoxCode), BoxCode, StockID, PersonnelID, Operator, GETDATE() FROM #MaterialTable t
  WHERE  @WaveBoxCode IS NULL OR NOT EXISTS (SELECT 1 FROM Wms_MaterialBoxMaster a WHERE a.CompanyID = t.CompanyID AND a.BoxID = CONCAT(t.BillNo, '-', t.BoxCode))
  UPDATE a SET a.Qty = a.Qty + b.Qty
  FROM   Wms_MaterialBoxDetail a
         INNER JOIN #Rec b ON a.CompanyID = b.CompanyID AND a.BoxID = CONCAT(b.BillNo, '-', b.BoxCode) AND a.SourceBillNo = b.SourceBillNo
                           AND a.MaterialID = b.MaterialID AND a.SizeID = b.SizeID
  INSERT INTO Wms_MaterialBoxDetail(CompanyID, BoxID, Sequence, BoxType, WaveBillNo, SourceBillNo, SourceBillTypeID, VendCustID, MaterialID, SizeID, BarCode, Qty)
  SELECT CompanyID, CONCAT(BillNo, '-', BoxCode),
         ISNULL((SELECT MAX(a.Sequence) FROM Wms_MaterialBoxDetail a WHERE a.CompanyID = b.CompanyID AND a.BoxID = CONCAT(b.BillNo, '-', b.BoxCode)), 0)
           + ROW_NUMBER() OVER (ORDER BY MaterialID, SizeID),
         '1', BillNo, SourceBillNo, SourceBillTypeID, VendCustID, MaterialID, SizeID, BarCode, Qty
  FROM   #Rec b
  WHERE  NOT EXISTS (SELECT 1 FROM Wms_MaterialBoxDetail a WHERE a.CompanyID = b.CompanyID AND a.BoxID = CONCAT(b.BillNo, '-', b.BoxCode)
                     AND a.SourceBillNo = b.SourceBillNo AND a.MaterialID = b.MaterialID AND a.SizeID = b.SizeID)
  SELECT s.StorerID, b.MaterialID, b.SizeID, b.Qty
  INTO   #Move
  FROM   #Rec b INNER JOIN Wms_Bas_Storer s ON s.CompanyID = b.CompanyID AND s.StockID = b.StockID
           AND ((@WaveBoxCode IS NULL AND s.StorerCode = b.BoxCode AND s.ExtentCode = '4') OR (@WaveBoxCode IS NOT NULL AND s.StorerCode = 'QC'))
  SELECT TOP 1 @CompanyID = CompanyID, @StockID = StockID FROM #Rec
  EXEC spWMS_MoveStorerQty @CompanyID = @CompanyID, @StockID = @StockID
END
GO
-- 按波次收货(InRule 非 5/6): 收货数量记到波次的 SKU 明细, 记录箱子, 货品进胶框储位
CREATE PROCEDURE spWMS_UpdateReceiptDetail
  @Sql nvarchar(max), @RetVal int OUTPUT
AS
BEGIN
  SET NOCOUNT ON
  EXEC spWMS_ReceiveBox @Sql = @Sql, @BySourceBill = 0
  SET @RetVal = 0
END
GO
-- 按来源单收货(InRule 5/6): 收货数量记到该来源单的 SKU 明细, 记录箱子, 货品进胶框储位
CREATE PROCEDURE spWMS_UpdateReceiptDetail2
  @Sql nvarchar(max), @RetVal int OUTPUT
AS
BEGIN
  SET NOCOUNT ON
  EXEC spWMS_ReceiveBox @Sql = @Sql, @BySourceBill = 1
  SET @RetVal = 0
END
GO
-- 收货后播种(ProjectType 1): 收货数量记到来源单的 SKU 明细, 货品记入箱号为波次号的箱子并进 QC 储位
CREATE PROCEDURE spWMS_UpdateReceiptDetail3
  @Sql nvarchar(max), @BoxCode varchar(50), @RetVal int OUTPUT
AS
BEGIN
  SET NOCOUNT ON
  EXEC spWMS_ReceiveBox @Sql = @Sql, @BySourceBill = 1, @WaveBoxCode = @BoxCode
  SET @RetVal = 0
END
GO
-- ==== 复核装箱 ====
GO
-- 来源单是否拣货完成: 完成时没有结果集, 否则一行(来源单, 原因)
CREATE PROCEDURE spWMS_CheckPickTask
  @CompanyID varchar(50), @BillNo varchar(50), @ModuleCode varchar(50), @SourceBillNo varchar(50), @SourceBillTypeID varchar(50),
  @OperType varchar(10), @TaskType varchar(10), @StockID varchar(50), @PersonnelID varchar(50), @Operator varchar(50), @FormLang varchar(10)
AS
BEGIN
  SET NOCOUNT ON
  DECLARE @LeftQty decimal(18,2)
  SELECT @LeftQty = SUM(Qty - PickQty) FROM Wms_PickTaskPickDetail
  WHERE CompanyID = @CompanyID AND BillNo = @BillNo AND SourceBillNo = @SourceBillNo AND SourceBillTypeID = @SourceBillTypeID
  IF ISNULL(@LeftQty, 1) > 0
    SELECT @SourceBillNo SourceBillNo, CONCAT(N'来源单[', @SourceBillNo, N']还没有拣货完成,不能复核装箱!') ErrorMsg
END
GO
-- 播种: 从 OC/QC 储位播到播种位, 每个货品最多播到播种位上已拣未播的数量; 失败时一行原因, @RetVal -1
CREATE PROCEDURE spWMS_UpdateSowingInfo
  @CompanyID varchar(50), @StockID varchar(50), @PersonnelID varchar(50), @Operator varchar(50), @FormLang varchar(10),
  @SowSql nvarchar(max), @RetVal int OUTPUT
AS
BEGIN
  SET NOCOUNT ON
  SET @RetVal = 0
  CREATE TABLE #MaterialSowing(CompanyID varchar(50), BillNo varchar(50), OperType varchar(10), Sequence varchar(10), OldStorerID varchar(50),
    ExpSowingStorerID varchar(50), SowingStorerID varchar(50), MaterialID varchar(50), MaterialCode varchar(50), MaterialShortName nvarchar(100),
    UnitID varchar(50), SizeID varchar(50), SizeName nvarchar(50), BarCode varchar(99), BoxID varchar(50), BoxSequence varchar(10), Qty decimal(18,2))
  EXEC(@SowSql)

  DECLARE @BillNo varchar(50)
  SELECT TOP 1 @BillNo = BillNo FROM #MaterialSowing

  SELECT s.OldStorerID, s.SowingStorerID, s.MaterialID, s.SizeID, MAX(s.MaterialCode) MaterialCode, MAX(s.SizeName) SizeName, SUM(s.Qty) Qty,
         ISNULL((SELECT SUM(p.PickQty - p.SowingQty) FROM Wms_PickTaskPickDetail p
                 WHERE p.CompanyID = @CompanyID AND p.BillNo = @BillNo AND p.SowingStorerID = s.SowingStorerID
                   AND p.MaterialID = s.MaterialID AND p.SizeID = s.SizeID AND p.PickQty > p.SowingQty), 0) LeftQty,
         ISNULL((SELECT SUM(i.StorerQty) FROM Wms_Inv_MaterialStorer i
                 WHERE i.CompanyID = @CompanyID AND i.StockID = @StockID AND i.StorerID = s.OldStorerID
                   AND i.MaterialID = s.MaterialID AND i.SizeID = s.SizeID), 0) StorerQty
  INTO #SowQty
  FROM #MaterialSowing s
  GROUP BY s.OldStorerID, s.SowingStorerID, s.MaterialID, s.SizeID

  UPDATE #SowQty SET Qty = LeftQty WHERE Qty > LeftQty
  DELETE FROM #SowQty WHERE Qty <= 0

  IF EXISTS (SELECT 1 FROM #SowQty WHERE Qty > StorerQty)
  BEGIN
    SELECT TOP 1 CONCAT(N'货品[', MaterialCode, N'][', SizeName, N']库存不足,不能播种!') ErrorMsg FROM #SowQty WHERE Qty > StorerQty
    SET @RetVal = -1
    RETURN
  END

  -- 按拣货明细顺序分配播种数量
  SELECT p.Sequence, p.PickQty - p.SowingQty LineQty, s.Qty,
         ISNULL((SELECT SUM(q.PickQty - q.SowingQty) FROM Wms_PickTaskPickDetail q
                 WHERE q.CompanyID = p.CompanyID AND q.BillNo = p.BillNo AND q.SowingStorerID = p.SowingStorerID AND q.MaterialID = p.MaterialID
                   AND q.SizeID = p.SizeID AND q.PickQty > q.SowingQty AND q.Sequence < p.Sequence), 0) PrevQty
  INTO #SowLine
  FROM Wms_PickTaskPickDetail p
       INNER JOIN #SowQty s ON p.SowingStorerID = s.SowingStorerID AND p.MaterialID = s.MaterialID AND p.SizeID = s.SizeID
  WHERE p.CompanyID = @CompanyID AND p.BillNo = @BillNo AND p.PickQty > p.SowingQty

  UPDATE Wms_PickTaskPickDetail
  SET    SowingQty = SowingQty + (SELECT CASE WHEN l.Qty - l.PrevQty < l.LineQty THEN l.Qty - l.PrevQty ELSE l.LineQty END
                                  FROM #SowLine l WHERE l.Sequence = Wms_PickTaskPickDetail.Sequence)
  WHERE  CompanyID = @CompanyID AND BillNo = @BillNo AND Sequence IN (SELECT Sequence FROM #SowLine WHERE Qty > PrevQty)

  SELECT OldStorerID StorerID, MaterialID, SizeID, 0 - Qty Qty INTO #Move FROM #SowQty
  INSERT INTO #Move(StorerID, MaterialID, SizeID, Qty) SELECT SowingStorerID, MaterialID, SizeID, Qty FROM #SowQty
  EXEC spWMS_MoveStorerQty @CompanyID = @CompanyID, @StockID = @StockID
END
GO
-- 可装箱明细: 把 #BarcodeQty 的数量按来源单分配到播种位上已拣未装箱的数量; 超出时一行 ErrorMsg
CREATE PROCEDURE spWMS_GetBoxUpParam
  @CompanyID varchar(50), @StockID varchar(50), @WaveBillNo varchar(50), @SowingStorerID varchar(50)
AS
BEGIN
  SET NOCOUNT ON
  SELECT p.SourceBillNo, p.SourceBillTypeID, MAX(p.VendCustID) VendCustID, p.MaterialID, p.SizeID,
         SUM(p.PickQty) - ISNULL((SELECT SUM(o.BoxQty) FROM Wms_PickTaskOutDetail o
                                  WHERE o.CompanyID = @CompanyID AND o.BillNo = @WaveBillNo AND o.SowingStorerID = @SowingStorerID
                                    AND o.SourceBillNo = p.SourceBillNo AND o.SourceBillTypeID = p.SourceBillTypeID
                                    AND o.MaterialID = p.MaterialID AND o.SizeID = p.SizeID), 0) LeftQty
  INTO #BoxUpLeft
  FROM Wms_PickTaskPickDetail p
  WHERE p.CompanyID = @CompanyID AND p.BillNo = @WaveBillNo AND p.SowingStorerID = @SowingStorerID
  GROUP BY p.SourceBillNo, p.SourceBillTypeID, p.MaterialID, p.SizeID

  DELETE FROM #BoxUpLeft WHERE LeftQty <= 0

  SELECT a.Barcode BarCode, b.MaterialID, b.SizeID, SUM(a.Qty) Qty,
         ISNULL((SELECT SUM(l.LeftQty) FROM #BoxUpLeft l WHERE l.MaterialID = b.MaterialID AND l.SizeID = b.SizeID), 0) LeftQty
  INTO #BoxUpQty
  FROM #BarcodeQty a INNER JOIN SD_Mat_MaterialSize b ON a.Barcode = b.Barcode
  GROUP BY a.Barcode, b.MaterialID, b.SizeID

  IF EXISTS (SELECT 1 FROM #BoxUpQty WHERE Qty > LeftQty)
  BEGIN
    SELECT TOP 1 CONCAT(N'条码[', BarCode, N']的数量[', CAST(Qty AS int), N']大于可复核数量[', CAST(LeftQty AS int), N']!') ErrorMsg
    FROM #BoxUpQty WHERE Qty > LeftQty
    RETURN
  END

  SELECT @WaveBillNo BillNo, x.MaterialID, m.MaterialCode, m.MaterialShortName, x.SizeID, x.BarCode,
         CASE WHEN x.Qty - x.PrevQty < x.LeftQty THEN x.Qty - x.PrevQty ELSE x.LeftQty END Qty,
         x.VendCustID, x.SourceBillNo, x.SourceBillTypeID, @SowingStorerID SowingStorerID
  FROM   (SELECT l.SourceBillNo, l.SourceBillTypeID, l.VendCustID, l.MaterialID, l.SizeID, l.LeftQty, a.BarCode, a.Qty,
                 ISNULL((SELECT SUM(k.LeftQty) FROM #BoxUpLeft k WHERE k.MaterialID = l.MaterialID AND k.SizeID = l.SizeID
                           AND CONCAT(k.SourceBillNo, '|', k.SourceBillTypeID) < CONCAT(l.SourceBillNo, '|', l.SourceBillTypeID)), 0) PrevQty
          FROM   #BoxUpLeft l INNER JOIN #BoxUpQty a ON l.MaterialID = a.MaterialID AND l.SizeID = a.SizeID) x
         INNER JOIN SD_Mat_Material m ON x.MaterialID = m.MaterialID
  WHERE  x.Qty > x.PrevQty
END
GO
-- 装箱(两种复核共用): 建 #MaterialTable, EXEC(@Sql); 一箱只能有一个来源单(@ByCust 1 时一个往来单位), 否则返回 @MixMsg;
-- 箱 BoxID = 波次-箱号, BoxType '3' 明细, 装箱数量记在 Wms_PickTaskOutDetail.BoxQty, 库存从播种位移到箱; 失败时 DifQty 或 StorerQty 结果集, @RetVal -1
CREATE PROCEDURE spWMS_PackSowingBox
  @RetVal int OUTPUT, @Sql nvarchar(max), @CompanyID varchar(50), @StockID varchar(50), @PersonnelID varchar(50), @Operator varchar(50),
  @BoxCode varchar(50), @ByCust bit, @MixMsg nvarchar(100)
AS
BEGIN
  SET NOCOUNT ON
  DECLARE @WaveBillNo varchar(50)
  DECLARE @BoxID varchar(100)
  DECLARE @BoxStorerID varchar(50)
  DECLARE @Seq int
  SET @RetVal = 0
  CREATE TABLE #MaterialTable(CompanyID varchar(50), BillNo varchar(50), MaterialID varchar(50), MaterialCode varchar(50), MaterialShortName nvarchar(100),
    SizeID varchar(50), BarCode varchar(99), SizeName nvarchar(50), UnitID varchar(50), Qty decimal(18,2), VendCustID varchar(50), SourceBillNo varchar(50),
    SourceBillTypeID varchar(50), VendCustAddress nvarchar(200), SowingStorerID varchar(50), BoxSize varchar(50), BoxWeight varchar(50))
  EXEC(@Sql)
  IF (SELECT COUNT(DISTINCT CASE WHEN @ByCust = 1 THEN VendCustID ELSE SourceBillNo END) FROM #MaterialTable) > 1
  BEGIN
    SELECT @MixMsg ErrorMsg
    SET @RetVal = -1
    RETURN
  END
  SELECT TOP 1 @WaveBillNo = BillNo FROM #MaterialTable
  SET @BoxID = CONCAT(@WaveBillNo, '-', @BoxCode)

  SELECT m.SourceBillNo, m.SourceBillTypeID, m.SowingStorerID, m.MaterialID, m.SizeID, SUM(m.Qty) Qty,
         ISNULL((SELECT SUM(p.PickQty) FROM Wms_PickTaskPickDetail p
                 WHERE p.CompanyID = @CompanyID AND p.BillNo = @WaveBillNo AND p.SowingStorerID = m.SowingStorerID AND p.SourceBillNo = m.SourceBillNo
                   AND p.SourceBillTypeID = m.SourceBillTypeID AND p.MaterialID = m.MaterialID AND p.SizeID = m.SizeID), 0)
       - ISNULL((SELECT SUM(o.BoxQty) FROM Wms_PickTaskOutDetail o
                 WHERE o.CompanyID = @CompanyID AND o.BillNo = @WaveBillNo AND o.SowingStorerID = m.SowingStorerID AND o.SourceBillNo = m.SourceBillNo
                   AND o.SourceBillTypeID = m.SourceBillTypeID AND o.MaterialID = m.MaterialID AND o.SizeID = m.SizeID), 0) DifQty,
         (SELECT MIN(o.Sequence) FROM Wms_PickTaskOutDetail o
          WHERE o.CompanyID = @CompanyID AND o.BillNo = @WaveBillNo AND o.SowingStorerID = m.SowingStorerID AND o.SourceBillNo = m.SourceBillNo
            AND o.SourceBillTypeID = m.SourceBillTypeID AND o.MaterialID = m.MaterialID AND o.SizeID = m.SizeID) OutSequence
  INTO #BoxQty
  FROM #MaterialTable m
  GROUP BY m.SourceBillNo, m.SourceBillTypeID, m.SowingStorerID, m.MaterialID, m.SizeID

  IF EXISTS (SELECT 1 FROM #BoxQty WHERE Qty > DifQty OR OutSequence IS NULL)
  BEGIN
    SELECT SourceBillNo, MaterialID, SizeID, Qty, DifQty FROM #BoxQty WHERE Qty > DifQty OR OutSequence IS NULL
    SET @RetVal = -1
    RETURN
  END

  SELECT m.SowingStorerID, m.MaterialID, m.SizeID, MAX(m.MaterialCode) MaterialCode, SUM(m.Qty) Qty,
         ISNULL((SELECT SUM(i.StorerQty) FROM Wms_Inv_MaterialStorer i WHERE i.CompanyID = @CompanyID AND i.StockID = @StockID
                   AND i.StorerID = m.SowingStorerID AND i.MaterialID = m.MaterialID AND i.SizeID = m.SizeID), 0) StorerQty
  INTO #BoxStorer
  FROM #MaterialTable m
  GROUP BY m.SowingStorerID, m.MaterialID, m.SizeID

  IF EXISTS (SELECT 1 FROM #BoxStorer WHERE Qty > StorerQty)
  BEGIN
    SELECT a.MaterialCode, z.SizeName, a.StorerQty FROM #BoxStorer a LEFT JOIN SD_Mat_Size z ON a.SizeID = z.SizeID WHERE a.Qty > a.StorerQty
    SET @RetVal = -1
    RETURN
  END

  SELECT TOP 1 @BoxStorerID = StorerID FROM Wms_Bas_Storer WHERE CompanyID = @CompanyID AND StockID = @StockID AND StorerCode = @BoxCode
  IF @BoxStorerID IS NULL
  BEGIN
    SET @BoxStorerID = CONCAT('ST-', @BoxCode)
    INSERT INTO Wms_Bas_Storer(CompanyID, StockID, StorerID, StorerCode, ExtentCode, ParentStorerID, AllowUsed)
    VALUES (@CompanyID, @StockID, @BoxStorerID, @BoxCode, '4', '', 1)
  END

  IF NOT EXISTS (SELECT 1 FROM Wms_MaterialBoxMaster WHERE CompanyID = @CompanyID AND BoxID = @BoxID)
    INSERT INTO Wms_MaterialBoxMaster(CompanyID, BoxID, BoxCode, StockID, BoxSize, BoxWeight, PersonnelID, Operator, ModifyDTM)
    SELECT TOP 1 @CompanyID, @BoxID, @BoxCode, @StockID, BoxSize, BoxWeight, @PersonnelID, @Operator, GETDATE() FROM #MaterialTable

  SELECT @Seq = ISNULL(MAX(Sequence), 0) FROM Wms_MaterialBoxDetail WHERE CompanyID = @CompanyID AND BoxID = @BoxID
  INSERT INTO Wms_MaterialBoxDetail(CompanyID, BoxID, Sequence, BoxType, WaveBillNo, SourceBillNo, SourceBillTypeID, VendCustID, MaterialID, SizeID, BarCode, Qty)
  SELECT @CompanyID, @BoxID, @Seq + ROW_NUMBER() OVER (ORDER BY m.SourceBillNo, m.MaterialID, m.SizeID), '3', m.BillNo, m.SourceBillNo,
         m.SourceBillTypeID, m.VendCustID, m.MaterialID, m.SizeID, m.BarCode, m.Qty
  FROM   #MaterialTable m

  UPDATE Wms_PickTaskOutDetail
  SET    BoxQty = BoxQty + (SELECT SUM(b.Qty) FROM #BoxQty b WHERE b.OutSequence = Wms_PickTaskOutDetail.Sequence)
  WHERE  CompanyID = @CompanyID AND BillNo = @WaveBillNo AND Sequence IN (SELECT OutSequence FROM #BoxQty)

  SELECT SowingStorerID StorerID, MaterialID, SizeID, 0 - Qty Qty INTO #Move FROM #BoxStorer
  INSERT INTO #Move(StorerID, MaterialID, SizeID, Qty) SELECT @BoxStorerID, MaterialID, SizeID, Qty FROM #BoxStorer
  EXEC spWMS_MoveStorerQty @CompanyID = @CompanyID, @StockID = @StockID
END
GO
-- 按来源单复核装箱: 一箱只装一个来源单
CREATE PROCEDURE spWMS_SowingOutBoxDetail
  @RetVal int OUTPUT, @Sql nvarchar(max), @CompanyID varchar(50), @StockID varchar(50), @PersonnelID varchar(50),
  @Operator varchar(50), @FormLang varchar(10), @BoxCode varchar(50)
AS
BEGIN
  SET NOCOUNT ON
  EXEC spWMS_PackSowingBox @RetVal = @RetVal OUTPUT, @Sql = @Sql, @CompanyID = @CompanyID, @StockID = @StockID, @PersonnelID = @PersonnelID,
    @Operator = @Operator, @BoxCode = @BoxCode, @ByCust = 0, @MixMsg = N'按来源单复核,一箱只能装一个来源单的货品!'
END
GO
-- 按往来单位复核装箱: 一箱只装一个往来单位(可以有多个来源单)
CREATE PROCEDURE spWMS_SowingOutBoxDetail_Cust
  @RetVal int OUTPUT, @Sql nvarchar(max), @CompanyID varchar(50), @StockID varchar(50), @PersonnelID varchar(50),
  @Operator varchar(50), @FormLang varchar(10), @BoxCode varchar(50)
AS
BEGIN
  SET NOCOUNT ON
  EXEC spWMS_PackSowingBox @RetVal = @RetVal OUTPUT, @Sql = @Sql, @CompanyID = @CompanyID, @StockID = @StockID, @PersonnelID = @PersonnelID,
    @Operator = @Operator, @BoxCode = @BoxCode, @ByCust = 1, @MixMsg = N'按往来单位复核,一箱只能装一个往来单位的货品!'
END
GO
-- ==== 出库交接 ====
GO
-- 按来源单交接(LogID)的箱出库: 扣箱储位库存, 拣货明细出库状态置 1; 库存不足时返回 MaterialCode/SizeName/StorerQty, @RetVal = -1
CREATE PROCEDURE spWMS_UpdateStoreInfo
  @CompanyID varchar(50), @LogID varchar(50), @BillTypeID varchar(50), @Operator varchar(50), @OperType int,
  @Remark nvarchar(200), @FormLang varchar(10), @RetVal int OUTPUT
AS
BEGIN
  SET NOCOUNT ON
  DECLARE @WaveBillNo varchar(50)
  DECLARE @SourceBillNo varchar(50)
  DECLARE @SourceBillTypeID varchar(50)
  SET @RetVal = 0
  SELECT @WaveBillNo = WaveBillNo, @SourceBillNo = SourceBillNo, @SourceBillTypeID = SourceBillTypeID
  FROM   Wms_MaterialOutTranMaster
  WHERE  CompanyID = @CompanyID AND LogID = @LogID

  SELECT o.StockID, o.StorerID, o.MaterialID, o.SizeID, o.Qty, ISNULL(i.StorerQty, 0) StorerQty
  INTO   #OutQty
  FROM   (SELECT b.StockID, s.StorerID, d.MaterialID, d.SizeID, SUM(d.Qty) Qty
          FROM   Wms_MaterialOutTranDetail t
                 INNER JOIN Wms_MaterialBoxMaster b ON t.CompanyID = b.CompanyID AND t.BoxID = b.BoxID
                 INNER JOIN Wms_MaterialBoxDetail d ON b.CompanyID = d.CompanyID AND b.BoxID = d.BoxID
                 LEFT JOIN Wms_Bas_Storer s ON b.CompanyID = s.CompanyID AND b.StockID = s.StockID AND b.BoxCode = s.StorerCode AND s.ExtentCode = '4'
          WHERE  t.CompanyID = @CompanyID AND t.LogID = @LogID AND d.BoxType = '3'
          AND    d.SourceBillNo = @SourceBillNo AND d.SourceBillTypeID = @SourceBillTypeID
          GROUP BY b.StockID, s.StorerID, d.MaterialID, d.SizeID) o
         LEFT JOIN Wms_Inv_MaterialStorer i
           ON i.CompanyID = @CompanyID AND i.StockID = o.StockID AND i.StorerID = o.StorerID AND i.MaterialID = o.MaterialID AND i.SizeID = o.SizeID

  IF NOT EXISTS (SELECT 1 FROM #OutQty)
  BEGIN
    SELECT CONCAT(N'来源单[', @SourceBillNo, N']没有可出库的箱!') ErrorMsg
    SET @RetVal = -1
    RETURN
  END
  IF EXISTS (SELECT 1 FROM #OutQty WHERE StorerQty < Qty)
  BEGIN
    SELECT TOP 1 m.MaterialCode, z.SizeName, o.StorerQty
    FROM   #OutQty o
           LEFT JOIN SD_Mat_Material m ON o.MaterialID = m.MaterialID
           LEFT JOIN SD_Mat_Size z ON o.SizeID = z.SizeID
    WHERE  o.StorerQty < o.Qty
    SET @RetVal = -1
    RETURN
  END

  UPDATE i SET i.StorerQty = i.StorerQty - o.Qty
  FROM   Wms_Inv_MaterialStorer i
         INNER JOIN #OutQty o ON i.StockID = o.StockID AND i.StorerID = o.StorerID AND i.MaterialID = o.MaterialID AND i.SizeID = o.SizeID
  WHERE  i.CompanyID = @CompanyID
  UPDATE Wms_PickTaskPickDetail SET OutStatus = '1'
  WHERE  CompanyID = @CompanyID AND BillNo = @WaveBillNo AND SourceBillNo = @SourceBillNo AND SourceBillTypeID = @SourceBillTypeID
  UPDATE Wms_PickTaskOutDetail SET OutStatus = '1'
  WHERE  CompanyID = @CompanyID AND BillNo = @WaveBillNo AND SourceBillNo = @SourceBillNo AND SourceBillTypeID = @SourceBillTypeID
END
GO
-- 整箱出库: 扣箱储位库存; 总是返回一行: ErrorCode '1' 成功, 或 ErrorCode/ErrorMsg, 或库存不足的 MaterialCode/SizeName/StorerQty
CREATE PROCEDURE spWMS_UpdateStorerInfo4BoxOut
  @CompanyID varchar(50), @StockID varchar(50), @BoxID varchar(50)
AS
BEGIN
  SET NOCOUNT ON
  SELECT o.StorerID, o.MaterialID, o.SizeID, o.Qty, ISNULL(i.StorerQty, 0) StorerQty
  INTO   #OutQty
  FROM   (SELECT s.StorerID, d.MaterialID, d.SizeID, SUM(d.Qty) Qty
          FROM   Wms_MaterialBoxMaster b
                 INNER JOIN Wms_MaterialBoxDetail d ON b.CompanyID = d.CompanyID AND b.BoxID = d.BoxID
                 LEFT JOIN Wms_Bas_Storer s ON b.CompanyID = s.CompanyID AND b.StockID = s.StockID AND b.BoxCode = s.StorerCode AND s.ExtentCode = '4'
          WHERE  b.CompanyID = @CompanyID AND b.StockID = @StockID AND b.BoxID = @BoxID AND d.BoxType = '3'
          GROUP BY s.StorerID, d.MaterialID, d.SizeID) o
         LEFT JOIN Wms_Inv_MaterialStorer i
           ON i.CompanyID = @CompanyID AND i.StockID = @StockID AND i.StorerID = o.StorerID AND i.MaterialID = o.MaterialID AND i.SizeID = o.SizeID

  IF NOT EXISTS (SELECT 1 FROM #OutQty)
  BEGIN
    SELECT '0' ErrorCode, CONCAT(N'箱[', @BoxID, N']没有可出库的货品!') ErrorMsg
    RETURN
  END
  IF EXISTS (SELECT 1 FROM #OutQty WHERE StorerQty < Qty)
  BEGIN
    SELECT TOP 1 m.MaterialCode, z.SizeName, o.StorerQty
    FROM   #OutQty o
           LEFT JOIN SD_Mat_Material m ON o.MaterialID = m.MaterialID
           LEFT JOIN SD_Mat_Size z ON o.SizeID = z.SizeID
    WHERE  o.StorerQty < o.Qty
    RETURN
  END

  SELECT StorerID, MaterialID, SizeID, 0 - Qty Qty INTO #Move FROM #OutQty
  EXEC spWMS_MoveStorerQty @CompanyID = @CompanyID, @StockID = @StockID
  SELECT '1' ErrorCode
END
GO
-- 交接前扫箱: 0 箱头(BoxID, WaveBillNo, Qty) 或 ErrorMsg, 1 箱明细
CREATE PROCEDURE spWMS_GetBoxDetial4BoxOutTran
  @CompanyID varchar(50), @StockID varchar(50), @BoxCode varchar(50), @OutType varchar(10)
AS
BEGIN
  SET NOCOUNT ON
  DECLARE @BoxID varchar(50)
  IF NOT EXISTS (SELECT 1 FROM vwWMS_BoxInfo WHERE CompanyID = @CompanyID AND BoxCode = @BoxCode AND BoxType = '3')
  BEGIN
    SELECT CONCAT(N'箱号[', @BoxCode, N']不存在!') ErrorMsg
    RETURN
  END
  SELECT TOP 1 @BoxID = a.BoxID
  FROM   Wms_MaterialBoxMaster a
  WHERE  a.CompanyID = @CompanyID AND a.StockID = @StockID AND a.BoxCode = @BoxCode
  AND    EXISTS (SELECT 1 FROM Wms_MaterialBoxDetail d WHERE d.CompanyID = a.CompanyID AND d.BoxID = a.BoxID AND d.BoxType = '3')
  AND    NOT EXISTS (SELECT 1 FROM Wms_MaterialOutTranDetail t WHERE t.CompanyID = a.CompanyID AND t.BoxID = a.BoxID)
  AND    NOT EXISTS (SELECT 1 FROM Wms_MaterialOutTranBoxDetail t WHERE t.CompanyID = a.CompanyID AND t.BoxID = a.BoxID)
  ORDER BY a.ModifyDTM DESC
  IF @BoxID IS NULL
  BEGIN
    SELECT CONCAT(N'箱号[', @BoxCode, N']已经出库交接!') ErrorMsg
    RETURN
  END

  SELECT @BoxID BoxID, MAX(WaveBillNo) WaveBillNo, SUM(Qty) Qty
  FROM   Wms_MaterialBoxDetail
  WHERE  CompanyID = @CompanyID AND BoxID = @BoxID AND BoxType = '3'
  SELECT d.WaveBillNo, d.SourceBillNo, d.SourceBillTypeID, m.MaterialCode, m.MaterialShortName, z.SizeName, d.BarCode, d.Qty
  FROM   Wms_MaterialBoxDetail d
         LEFT JOIN SD_Mat_Material m ON d.MaterialID = m.MaterialID
         LEFT JOIN SD_Mat_Size z ON d.SizeID = z.SizeID
  WHERE  d.CompanyID = @CompanyID AND d.BoxID = @BoxID AND d.BoxType = '3'
  ORDER BY d.Sequence
END
GO
