-- Master data that the production-control module reads (users, staff, jobs, goods, mould types,
-- status tables with their fixed rows, purview, data dictionary). MariaDB, sql_mode=ORACLE.

CREATE TABLE TP_MST_Organization (
  OrganizationID   INT PRIMARY KEY,
  OrganizationCode VARCHAR2(50),
  OrganizationName VARCHAR2(100),
  AccountID        INT,
  ValueFlag        INT DEFAULT 1
);

CREATE TABLE TP_MST_User (
  UserID         INT PRIMARY KEY,
  UserCode       VARCHAR2(50),
  UserName       VARCHAR2(100),
  OrganizationID INT,
  AccountID      INT,
  IsWorker       INT DEFAULT 0,
  ValueFlag      INT DEFAULT 1
);

CREATE TABLE TP_MST_Jobs (
  JobsID    INT PRIMARY KEY,
  JobsCode  VARCHAR2(50),
  JobsName  VARCHAR2(100),
  AccountID INT,
  ValueFlag INT DEFAULT 1
);

CREATE TABLE TP_HR_Staff (
  StaffID     INT PRIMARY KEY,
  StaffCode   VARCHAR2(50),
  StaffName   VARCHAR2(100),
  StaffStatus INT DEFAULT 1,
  AccountID   INT,
  ValueFlag   INT DEFAULT 1
);

CREATE TABLE TP_MST_UserStaff (
  UserID  INT,
  StaffID INT,
  PRIMARY KEY (UserID, StaffID)
);

CREATE TABLE TP_SYS_StaffStatus (
  StaffStatusID   INT PRIMARY KEY,
  StaffStatusName VARCHAR2(50)
);
INSERT INTO TP_SYS_StaffStatus VALUES (1, '正式');
INSERT INTO TP_SYS_StaffStatus VALUES (2, '试用');
INSERT INTO TP_SYS_StaffStatus VALUES (3, '离职');

CREATE TABLE TP_MST_Goods (
  GoodsID   INT PRIMARY KEY,
  GoodsCode VARCHAR2(50),
  GoodsName VARCHAR2(100),
  AccountID INT,
  ValueFlag INT DEFAULT 1
);

CREATE TABLE TP_MST_GMouldType (
  GMouldTypeID   INT PRIMARY KEY,
  GMouldTypeCode VARCHAR2(50),
  GMouldTypeName VARCHAR2(100),
  AccountID      INT,
  ValueFlag      INT DEFAULT 1
);

-- 成型线/模位状态
CREATE TABLE TP_SYS_GMouldStatus (
  GMouldStatusID   INT PRIMARY KEY,
  GMouldStatusName VARCHAR2(50)
);
INSERT INTO TP_SYS_GMouldStatus VALUES (0, '停用');
INSERT INTO TP_SYS_GMouldStatus VALUES (1, '正常');
INSERT INTO TP_SYS_GMouldStatus VALUES (2, '维修');
INSERT INTO TP_SYS_GMouldStatus VALUES (3, '换模');
INSERT INTO TP_SYS_GMouldStatus VALUES (4, '变产');
INSERT INTO TP_SYS_GMouldStatus VALUES (6, '卸模');

-- 用户权限(PurviewType 6: 成型线)
CREATE TABLE TP_MST_UserPurview (
  UserID       INT,
  PurviewID    INT,
  PurviewType  INT,
  CreateUserID INT,
  CreateTime   DATE DEFAULT SYSDATE
);

CREATE TABLE TP_MST_DataDictionary (
  DictionaryID    INT PRIMARY KEY,
  DictionaryType  VARCHAR2(50),
  DictionaryValue VARCHAR2(100),
  AccountID       INT,
  ValueFlag       INT DEFAULT 1
);
