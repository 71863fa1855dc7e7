-- 模位的开停、维修、换模、卸模: 模具使用记录与模具履历的查询 (mould positions: the record and history
-- queries of the grouting-line screen). MariaDB, sql_mode=ORACLE. Tables are in 04_grouting_line.sql.
-- The time window arrives as text 'yyyy-mm-dd hh24:mi:ss'; a null parameter does not filter.
-- Columns are qualified everywhere: a parameter shadows the column of the same name.

DELIMITER $$
-- 灌浆线配置界面[模具使用记录]: the position records (stop, repair, mould change, ...) of a line
-- or of one position, whose span overlaps the window
CREATE OR REPLACE PROCEDURE PRO_PC_GetMouldRecordByMainId(
  GroutingLineID       IN NUMBER,
  GroutingLineDetailId IN NUMBER,
  AccountID            IN NUMBER,
  TimeStart            IN VARCHAR2,
  TimeEnd              IN VARCHAR2
) AS
BEGIN
  SELECT r.GMouldRecordID, r.GroutingLineID, gl.GroutingLineCode, r.GroutingLineDetailID,
         r.GroutingMouldCode, r.MouldCode, r.GoodsID, g.GoodsCode, g.GoodsName, r.GroutingCount,
         r.GMouldRecordType,
         decode(r.GMouldRecordType, 0, '停用', 1, '维修', 3, '换模', 4, '整线换模', 5, '变产',
                6, '整线变产', 7, '卸模') AS GMouldRecordTypeName,
         r.BeginDate, r.EndDate, r.ChangedMouldCode, r.ChangedGoodsID, cg.GoodsCode AS ChangedGoodsCode,
         r.Rreason, r.Remarks, r.CreateTime, r.CreateUserID, u.UserName AS CreateUserName
    FROM TP_PC_GMouldRecord r
    LEFT JOIN TP_PC_GroutingLine gl ON gl.GroutingLineID = r.GroutingLineID
    LEFT JOIN TP_MST_Goods g ON g.GoodsID = r.GoodsID
    LEFT JOIN TP_MST_Goods cg ON cg.GoodsID = r.ChangedGoodsID
    LEFT JOIN TP_MST_User u ON u.UserID = r.CreateUserID
   WHERE r.AccountID = AccountID
     AND (GroutingLineID IS NULL OR r.GroutingLineID = GroutingLineID)
     AND (GroutingLineDetailId IS NULL OR r.GroutingLineDetailID = GroutingLineDetailId)
     AND (TimeEnd IS NULL OR r.BeginDate <= to_date(TimeEnd, 'yyyy-mm-dd hh24:mi:ss'))
     AND (TimeStart IS NULL OR r.EndDate IS NULL OR r.EndDate >= to_date(TimeStart, 'yyyy-mm-dd hh24:mi:ss'))
   ORDER BY r.GroutingMouldCode, r.GMouldRecordID DESC;
END;
$$

-- 灌浆线配置界面[模具履历]: the moulds changed out of a line or of one position, whose use
-- overlaps the window
CREATE OR REPLACE PROCEDURE PRO_PC_GetMouldHistoryByMainId(
  GroutingLineID       IN NUMBER,
  GroutingLineDetailId IN NUMBER,
  AccountID            IN NUMBER,
  TimeStart            IN VARCHAR2,
  TimeEnd              IN VARCHAR2
) AS
BEGIN
  SELECT h.GMouldHistoryID, h.GroutingLineID, gl.GroutingLineCode, h.GroutingLineDetailID,
         h.GroutingMouldCode, h.MouldCode, h.GoodsID, g.GoodsCode, g.GoodsName, h.GroutingCount,
         h.BeginUsedDate, h.EndUsedDate, h.Remarks, h.CreateTime, h.CreateUserID,
         u.UserName AS CreateUserName
    FROM TP_PC_GMouldHistory h
    LEFT JOIN TP_PC_GroutingLine gl ON gl.GroutingLineID = h.GroutingLineID
    LEFT JOIN TP_MST_Goods g ON g.GoodsID = h.GoodsID
    LEFT JOIN TP_MST_User u ON u.UserID = h.CreateUserID
   WHERE h.AccountID = AccountID
     AND (GroutingLineID IS NULL OR h.GroutingLineID = GroutingLineID)
     AND (GroutingLineDetailId IS NULL OR h.GroutingLineDetailID = GroutingLineDetailId)
     AND (TimeEnd IS NULL OR h.BeginUsedDate <= to_date(TimeEnd, 'yyyy-mm-dd hh24:mi:ss'))
     AND (TimeStart IS NULL OR h.EndUsedDate IS NULL OR h.EndUsedDate >= to_date(TimeStart, 'yyyy-mm-dd hh24:mi:ss'))
   ORDER BY h.GroutingMouldCode, h.GMouldHistoryID DESC;
END;
$$
DELIMITER ;
