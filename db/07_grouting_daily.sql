-- 注浆日报 (grouting daily report), its detail lines and the used barcodes. MariaDB, sql_mode=ORACLE.

CREATE TABLE TP_PM_GroutingDaily (
  GroutingDailyID INT PRIMARY KEY,
  GroutingLineID  INT,
  GroutingDate    DATE,
  GMouldTypeID    INT,
  AccountID       INT,
  ValueFlag       INT DEFAULT 1,
  CreateTime      DATE DEFAULT SYSDATE,
  CreateUserID    INT,
  UpdateTime      DATE DEFAULT SYSDATE,
  UpdateUserID    INT,
  OPTimeStamp     DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PM_GroutingDaily_OPTS BEFORE UPDATE ON TP_PM_GroutingDaily FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

CREATE TABLE TP_PM_GroutingDailyDetail (
  GroutingDailyDetailID INT PRIMARY KEY,
  GroutingDailyID       INT,
  GroutingLineID        INT,
  GroutingLineCode      VARCHAR2(50),
  GroutingLineName      VARCHAR2(100),
  GroutingLineDetailID  INT,
  GroutingMouldCode     VARCHAR2(50),
  GroutingDate          DATE,
  UserID                INT,
  UserCode              VARCHAR2(50),
  GoodsID               INT,
  GoodsCode             VARCHAR2(50),
  GoodsName             VARCHAR2(100),
  GMouldStatus          INT DEFAULT 1,
  GroutingFlag          INT DEFAULT 1,
  NoGroutingRreason     INT,
  GroutingCount         INT,
  GroutingBatchNo       INT,
  ScrapFlag             INT DEFAULT 0,
  BarCode               VARCHAR2(50),
  DeliverFlag           INT DEFAULT 0,
  Remarks               VARCHAR2(500),
  AccountID             INT,
  ValueFlag             INT DEFAULT 1,
  CreateTime            DATE DEFAULT SYSDATE,
  CreateUserID          INT,
  UpdateTime            DATE DEFAULT SYSDATE,
  UpdateUserID          INT,
  OPTimeStamp           DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PM_GroutingDailyDetail_OPTS BEFORE UPDATE ON TP_PM_GroutingDailyDetail FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

-- 已使用的条码
CREATE TABLE TP_PM_UsedBarCode (
  BarCode    VARCHAR2(50) PRIMARY KEY,
  CreateTime DATE DEFAULT SYSDATE
);

DELIMITER $$
-- 修改注浆日报条码用的成型工号以及货品. in_GroutingDailyDetailIDs: detail ids separated by |.
-- out_Result: 0 done; 1.0 no purview on the line; 1.1 a barcode already delivered; 1.2 the user code
-- does not exist or is not a production user; 1.3 no shift setting that day; 2.1 no such product.
-- Only 0 changes the chosen lines.
CREATE OR REPLACE PROCEDURE PRO_PM_ReplacedGroutingInfo(
  in_AccountID              IN NUMBER,
  in_UserID                 IN NUMBER,
  in_GroutingLineID         IN NUMBER,
  in_GroutingDailyID        IN NUMBER,
  in_GroutingDailyDetailIDs IN VARCHAR2,
  in_GroutingDate           IN DATE,
  in_GroutingUserCode       IN VARCHAR2,
  in_GoodsID                IN NUMBER,
  out_Result                OUT VARCHAR2,
  out_Message               OUT VARCHAR2
) AS
  v_Count     NUMBER;
  v_UserID    NUMBER;
  v_GoodsCode VARCHAR2(50);
  v_GoodsName VARCHAR2(100);
BEGIN
  SELECT count(*) INTO v_Count FROM TP_MST_UserPurview
   WHERE UserID = in_UserID AND PurviewType = 6 AND PurviewID = in_GroutingLineID;
  IF v_Count = 0 THEN
    out_Result := '1.0'; out_Message := '当前用户没有此成型线的操作权限'; RETURN;
  END IF;

  SELECT count(*) INTO v_Count FROM TP_PM_GroutingDailyDetail
   WHERE (in_GroutingDailyID IS NULL OR GroutingDailyID = in_GroutingDailyID)
     AND instr('|' || in_GroutingDailyDetailIDs || '|', '|' || GroutingDailyDetailID || '|') > 0
     AND DeliverFlag = 1;
  IF v_Count > 0 THEN
    out_Result := '1.1'; out_Message := '条码已交坯'; RETURN;
  END IF;

  SELECT max(UserID) INTO v_UserID FROM TP_MST_User
   WHERE UserCode = in_GroutingUserCode AND AccountID = in_AccountID AND ValueFlag = 1 AND IsWorker = 1;
  IF v_UserID IS NULL THEN
    out_Result := '1.2'; out_Message := '工号不存在或不是生产工号'; RETURN;
  END IF;

  SELECT count(*) INTO v_Count FROM TP_PC_ClassesSetting
   WHERE UserID = v_UserID AND AccountID = in_AccountID AND ValueFlag = 1 AND AccountDate = trunc(in_GroutingDate);
  IF v_Count = 0 THEN
    out_Result := '1.3'; out_Message := '工号没有班次配置'; RETURN;
  END IF;

  IF in_GoodsID IS NOT NULL THEN
    SELECT count(*), max(GoodsCode), max(GoodsName) INTO v_Count, v_GoodsCode, v_GoodsName FROM TP_MST_Goods
     WHERE GoodsID = in_GoodsID AND AccountID = in_AccountID AND ValueFlag = 1;
    IF v_Count = 0 THEN
      out_Result := '2.1'; out_Message := '产品不存在'; RETURN;
    END IF;
  END IF;

  UPDATE TP_PM_GroutingDailyDetail
     SET UserID = v_UserID,
         UserCode = in_GroutingUserCode,
         GoodsID = CASE WHEN in_GoodsID IS NULL THEN GoodsID ELSE in_GoodsID END,
         GoodsCode = CASE WHEN in_GoodsID IS NULL THEN GoodsCode ELSE v_GoodsCode END,
         GoodsName = CASE WHEN in_GoodsID IS NULL THEN GoodsName ELSE v_GoodsName END,
         UpdateUserID = in_UserID
   WHERE (in_GroutingDailyID IS NULL OR GroutingDailyID = in_GroutingDailyID)
     AND instr('|' || in_GroutingDailyDetailIDs || '|', '|' || GroutingDailyDetailID || '|') > 0;
  out_Result := '0'; out_Message := '';
END;
$$
DELIMITER ;
