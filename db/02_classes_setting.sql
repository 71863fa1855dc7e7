-- 排班设置 (shift settings). MariaDB, sql_mode=ORACLE.

CREATE SEQUENCE SEQ_PC_ClassesSetting_ID START WITH 1 INCREMENT BY 1;

CREATE TABLE TP_PC_ClassesSetting (
  ClassesSettingID INT PRIMARY KEY,
  AccountDate      DATE,
  UserID           INT,
  UserCode         VARCHAR2(50),
  Remarks          VARCHAR2(500),
  AccountID        INT,
  ValueFlag        INT DEFAULT 1,
  CreateTime       DATE DEFAULT SYSDATE,
  CreateUserID     INT,
  UpdateTime       DATE DEFAULT SYSDATE,
  UpdateUserID     INT,
  OPTimeStamp      DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PC_ClassesSetting_OPTS BEFORE UPDATE ON TP_PC_ClassesSetting FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

CREATE TABLE TP_PC_ClassesDetail (
  ClassesSettingID INT,
  AccountDate      DATE,
  UserID           INT,
  UserCode         VARCHAR2(50),
  UJobsID          INT,
  StaffID          INT,
  SJobsID          INT,
  StaffStatus      INT,
  UJobsNum         NUMBER(10),
  Remarks          VARCHAR2(500),
  AccountID        INT,
  ValueFlag        INT DEFAULT 1,
  CreateTime       DATE DEFAULT SYSDATE,
  CreateUserID     INT,
  UpdateTime       DATE DEFAULT SYSDATE,
  UpdateUserID     INT,
  OPTimeStamp      DATETIME(6) DEFAULT NOW(6)
);
CREATE TRIGGER TRG_PC_ClassesDetail_OPTS BEFORE UPDATE ON TP_PC_ClassesDetail FOR EACH ROW SET NEW.OPTimeStamp = NOW(6), NEW.UpdateTime = SYSDATE;

DELIMITER $$
-- 查询排班设置: a null parameter does not filter
CREATE OR REPLACE PROCEDURE PRO_PC_SearchClassesSetting(
  in_accountId        IN NUMBER,
  in_userid           IN NUMBER,
  in_userCode         IN VARCHAR2,
  in_startAccountDate IN DATE,
  in_endAccountDate   IN DATE,
  in_remarks          IN VARCHAR2,
  in_valueFlag        IN NUMBER
) AS
BEGIN
  SELECT cs.ClassesSettingID, cs.AccountDate, cs.UserID, cs.UserCode, u.UserName, cs.Remarks,
         cs.AccountID, cs.ValueFlag, cs.CreateTime, cs.CreateUserID, cu.UserName AS CreateUserName,
         cs.UpdateTime, cs.UpdateUserID, cs.OPTimeStamp
    FROM TP_PC_ClassesSetting cs
    LEFT JOIN TP_MST_User u ON u.UserID = cs.UserID
    LEFT JOIN TP_MST_User cu ON cu.UserID = cs.CreateUserID
   WHERE cs.AccountID = in_accountId
     AND (in_userid IS NULL OR cs.UserID = in_userid)
     AND (in_userCode IS NULL OR instr(cs.UserCode, in_userCode) > 0)
     AND (in_startAccountDate IS NULL OR cs.AccountDate >= trunc(in_startAccountDate))
     AND (in_endAccountDate IS NULL OR cs.AccountDate <= in_endAccountDate)
     AND (in_remarks IS NULL OR instr(cs.Remarks, in_remarks) > 0)
     AND (in_valueFlag IS NULL OR cs.ValueFlag = in_valueFlag)
   ORDER BY cs.AccountDate DESC, cs.ClassesSettingID DESC;
END;
$$
DELIMITER ;
