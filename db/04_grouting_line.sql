-- 成型线(灌浆线)、模位、成型工、模具及其履历 (grouting lines, mould positions, operators, moulds and
-- their records and history). MariaDB, sql_mode=ORACLE.
-- GMouldStatus: 0 停用, 1 正常, 2 维修, 3 换模, 4 变产, 6 卸模
-- MouldStatus (TP_PC_Mould): 1 在库, 2 在产, 3 待产, 4 报废

CREATE SEQUENCE SEQ_PC_GroutingLine_ID START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE SEQ_PC_GroutingLineDetail_ID START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE SEQ_PC_MOULDHISTORY_ID START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE SEQ_PC_GMouldRecord_ID START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE SEQ_PC_GMouldHistory_ID START WITH 1 INCREMENT BY 1;

CREATE TABLE TP_PC_GroutingLine (
  GroutingLineID   INT PRIMARY KEY,
  BuildingNo       VARCHAR2(50),
  FloorNo          VARCHAR2(50),
  GroutingLineNo   VARCHAR2(50),
  GroutingLineCode VARCHAR2(50),
  GroutingLineName VARCHAR2(100),
  GMouldTypeID     INT,
  MouldQuantity    INT,
  UserID           INT,
  UserCount        INT,
  MonitorID        INT,
  HighPressureFlag CHAR(1) DEFAULT '0',
  GMouldStatus     INT DEFAULT 1,
  BeginUsedDate    DATE,
  EndUsedDate      DATE,
  Remarks          VARCHAR2(500),
  AccountID        INT,
  ValueFlag        INT DEFAULT 1,
  CreateTime       DATE DEFAULT SYSDATE,
  CreateUserID     INT,
  UpdateTime       DATE DEFAULT SYSDATE,
  UpdateUserID     INT,
  OPTimeStamp      DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PC_GroutingLine_OPTS BEFORE UPDATE ON TP_PC_GroutingLine FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

CREATE TABLE TP_PC_GroutingLineDetail (
  GroutingLineDetailID  INT PRIMARY KEY,
  GroutingLineID        INT,
  GroutingMouldCode     VARCHAR2(50),
  GoodsID               INT,
  StandardGroutingCount INT,
  GroutingCount         INT DEFAULT 0,
  GMouldStatus          INT DEFAULT 1,
  BeginUsedDate         DATE,
  EndUsedDate           DATE,
  MouldSource           CHAR(1) DEFAULT '0',
  MouldID               INT,
  MouldCode             VARCHAR2(50),
  MouldOutputNo         INT,
  LastGMouldRecordID    INT,
  Remarks               VARCHAR2(500),
  AccountID             INT,
  ValueFlag             INT DEFAULT 1,
  CreateTime            DATE DEFAULT SYSDATE,
  CreateUserID          INT,
  UpdateTime            DATE DEFAULT SYSDATE,
  UpdateUserID          INT,
  OPTimeStamp           DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PC_GroutingLineDetail_OPTS BEFORE UPDATE ON TP_PC_GroutingLineDetail FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

CREATE TABLE TP_PC_GroutingUser (
  GroutingLineID INT,
  UserID         INT,
  Remarks        VARCHAR2(500)
);

-- 模具
CREATE TABLE TP_PC_Mould (
  MouldID              INT PRIMARY KEY,
  MouldCode            VARCHAR2(50),
  MouldBarcode         VARCHAR2(50),
  GoodsID              INT,
  GoodsCode            VARCHAR2(50),
  MouldStatus          INT DEFAULT 1,
  PreMouldStatus       INT,
  GroutingNum          INT DEFAULT 0,
  GroutingLineDetailID INT,
  LastChangeHistoryID  INT,
  RepairFlag           CHAR(1) DEFAULT '0',
  ScrapDate            DATE,
  ScrapUserID          INT,
  ScrapUserCode        VARCHAR2(50),
  ScrapReason          VARCHAR2(500),
  ScrapResponsibility  VARCHAR2(500),
  AccountID            INT,
  ValueFlag            INT DEFAULT 1,
  CreateTime           DATE DEFAULT SYSDATE,
  CreateUserID         INT,
  UpdateTime           DATE DEFAULT SYSDATE,
  UpdateUserID         INT,
  OPTimeStamp          DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PC_Mould_OPTS BEFORE UPDATE ON TP_PC_Mould FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

-- 模具产出编号
CREATE TABLE TP_PC_MouldOutput (
  MouldID              INT,
  OutputNo             INT,
  GroutingLineDetailID INT,
  PRIMARY KEY (MouldID, OutputNo)
);

-- 模具变更履历
CREATE TABLE TP_PC_MouldChangeHistory (
  ChangeID             INT PRIMARY KEY,
  MouldID              INT,
  MouldCode            VARCHAR2(50),
  MouldBarcode         VARCHAR2(50),
  GoodsID              INT,
  GoodsCode            VARCHAR2(50),
  OperationType        INT,
  GroutingLineDetailID INT,
  MouldStatus          INT,
  MouldStatusAfter     INT,
  GroutingNum          INT,
  ScrapReason          VARCHAR2(500),
  ScrapResponsibility  VARCHAR2(500),
  Remarks              VARCHAR2(500),
  ChangeFlag           CHAR(1),
  AccountID            INT,
  CreateTime           DATE DEFAULT SYSDATE,
  CreateUserID         INT
);

-- 成型线异动记录 (GMouldRecordType: 0 停用, 1 维修, 3 换模, 4 整线换模, 5 变产, 6 整线变产, 7 卸模)
CREATE TABLE TP_PC_GMouldRecord (
  GMouldRecordID       INT PRIMARY KEY,
  GroutingLineID       INT,
  GroutingLineDetailID INT,
  GroutingMouldCode    VARCHAR2(50),
  MouldCode            VARCHAR2(50),
  GoodsID              INT,
  GroutingCount        INT,
  GMouldRecordType     INT,
  BeginDate            DATE,
  EndDate              DATE,
  ChangedDetailID      INT,
  ChangedGoodsID       INT,
  ChangedMouldCode     VARCHAR2(50),
  Rreason              VARCHAR2(500),
  Remarks              VARCHAR2(500),
  AccountID            INT,
  ValueFlag            INT DEFAULT 1,
  CreateTime           DATE DEFAULT SYSDATE,
  CreateUserID         INT,
  UpdateTime           DATE DEFAULT SYSDATE,
  UpdateUserID         INT,
  OPTimeStamp          DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PC_GMouldRecord_OPTS BEFORE UPDATE ON TP_PC_GMouldRecord FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

-- 模具使用履历
CREATE TABLE TP_PC_GMouldHistory (
  GMouldHistoryID      INT PRIMARY KEY,
  GroutingLineID       INT,
  GroutingLineDetailID INT,
  GoodsID              INT,
  GroutingMouldCode    VARCHAR2(50),
  MouldCode            VARCHAR2(50),
  GroutingCount        INT,
  BeginUsedDate        DATE,
  EndUsedDate          DATE,
  Remarks              VARCHAR2(500),
  AccountID            INT,
  CreateTime           DATE DEFAULT SYSDATE,
  CreateUserID         INT
);

DELIMITER $$
-- 成型线查询: a null parameter does not filter; codes and names match by part; with PurviewType
-- (not 0) only the lines that the user holds in TP_MST_UserPurview under that type (PurviewID = line).
-- DailyTime and BindBarCode* belong to the daily report and barcode screens: taken, not used here.
CREATE OR REPLACE PROCEDURE PRO_PC_GetGroutingLine(
  GroutingLineID     IN NUMBER,
  GroutingLineIDS    IN VARCHAR2,
  BuildingNo         IN VARCHAR2,
  FloorNo            IN VARCHAR2,
  GroutingLineNo     IN VARCHAR2,
  GroutingLineCode   IN VARCHAR2,
  GroutingLineName   IN VARCHAR2,
  GMouldTypeID       IN NUMBER,
  BeginUsedDateStart IN DATE,
  BeginUsedDateEnd   IN DATE,
  EndUsedDateStart   IN DATE,
  EndUsedDateEnd     IN DATE,
  GMouldStatus       IN NUMBER,
  remarks            IN VARCHAR2,
  AccountID          IN NUMBER,
  ValueFlag2         IN VARCHAR2,
  UserId             IN NUMBER,
  PurviewType        IN NUMBER,
  DailyTime          IN DATE,
  BindBarCodeflag    IN NUMBER,
  BindBarCodeTime    IN DATE,
  BindBarCodeTimeEnd IN DATE,
  UserCode           IN VARCHAR2
) AS
BEGIN
  SELECT gl.*, mt.GMouldTypeName, u.UserCode, u.UserName, mu.UserName AS MonitorName, gs.GMouldStatusName
    FROM TP_PC_GroutingLine gl
    LEFT JOIN TP_MST_GMouldType mt ON mt.GMouldTypeID = gl.GMouldTypeID
    LEFT JOIN TP_MST_User u ON u.UserID = gl.UserID
    LEFT JOIN TP_MST_User mu ON mu.UserID = gl.MonitorID
    LEFT JOIN TP_SYS_GMouldStatus gs ON gs.GMouldStatusID = gl.GMouldStatus
   WHERE gl.AccountID = AccountID
     AND (GroutingLineID IS NULL OR gl.GroutingLineID = GroutingLineID)
     AND (GroutingLineIDS IS NULL OR instr(',' || GroutingLineIDS || ',', ',' || gl.GroutingLineID || ',') > 0)
     AND (BuildingNo IS NULL OR instr(gl.BuildingNo, BuildingNo) > 0)
     AND (FloorNo IS NULL OR instr(gl.FloorNo, FloorNo) > 0)
     AND (GroutingLineNo IS NULL OR instr(gl.GroutingLineNo, GroutingLineNo) > 0)
     AND (GroutingLineCode IS NULL OR instr(gl.GroutingLineCode, GroutingLineCode) > 0)
     AND (GroutingLineName IS NULL OR instr(gl.GroutingLineName, GroutingLineName) > 0)
     AND (GMouldTypeID IS NULL OR gl.GMouldTypeID = GMouldTypeID)
     AND (BeginUsedDateStart IS NULL OR gl.BeginUsedDate >= trunc(BeginUsedDateStart))
     AND (BeginUsedDateEnd IS NULL OR gl.BeginUsedDate <= BeginUsedDateEnd)
     AND (EndUsedDateStart IS NULL OR gl.EndUsedDate >= trunc(EndUsedDateStart))
     AND (EndUsedDateEnd IS NULL OR gl.EndUsedDate <= EndUsedDateEnd)
     AND (GMouldStatus IS NULL OR gl.GMouldStatus = GMouldStatus)
     AND (remarks IS NULL OR instr(gl.Remarks, remarks) > 0)
     AND (ValueFlag2 IS NULL OR gl.ValueFlag = ValueFlag2)
     AND (UserCode IS NULL OR instr(u.UserCode, UserCode) > 0)
     AND (nvl(PurviewType, 0) = 0 OR EXISTS (SELECT 1 FROM TP_MST_UserPurview up
           WHERE up.UserID = UserId AND up.PurviewType = PurviewType AND up.PurviewID = gl.GroutingLineID))
   ORDER BY gl.GroutingLineCode;
END;
$$

-- 成型线的模位: one line by GroutingLineID, or those of the comma list GroutingLineIDS (both null:
-- all lines of the account); valid positions only; with PurviewTypeId (not 0) only the lines that
-- UserID holds under that type. LineOPTimeStamp is the line's, which the position writes check.
CREATE OR REPLACE PROCEDURE PRO_PC_GetGLineDetailByMainId(
  GroutingLineID  IN NUMBER,
  GroutingLineIDS IN VARCHAR2,
  AccountID       IN NUMBER,
  PurviewTypeId   IN NUMBER,
  UserID          IN NUMBER
) AS
BEGIN
  SELECT gld.GroutingLineDetailID, gld.GroutingLineID, gl.GroutingLineCode, gl.GroutingLineName,
         gld.GroutingMouldCode, gld.GoodsID, g.GoodsCode, g.GoodsName,
         gld.MouldSource, gld.MouldID, gld.MouldCode, gld.MouldOutputNo,
         gld.StandardGroutingCount, gld.GroutingCount, gld.GMouldStatus, gs.GMouldStatusName,
         gld.BeginUsedDate, gld.EndUsedDate, gld.LastGMouldRecordID, gld.Remarks, gld.ValueFlag,
         gld.OPTimeStamp, gl.OPTimeStamp AS LineOPTimeStamp
    FROM TP_PC_GroutingLineDetail gld
   INNER JOIN TP_PC_GroutingLine gl ON gl.GroutingLineID = gld.GroutingLineID
    LEFT JOIN TP_MST_Goods g ON g.GoodsID = gld.GoodsID
    LEFT JOIN TP_SYS_GMouldStatus gs ON gs.GMouldStatusID = gld.GMouldStatus
   WHERE gld.AccountID = AccountID
     AND gld.ValueFlag = 1
     AND (GroutingLineID IS NULL OR gld.GroutingLineID = GroutingLineID)
     AND (GroutingLineIDS IS NULL OR instr(',' || GroutingLineIDS || ',', ',' || gld.GroutingLineID || ',') > 0)
     AND (nvl(PurviewTypeId, 0) = 0 OR EXISTS (SELECT 1 FROM TP_MST_UserPurview up
           WHERE up.UserID = UserID AND up.PurviewType = PurviewTypeId AND up.PurviewID = gld.GroutingLineID))
   ORDER BY gld.GroutingLineID, gld.GroutingMouldCode;
END;
$$
DELIMITER ;
