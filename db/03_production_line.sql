-- 产线配置 (production lines and their procedures). MariaDB, sql_mode=ORACLE.

CREATE SEQUENCE SEQ_PC_PRODUCTIONLINE_ID START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE SEQ_PC_PROCEDURE_PROCEDUREID START WITH 1 INCREMENT BY 1;

CREATE TABLE TP_PC_ProductionLine (
  ProductionLineID   INT PRIMARY KEY,
  ProductionLineCode VARCHAR2(50),
  ProductionLineName VARCHAR2(100),
  FlowXML            BLOB,
  Remarks            VARCHAR2(500),
  AccountID          INT,
  ValueFlag          INT DEFAULT 1,
  CreateTime         DATE DEFAULT SYSDATE,
  CreateUserID       INT,
  UpdateTime         DATE DEFAULT SYSDATE,
  UpdateUserID       INT,
  OPTimeStamp        DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PC_ProductionLine_OPTS BEFORE UPDATE ON TP_PC_ProductionLine FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

-- ValueFlagBack: the procedure's own ValueFlag while its line is stopped
CREATE TABLE TP_PC_Procedure (
  ProcedureID        INT PRIMARY KEY,
  NodeNo             INT,
  ProductionLineID   INT,
  ProcedureCode      VARCHAR2(50),
  ProcedureName      VARCHAR2(100),
  ProcedureModel     INT,
  ModelType          INT,
  NodeType           INT,
  MustFlag           INT,
  CollectType        INT,
  PieceType          INT,
  IsSpecialRework    INT,
  IsSemireWork       INT,
  OrganizationID     INT,
  MissPriority       INT,
  DisplayNo          INT,
  UndoFlag           INT,
  DeliverType        INT,
  BarCodePrintCopies INT,
  BarCodeFlag        INT,
  Remarks            VARCHAR2(500),
  AccountID          INT,
  ValueFlag          INT DEFAULT 1,
  ValueFlagBack      INT,
  CreateTime         DATE DEFAULT SYSDATE,
  CreateUserID       INT,
  UpdateTime         DATE DEFAULT SYSDATE,
  UpdateUserID       INT,
  OPTimeStamp        DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PC_Procedure_OPTS BEFORE UPDATE ON TP_PC_Procedure FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

CREATE TABLE TP_PC_ProcedureFlow (
  ProductionLineID  INT,
  ProcedureID       INT,
  NodeNo            INT,
  FlowFlag          INT,
  ArriveProcedureID INT,
  ArriveNodeNo      INT
);

CREATE TABLE TP_PC_ProcedureGoods (
  ProductionLineID INT,
  ProcedureID      INT,
  NodeNo           INT,
  GoodsID          INT,
  CreateTime       DATE DEFAULT SYSDATE,
  CreateUserID     INT
);

CREATE TABLE TP_PC_ProcedureUser (
  ProductionLineID INT,
  ProcedureID      INT,
  NodeNo           INT,
  UserID           INT,
  CreateTime       DATE DEFAULT SYSDATE,
  CreateUserID     INT
);

CREATE TABLE TP_PC_ProcedureDefect (
  ProductionLineID INT,
  ProcedureID      INT,
  NodeNo           INT,
  DefectID         INT,
  CreateTime       DATE DEFAULT SYSDATE,
  CreateUserID     INT
);

CREATE TABLE TP_PC_DefectProcedureJobs (
  ProductionLineID INT,
  ProcedureID      INT,
  NodeNo           INT,
  DefectID         INT,
  JobsID           INT,
  CreateTime       DATE DEFAULT SYSDATE,
  CreateUserID     INT
);

CREATE TABLE TP_PC_ProcedureKiln (
  ProductionLineID INT,
  ProcedureID      INT,
  NodeNo           INT,
  KilnID           INT,
  CreateTime       DATE DEFAULT SYSDATE,
  CreateUserID     INT
);

-- 在产品: only what GetAllowDelete reads (the procedure a piece in production stands at)
CREATE TABLE TP_PM_InProduction (
  FlowProcedureID INT
);

DELIMITER $$
-- 查询产线: a null parameter does not filter (productionLineID 0 neither); valueFlags is a comma
-- list. Results: the matching lines, then all their procedures (each with its own flags).
CREATE OR REPLACE PROCEDURE PRO_PC_SearchProductionLine(
  productionLineID   IN NUMBER,
  productionLineCode IN VARCHAR2,
  productionLineName IN VARCHAR2,
  remarks            IN VARCHAR2,
  accountID          IN NUMBER,
  valueFlags         IN VARCHAR2
) AS
BEGIN
  SELECT l.ProductionLineID, l.ProductionLineCode, l.ProductionLineName, l.Remarks, l.AccountID,
         l.ValueFlag, l.CreateTime, l.CreateUserID, cu.UserName AS CreateUserName,
         l.UpdateTime, l.UpdateUserID, uu.UserName AS UpdateUserName, l.OPTimeStamp
    FROM TP_PC_ProductionLine l
    LEFT JOIN TP_MST_User cu ON cu.UserID = l.CreateUserID
    LEFT JOIN TP_MST_User uu ON uu.UserID = l.UpdateUserID
   WHERE l.AccountID = accountID
     AND (nvl(productionLineID, 0) = 0 OR l.ProductionLineID = productionLineID)
     AND (productionLineCode IS NULL OR instr(l.ProductionLineCode, productionLineCode) > 0)
     AND (productionLineName IS NULL OR instr(l.ProductionLineName, productionLineName) > 0)
     AND (remarks IS NULL OR instr(l.Remarks, remarks) > 0)
     AND (valueFlags IS NULL OR instr(',' || valueFlags || ',', ',' || l.ValueFlag || ',') > 0)
   ORDER BY l.ProductionLineCode;

  SELECT p.*, o.OrganizationName
    FROM TP_PC_Procedure p
    JOIN TP_PC_ProductionLine l ON l.ProductionLineID = p.ProductionLineID
    LEFT JOIN TP_MST_Organization o ON o.OrganizationID = p.OrganizationID
   WHERE l.AccountID = accountID
     AND (nvl(productionLineID, 0) = 0 OR l.ProductionLineID = productionLineID)
     AND (productionLineCode IS NULL OR instr(l.ProductionLineCode, productionLineCode) > 0)
     AND (productionLineName IS NULL OR instr(l.ProductionLineName, productionLineName) > 0)
     AND (remarks IS NULL OR instr(l.Remarks, remarks) > 0)
     AND (valueFlags IS NULL OR instr(',' || valueFlags || ',', ',' || l.ValueFlag || ',') > 0)
   ORDER BY p.ProductionLineID, p.NodeNo;
END;
$$

-- 产线明细: the line, all its procedures (each with its own flags), flows, goods, users, defects,
-- defect jobs, kilns; in the order of the C# ref cursors.
CREATE OR REPLACE PROCEDURE PRO_PC_GetProductionLineDetail(
  productionLineID IN NUMBER
) AS
BEGIN
  SELECT l.* FROM TP_PC_ProductionLine l WHERE l.ProductionLineID = productionLineID;

  SELECT p.*, o.OrganizationName
    FROM TP_PC_Procedure p
    LEFT JOIN TP_MST_Organization o ON o.OrganizationID = p.OrganizationID
   WHERE p.ProductionLineID = productionLineID
   ORDER BY p.NodeNo;

  SELECT f.* FROM TP_PC_ProcedureFlow f WHERE f.ProductionLineID = productionLineID ORDER BY f.NodeNo, f.ArriveNodeNo;

  SELECT pg.*, g.GoodsCode, g.GoodsName
    FROM TP_PC_ProcedureGoods pg
    LEFT JOIN TP_MST_Goods g ON g.GoodsID = pg.GoodsID
   WHERE pg.ProductionLineID = productionLineID
   ORDER BY pg.NodeNo, g.GoodsCode;

  SELECT pu.*, u.UserCode, u.UserName
    FROM TP_PC_ProcedureUser pu
    LEFT JOIN TP_MST_User u ON u.UserID = pu.UserID
   WHERE pu.ProductionLineID = productionLineID
   ORDER BY pu.NodeNo, u.UserCode;

  SELECT pd.* FROM TP_PC_ProcedureDefect pd WHERE pd.ProductionLineID = productionLineID ORDER BY pd.NodeNo, pd.DefectID;

  SELECT dj.*, j.JobsName
    FROM TP_PC_DefectProcedureJobs dj
    LEFT JOIN TP_MST_Jobs j ON j.JobsID = dj.JobsID
   WHERE dj.ProductionLineID = productionLineID
   ORDER BY dj.NodeNo, dj.DefectID, dj.JobsID;

  SELECT pk.* FROM TP_PC_ProcedureKiln pk WHERE pk.ProductionLineID = productionLineID ORDER BY pk.NodeNo, pk.KilnID;
END;
$$
DELIMITER ;
