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
  VendCustID varchar(50), ProjectType varchar(10) DEFAULT '0', PRIMARY KEY (CompanyID, BillNo))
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
-- ==== 收货 ====
GO
-- ==== 复核装箱 ====
GO
-- ==== 出库交接 ====
GO
