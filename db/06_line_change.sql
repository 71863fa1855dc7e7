-- 换线(变产)情况记录查询 (the line-change report). MariaDB, sql_mode=ORACLE.
-- A product change is a TP_PC_GMouldRecord of type 5 (变产, one position) or 6 (整线变产).
-- Goods before/after: the record's own GoodsID/ChangedGoodsID where it names them (a position's record),
-- else, for a whole-line record of UpdateAllLineStart/EndGroutingLineDetail: before = the positions it
-- took off (LastGMouldRecordID, GMouldStatus 4); after = the positions of the line written since it ended
-- (CreateTime from its UpdateTime on, LastGMouldRecordID not older) that it did not take off, less those
-- put on later by a position's change (a record's ChangedDetailID) or by a later whole-line change.

DELIMITER $$
-- 查询换线情况: a null parameter does not filter; Out_Result is the result set
CREATE OR REPLACE PROCEDURE PRO_RPT_GetLineChange(
  In_AccountID        IN NUMBER,
  In_BuildingNo       IN VARCHAR2,
  In_FloorNo          IN VARCHAR2,
  In_GroutingLineNo   IN VARCHAR2,
  In_GroutingLineCode IN VARCHAR2,
  In_BeginDate        IN DATE,
  In_EndDate          IN DATE,
  In_GoodsCodeB       IN VARCHAR2,
  In_GoodsCodeA       IN VARCHAR2
) AS
BEGIN
  SELECT * FROM (
    SELECT gl.BuildingNo, gl.FloorNo, gl.GroutingLineNo, gl.GroutingLineCode, gl.GroutingLineName,
           r.GMouldRecordID, r.GMouldRecordType, r.GroutingMouldCode, r.BeginDate, r.EndDate, r.Remarks,
           nvl(gb.GoodsCode, (SELECT GROUP_CONCAT(DISTINCT g.GoodsCode ORDER BY g.GoodsCode)
                                FROM TP_PC_GroutingLineDetail d JOIN TP_MST_Goods g ON g.GoodsID = d.GoodsID
                               WHERE d.LastGMouldRecordID = r.GMouldRecordID AND d.GMouldStatus = 4)) AS GoodsCodeB,
           nvl(ga.GoodsCode, (SELECT GROUP_CONCAT(DISTINCT g.GoodsCode ORDER BY g.GoodsCode)
                                FROM TP_PC_GroutingLineDetail d JOIN TP_MST_Goods g ON g.GoodsID = d.GoodsID
                               WHERE d.GroutingLineID = r.GroutingLineID AND r.EndDate IS NOT NULL AND d.CreateTime >= r.UpdateTime
                                 AND d.LastGMouldRecordID >= r.GMouldRecordID AND NOT (d.LastGMouldRecordID = r.GMouldRecordID AND d.GMouldStatus = 4)
                                 AND NOT EXISTS (SELECT 1 FROM TP_PC_GMouldRecord x
                                                  WHERE x.GroutingLineID = r.GroutingLineID AND x.GMouldRecordID > r.GMouldRecordID
                                                    AND (x.ChangedDetailID = d.GroutingLineDetailID
                                                         OR x.GroutingLineDetailID IS NULL AND d.CreateTime >= x.UpdateTime AND d.LastGMouldRecordID >= x.GMouldRecordID
                                                            AND NOT (d.LastGMouldRecordID = x.GMouldRecordID AND d.GMouldStatus = 4))))) AS GoodsCodeA
      FROM TP_PC_GMouldRecord r
      JOIN TP_PC_GroutingLine gl ON gl.GroutingLineID = r.GroutingLineID
      LEFT JOIN TP_MST_Goods gb ON gb.GoodsID = r.GoodsID
      LEFT JOIN TP_MST_Goods ga ON ga.GoodsID = r.ChangedGoodsID
     WHERE r.AccountID = In_AccountID
       AND r.GMouldRecordType IN (5, 6)
       AND (In_BuildingNo IS NULL OR gl.BuildingNo = In_BuildingNo)
       AND (In_FloorNo IS NULL OR gl.FloorNo = In_FloorNo)
       AND (In_GroutingLineNo IS NULL OR gl.GroutingLineNo = In_GroutingLineNo)
       AND (In_GroutingLineCode IS NULL OR instr(gl.GroutingLineCode, In_GroutingLineCode) > 0)
       AND (In_BeginDate IS NULL OR r.BeginDate >= trunc(In_BeginDate))
       AND (In_EndDate IS NULL OR r.BeginDate <= In_EndDate)
  ) t
   WHERE (In_GoodsCodeB IS NULL OR instr(t.GoodsCodeB, In_GoodsCodeB) > 0)
     AND (In_GoodsCodeA IS NULL OR instr(t.GoodsCodeA, In_GoodsCodeA) > 0)
   ORDER BY t.GroutingLineCode, t.GMouldRecordID;
END;
$$
DELIMITER ;
