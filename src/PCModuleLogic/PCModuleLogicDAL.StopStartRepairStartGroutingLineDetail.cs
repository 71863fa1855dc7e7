/*
 * Changes the usage state of grouting line details in Oracle, with one transaction per call:
 * stopping details (status 1 to 0), restarting them (0 to 1), or switching them to repair (1 to
 * 2). Each method first checks the parent grouting line against the caller's LineOPTimeStamp. It
 * then walks the DataTable rows and checks each detail against its own OPTimeStamp and expected
 * GMouldStatus. Stop and repair open a TP_PC_GMouldRecord row per detail and store its ID in the
 * detail's LastGMouldRecordID, which start later reads to put an EndDate on that record. Any
 * timestamp or status mismatch rolls back the whole batch and returns CS_OPTIMESTAMPCHECK_ERROR;
 * otherwise the method returns the sum of affected rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Oracle.DataAccess.Client;
namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// 停用注浆机台更换记录
        /// <param name="dtGroutingLineDetail">注浆机台更换记录集合</param>
        /// <param name="user">操作人信息</param>
        /// </summary>
        public static int StopGroutingLineDetail(DataTable dtGroutingLineDetail,SUserInfo user)
        {
            // Holds the running total of affected rows from every insert and update. For a table
            // of 3 rows that all succeed, each row adds 1 for the record insert and 1 for the
            // detail update, giving 6. On a conflict this total is replaced by the error constant.
            int result = 0;
            // Every statement below runs on this one transactional connection, so a single commit
            // or rollback covers the line check, all record inserts and all detail updates
            // together.
            IDBTransaction cnn = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                cnn.Connect();
                OracleParameter[] Parameters = null;
                StringBuilder sbSql = new StringBuilder();
                int groutingRecordID = 0;
                bool isSign = false;
                // An empty table skips the line check and the loop, commits nothing and returns 0.
                // Only the first row's GroutingLineID and LineOPTimeStamp are read, so every row
                // is expected to belong to that one line.
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    // This update changes only UpdateUserID. Its real job is the WHERE clause,
                    // which matches only if the line still carries the timestamp the caller read
                    // and is in GMouldStatus 1.
                    sbSql.Append("update TP_PC_GroutingLine set UpdateUserID=:UpdateUserID where GroutingLineID=:GroutingLineID" +
                               " and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32, dtGroutingLineDetail.Rows[0]["GroutingLineID"], ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[0]["LineOPTimeStamp"], ParameterDirection.Input),
                    };
                    int iResult1 = cnn.ExecuteNonQuery(sbSql.ToString(),Parameters);
                    // Zero rows means the line no longer has that timestamp or is not in status 1.
                    // Nothing has been written yet, so the rollback only ends the transaction.
                    if (iResult1 == 0)
                    {
                        cnn.Rollback();
                        cnn.Disconnect();
                        return result = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    }
                }
                for (int i = 0; i < dtGroutingLineDetail.Rows.Count; i++)
                {
                    sbSql.Clear();
                    // A fresh sequence value per row becomes both the new record's key and the
                    // detail's LastGMouldRecordID. StartGroutingLineDetail later reads that ID to
                    // close this record.
                    sbSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                    groutingRecordID = Convert.ToInt32(cnn.GetSqlResultToStr(sbSql.ToString(), null));
                    sbSql.Clear();
                    // The insert-select copies the line, detail, goods, mould codes and
                    // GroutingCount from the detail's current row, and BeginDate is today's date
                    // with the time cut off. If no detail has the given ID, nothing is inserted
                    // and the detail update below also matches no row, which counts as a conflict.
                    sbSql.Append("insert into TP_PC_GMouldRecord");
                    sbSql.Append("(GMouldRecordID,");
                    sbSql.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    sbSql.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    sbSql.Append("GMouldRecordType,BeginDate,");
                    sbSql.Append("Remarks,AccountID,CreateTime,");
                    sbSql.Append("CreateUserID,UpdateTime,UpdateUserID");
                    sbSql.Append(")");
                    sbSql.Append("select :GMouldRecordID,");
                    sbSql.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    sbSql.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    sbSql.Append(":GMouldRecordType,trunc(sysdate),");
                    sbSql.Append(":Remarks,:AccountID,sysdate,");
                    sbSql.Append(":CreateUserID,sysdate,:UpdateUserID");
                    sbSql.Append(" from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID ");
                    // GMouldRecordType 0 marks records opened by a stop; the repair path writes 1
                    // instead.
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":GMouldRecordType", OracleDbType.Int32, 0,ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"],ParameterDirection.Input),
                        new OracleParameter(":Remarks", OracleDbType.NVarchar2, dtGroutingLineDetail.Rows[i]["RecordRemarks"], ParameterDirection.Input),
                        new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                        new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GMouldRecordID", OracleDbType.Int32, groutingRecordID, ParameterDirection.Input),
                    };
                    // The insert's count is added before the detail is checked. A later conflict
                    // rolls the insert back and replaces result.
                    result = result + cnn.ExecuteNonQuery(sbSql.ToString(), Parameters);
                    sbSql.Clear();
                    // The status moves from 1 to 0 only when the row still has the caller's
                    // OPTimeStamp and is in status 1. EndUsedDate is set to today.
                    sbSql.Append("update TP_PC_GroutingLineDetail set GMouldStatus=0,LastGMouldRecordID=:LastGMouldRecordID, ");
                    sbSql.Append("UpdateUserID=:UpdateUserID,EndUsedDate=trunc(sysdate) where  GroutingLineDetailID=:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":LastGMouldRecordID", OracleDbType.Int32, groutingRecordID,ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"], ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[i]["OPTimeStamp"], ParameterDirection.Input),
                    };
                    int iResult = cnn.ExecuteNonQuery(sbSql.ToString(), Parameters);
                    // A zero count ends the loop at the first conflicting row, and later rows are
                    // not touched. Example: with 3 rows where the second fails, the rollback below
                    // undoes the first row's insert and update as well as the second row's insert.
                    if (iResult == 0)
                    {
                        isSign = true;
                        break;
                    }
                    result = result + iResult;
                }
                // Both branches disconnect here, so the finally block finds the connection no
                // longer open and does nothing more.
                if (isSign)
                {
                    result = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    cnn.Rollback();
                    cnn.Disconnect();
                    return result;
                }
                else
                {
                    cnn.Commit();
                    cnn.Disconnect();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Rollback runs only while the connection is open; if Connect itself threw, there
                // is nothing to undo. The exception is then rethrown to the caller.
                if (cnn.ConnState == ConnectionState.Open)
                {
                    cnn.Rollback();
                    cnn.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Covers any exit that still leaves the connection open. Paths that already
                // disconnected are skipped by the state check.
                if (cnn.ConnState == ConnectionState.Open)
                {
                    cnn.Disconnect();
                }
            }
        }

        /// <summary>
        /// 开始使用注浆机台更换记录
        /// <param name="dtGroutingLineDetail">注浆机台更换记录集合</param>
        /// <param name="user">操作人信息</param>
        /// </summary>
        public static int StartGroutingLineDetail(DataTable dtGroutingLineDetail, SUserInfo user)
        {
            // Counts rows as the stop method does: each successful row adds the record update
            // count plus 1 for the detail update.
            int result = 0;
            IDBTransaction cnn = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                cnn.Connect();
                OracleParameter[] Parameters = null;
                StringBuilder sbSql = new StringBuilder();
                bool isSign = false;
                // This is the same line check as in the stop method. The first row's line must
                // still match its LineOPTimeStamp and be in GMouldStatus 1, otherwise the
                // transaction is rolled back and the error constant is returned.
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    sbSql.Append("update TP_PC_GroutingLine set UpdateUserID=:UpdateUserID where GroutingLineID=:GroutingLineID" +
                               " and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32, dtGroutingLineDetail.Rows[0]["GroutingLineID"], ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[0]["LineOPTimeStamp"], ParameterDirection.Input),
                    };
                    int iResult1 = cnn.ExecuteNonQuery(sbSql.ToString(), Parameters);
                    if (iResult1 == 0)
                    {
                        cnn.Rollback();
                        cnn.Disconnect();
                        return result = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    }
                }
                for (int i = 0; i < dtGroutingLineDetail.Rows.Count; i++)
                {
                    sbSql.Clear();
                    // nvl turns a missing LastGMouldRecordID into 0, so a detail with no earlier
                    // record yields 0 rather than DBNull, and the Convert.ToInt32 call below does
                    // not fail on it.
                    sbSql.Append("select nvl(LastGMouldRecordID,0) as LastGMouldRecordID  from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID");
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"],ParameterDirection.Input),
                    };
                    DataSet ds = cnn.GetSqlResultToDs(sbSql.ToString(), Parameters);
                    int? LastGMouldRecordID=null;
                    // If no detail row has the given ID, the query returns no rows and
                    // LastGMouldRecordID stays null.
                    if (ds != null && ds.Tables[0].Rows.Count > 0)
                    {
                        LastGMouldRecordID = Convert.ToInt32(ds.Tables[0].Rows[0]["LastGMouldRecordID"]);
                    }
                    //更新记录
                    sbSql.Clear();
                    // Closes the record opened by the stop or repair path: EndDate becomes today
                    // and Remarks is replaced with this row's RecordRemarks. This update has no
                    // status or timestamp condition, so its count (1 or 0) is added without
                    // stopping the loop.
                    sbSql.Append("Update TP_PC_GMouldRecord set EndDate=trunc(sysdate),Remarks=:Remarks,UpdateUserID=:UpdateUserID where GMouldRecordID=:GMouldRecordID");
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":Remarks", OracleDbType.NVarchar2, dtGroutingLineDetail.Rows[i]["RecordRemarks"], ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GMouldRecordID", OracleDbType.Int32, LastGMouldRecordID, ParameterDirection.Input),
                    };
                    result = result + cnn.ExecuteNonQuery(sbSql.ToString(), Parameters);
                    sbSql.Clear();
                    // Restores the detail to status 1 and clears EndUsedDate. The GMouldStatus=0
                    // condition means only a stopped detail with the caller's timestamp matches,
                    // so a detail in status 1 or 2 counts as a conflict.
                    sbSql.Append("update TP_PC_GroutingLineDetail set GMouldStatus=1,EndUsedDate=null,");
                    sbSql.Append("UpdateUserID=:UpdateUserID where  GroutingLineDetailID=:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp and GMouldStatus=0");
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"], ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[i]["OPTimeStamp"], ParameterDirection.Input),
                    };
                    int iResult = cnn.ExecuteNonQuery(sbSql.ToString(), Parameters);
                    // The first conflict ends the loop. The rollback below also undoes the record
                    // updates already made for earlier rows and for this one.
                    if (iResult == 0)
                    {
                        isSign = true;
                        break;
                    }
                    result = result + iResult;
                }
                // Either outcome disconnects here, leaving nothing for the finally block to close.
                if (isSign)
                {
                    result = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    cnn.Rollback();
                    cnn.Disconnect();
                    return result;
                }
                else
                {
                    cnn.Commit();
                    cnn.Disconnect();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Undoes any partial record and detail updates before the exception is rethrown.
                if (cnn.ConnState == ConnectionState.Open)
                {
                    cnn.Rollback();
                    cnn.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Disconnects only if an earlier path left the connection open.
                if (cnn.ConnState == ConnectionState.Open)
                {
                    cnn.Disconnect();
                }
            }
        }

        /// <summary>
        /// 维修时更换注浆机台
        /// </summary>
        /// <param name="dtGroutingLineDetail"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static int RepairStartGroutingLineDetail(DataTable dtGroutingLineDetail, SUserInfo user)
        {
            // Unlike the other two methods, result here also includes the mould history insert and
            // mould update counts, but only for rows that carry a non-empty MouldID not yet seen
            // in this call.
            int result = 0;
            IDBTransaction cnn = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                cnn.Connect();
                OracleParameter[] Parameters = null;
                StringBuilder sbSql = new StringBuilder();
                int groutingRecordID = 0;
                bool isSign = false;
                // This is the same line check as in the other two methods: the first row's line
                // must match LineOPTimeStamp and be in GMouldStatus 1.
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    sbSql.Append("update TP_PC_GroutingLine set UpdateUserID=:UpdateUserID where GroutingLineID=:GroutingLineID" +
                               " and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32, dtGroutingLineDetail.Rows[0]["GroutingLineID"], ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[0]["LineOPTimeStamp"], ParameterDirection.Input),
                    };
                    int iResult1 = cnn.ExecuteNonQuery(sbSql.ToString(), Parameters);
                    if (iResult1 == 0)
                    {
                        cnn.Rollback();
                        cnn.Disconnect();
                        return result = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    }
                }                
                // Holds the mould IDs already handled in this call, so a mould shared by several
                // detail rows gets only one history row and one update.
                List<int> mouldList = new List<int>();
                for (int i = 0; i < dtGroutingLineDetail.Rows.Count; i++)
                {
                    sbSql.Clear();
                    // The new record ID becomes the record's key and the detail's
                    // LastGMouldRecordID, which StartGroutingLineDetail reads when closing the
                    // record.
                    sbSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                    groutingRecordID = Convert.ToInt32(cnn.GetSqlResultToStr(sbSql.ToString(), null));
                    sbSql.Clear();
                    sbSql.Append("insert into TP_PC_GMouldRecord");
                    sbSql.Append("(GMouldRecordID,");
                    sbSql.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    sbSql.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    sbSql.Append("GMouldRecordType,BeginDate,");
                    sbSql.Append("Remarks,AccountID,CreateTime,");
                    sbSql.Append("CreateUserID,UpdateTime,UpdateUserID");
                    sbSql.Append(")");
                    sbSql.Append("select :GMouldRecordID,");
                    sbSql.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    sbSql.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    sbSql.Append(":GMouldRecordType,trunc(sysdate),");
                    sbSql.Append(":Remarks,:AccountID,sysdate,");
                    sbSql.Append(":CreateUserID,sysdate,:UpdateUserID");
                    sbSql.Append(" from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID ");
                    // GMouldRecordType 1 marks a repair record, versus 0 for a stop; the rest of
                    // the insert matches StopGroutingLineDetail.
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":GMouldRecordType", OracleDbType.Int32, 1,ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"],ParameterDirection.Input),
                        new OracleParameter(":Remarks", OracleDbType.NVarchar2, dtGroutingLineDetail.Rows[i]["RecordRemarks"], ParameterDirection.Input),
                        new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                        new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GMouldRecordID", OracleDbType.Int32, groutingRecordID, ParameterDirection.Input),
                    };
                    result = result + cnn.ExecuteNonQuery(sbSql.ToString(), Parameters);
                    sbSql.Clear();
                    // Moves the status from 1 to 2 and keeps EndUsedDate null.
                    // StartGroutingLineDetail requires status 0, so a detail in status 2 does not
                    // match there and is reported as a conflict.
                    sbSql.Append("update TP_PC_GroutingLineDetail set GMouldStatus=2,LastGMouldRecordID=:LastGMouldRecordID, ");
                    sbSql.Append("UpdateUserID=:UpdateUserID,EndUsedDate=null where  GroutingLineDetailID=:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":LastGMouldRecordID", OracleDbType.Int32, groutingRecordID,ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"], ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[i]["OPTimeStamp"], ParameterDirection.Input),
                    };
                    int iResult = cnn.ExecuteNonQuery(sbSql.ToString(), Parameters);
                    // A conflict breaks out before any mould handling for this row, so no history
                    // row is written for it.
                    if (iResult == 0)
                    {
                        isSign = true;
                        break;
                    }
                    result = result + iResult;

                    //更换模具，将模具标记为维修
                    if (Convert.ToString(dtGroutingLineDetail.Rows[i]["MouldID"]) == "") continue;

                    int mouldID = Convert.ToInt32(dtGroutingLineDetail.Rows[i]["MouldID"]);

                    // Example: rows with MouldID 5, 5 and empty produce one history insert and one
                    // update for mould 5. The second 5 and the empty row are skipped.
                    if (mouldList.Contains(mouldID)) continue;

                    mouldList.Add(mouldID);                    
                    // The history ID comes from its own sequence. It is used both as the key of
                    // the history row and as the mould's lastchangehistoryid below.
                    int changeID = Convert.ToInt32(cnn.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual ", null));

                    // Copies barcode, goods, detail link and groutingnum from the mould row.
                    // MOULDSTATUS and MOULDSTATUSAFTER both take the current mouldstatus, so this
                    // entry records no status change; OPERATIONTYPE is fixed at -3 and CHANGEFLAG
                    // at '0'.
                    string strAddDao = @"INSERT INTO tp_pc_mouldchangehistory
  (CHANGEID
  ,MOULDID
  ,MOULDCODE
  ,MOULDBARCODE
  ,GOODSID
  ,GOODSCODE
  ,OPERATIONTYPE
  ,GroutingLineDetailID
  ,MOULDSTATUS
  ,MOULDSTATUSAFTER
  ,GROUTINGNUM
  ,REMARKS
  ,CHANGEFLAG
  ,ACCOUNTID
  ,CREATEUSERID)
  SELECT :changeID
        ,:mouldid
        ,:MOULDCODE
        ,m.mouldbarcode
        ,m.goodsid
        ,m.goodscode
        ,-3 OPERATIONTYPE
        ,m.GroutingLineDetailID
        ,m.mouldstatus
        ,m.mouldstatus
        ,m.groutingnum
        ,:REMARKS
        ,'0' CHANGEFLAG
        ,:ACCOUNTID
        ,:USERID
    FROM tp_pc_mould m
   WHERE m.mouldid = :mouldid";

                    // MOULDCODE comes from the input row, while the barcode, goods and counts are
                    // read from tp_pc_mould.
                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":changeID",  OracleDbType.Int32, changeID,ParameterDirection.Input),
                        new OracleParameter(":MouldID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["MouldID"], ParameterDirection.Input),
                         new OracleParameter(":MOULDCODE", OracleDbType.Varchar2,  dtGroutingLineDetail.Rows[i]["MOULDCODE"], ParameterDirection.Input),
                        new OracleParameter(":REMARKS", OracleDbType.NVarchar2, dtGroutingLineDetail.Rows[i]["RecordRemarks"], ParameterDirection.Input),
                        new OracleParameter(":ACCOUNTID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                        new OracleParameter(":USERID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                    };

                    // If no mould has that ID, the insert adds 0 rows, which only affects result
                    // and does not abort.
                    result = result + cnn.ExecuteNonQuery(strAddDao, Parameters);

                    // Sets RepairFlag without touching mouldstatus and links the mould to the
                    // history row just written.
                    strAddDao = @"UPDATE tp_pc_mould m
   SET m.RepairFlag      = '1'
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
 WHERE m.mouldid = :mouldid";

                    Parameters = new OracleParameter[]
                    {
                        new OracleParameter(":changeid",  OracleDbType.Int32, changeID,ParameterDirection.Input),
                         new OracleParameter(":userid",  OracleDbType.Int32, user.UserID,ParameterDirection.Input),
                        new OracleParameter(":mouldid", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["MouldID"], ParameterDirection.Input),
                    };

                    // The mould update's count is added even when it matches no row.
                    result = result + cnn.ExecuteNonQuery(strAddDao, Parameters);

                }
                // Any detail conflict rolls back every record, detail, history and mould change
                // made in this call.
                if (isSign)
                {
                    result = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    cnn.Rollback();
                    cnn.Disconnect();
                    return result;
                }
                else
                {
                    cnn.Commit();
                    cnn.Disconnect();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // The rollback also discards mould history rows and repair flags written before
                // the exception.
                if (cnn.ConnState == ConnectionState.Open)
                {
                    cnn.Rollback();
                    cnn.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Closes the connection only if an earlier path left it open.
                if (cnn.ConnState == ConnectionState.Open)
                {
                    cnn.Disconnect();
                }
            }
        }
    }
}
