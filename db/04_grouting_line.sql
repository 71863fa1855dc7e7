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
