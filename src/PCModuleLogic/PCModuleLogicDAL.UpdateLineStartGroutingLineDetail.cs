/*
 * Within one Oracle transaction, closes out a set of grouting line detail rows and their moulds.
 * First it checks the parent grouting line's timestamp. Then, for each detail row, it writes a
 * mould record of type 5 and sets the detail to status 4. Where a mould is attached, it also
 * unbinds the mould's output numbers, logs a change history row and moves the mould to the status
 * given in the row. Every guarded update that matches no row makes the whole batch roll back with
 * CS_OPTIMESTAMPCHECK_ERROR. Otherwise the work is committed and the sum of affected rows from the
 * per-row statements is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using System.Data;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Service.DataModels;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// 更新注浆线批准记录
        /// </summary>
        /// <param name="dtGroutingLineDetail"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static int UpdateLineStartGroutingLineDetail(DataTable dtGroutingLineDetail, SUserInfo user)
        {
            // Holds the running total of affected rows, or is replaced by the timestamp error code
            // when a concurrency check fails.
            int result = 0;
            // The transaction object is only created here; no statement can run until Connect
            // opens it.
            IDBTransaction transaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                transaction.Connect();
                OracleParameter[] Params = null;
                System.Text.StringBuilder myBuilder = new System.Text.StringBuilder();
                int GMouldRecordID = 0;
                // Set when a detail row fails its timestamp check, so the loop can stop and the
                // code after it rolls back instead of committing.
                bool dataChanged = false;
                //注浆线申请记录   
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    // The update serves as an optimistic lock on the line. It matches only while
                    // the line still carries the timestamp the caller read and is in status 1.
                    // Only the first row supplies the line ID and timestamp, so the check covers
                    // that row's line. With an empty table this whole block is skipped, the loop
                    // does nothing, and an empty commit returns 0.
                    myBuilder.Append("update TP_PC_GroutingLine set UpdateUserID=:UpdateUserID where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    Params = new OracleParameter[]
                    {
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32, dtGroutingLineDetail.Rows[0]["GroutingLineID"], ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[0]["LineOPTimeStamp"], ParameterDirection.Input),
                    };
                    // This count is not added to result, so the returned total reflects only the
                    // per-row statements.
                    int count = transaction.ExecuteNonQuery(myBuilder.ToString(), Params);
                    // Zero rows means the line was changed by someone else or is no longer in
                    // status 1. Nothing has been written yet, but the transaction is still rolled
                    // back and closed before the early return.
                    if (count == 0)
                    {
                        transaction.Rollback();
                        transaction.Disconnect();
                        result = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                        return result;
                    }
                }
                // Remembers moulds already handled, so that when several detail rows point at the
                // same mould, its history and status change are written once.
                List<int> mouldIdList = new List<int>();
                for (int i = 0; i < dtGroutingLineDetail.Rows.Count; i++)
                {
                    myBuilder.Clear();
                    myBuilder.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                    // The ID is drawn before the insert so that the same value can be stored both
                    // as the record key and as the detail's LastGMouldRecordID below.
                    GMouldRecordID = Convert.ToInt32(transaction.GetSqlResultToStr(myBuilder.ToString(), null));

                    myBuilder.Clear();
                    // An insert-select copies the line, goods, mould codes and grouting count from
                    // the current detail row. If that detail ID does not exist, it inserts
                    // nothing, and the guarded update below then fails and triggers the rollback.
                    myBuilder.Append("insert into TP_PC_GMouldRecord");
                    myBuilder.Append("(GMouldRecordID,");
                    myBuilder.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    myBuilder.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    myBuilder.Append("GMouldRecordType,BeginDate,");
                    myBuilder.Append("Remarks,AccountID,CreateTime,");
                    myBuilder.Append("CreateUserID,UpdateTime,UpdateUserID");
                    myBuilder.Append(")");
                    myBuilder.Append("select :GMouldRecordID,");
                    myBuilder.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    myBuilder.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    // BeginDate is today's date truncated to midnight, while CreateTime and
                    // UpdateTime keep the full sysdate.
                    myBuilder.Append(":GMouldRecordType,trunc(sysdate),");
                    myBuilder.Append(":Remarks,:AccountID,sysdate,");
                    myBuilder.Append(":CreateUserID,sysdate,:UpdateUserID");
                    myBuilder.Append(" from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID ");
                    Params = new OracleParameter[]
                    {
                        new OracleParameter(":GMouldRecordType", OracleDbType.Int32, 5, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"], ParameterDirection.Input),
                        new OracleParameter(":Remarks", OracleDbType.Varchar2, dtGroutingLineDetail.Rows[i]["RecordRemarks"], ParameterDirection.Input),
                        new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                        new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GMouldRecordID", OracleDbType.Int32, GMouldRecordID, ParameterDirection.Input),
                    };
                    // Adds 1 per inserted record, or 0 when the detail row was not found.
                    result += transaction.ExecuteNonQuery(myBuilder.ToString(), Params);

                    //注浆明细
                    myBuilder.Clear();
                    // Moves the detail to status 4, detaches it from its mould and output number,
                    // and stamps EndUsedDate with today's date. It is guarded by the row's own
                    // OPTimeStamp and status 1, like the line check above.
                    myBuilder.Append("update TP_PC_GroutingLineDetail set GMouldStatus=4,LastGMouldRecordID=:LastGMouldRecordID, MouldID = null,MouldOutputNo=null, ");
                    myBuilder.Append("UpdateUserID=:UpdateUserID,EndUsedDate=trunc(sysdate) where  GroutingLineDetailID=:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    Params = new OracleParameter[]
                    {
                        new OracleParameter(":LastGMouldRecordID", OracleDbType.Int32, GMouldRecordID, ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"], ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[i]["OPTimeStamp"], ParameterDirection.Input),
                    };
                    int count = transaction.ExecuteNonQuery(myBuilder.ToString(), Params);
                    if (count == 0)
                    {
                        // Leaving the loop here skips the remaining rows. The record already
                        // inserted for this row is undone by the rollback after the loop.
                        dataChanged = true;
                        break;
                    }
                    result += count;

                    // A DBNull or empty MouldID concatenates to an empty string, so rows without a
                    // mould stop after the detail update.
                    if (string.Concat(dtGroutingLineDetail.Rows[i]["MouldID"]) == "")
                    {
                        continue;
                    }

                    #region 模具处理
                    //模具处理

                    int mouldid = Convert.ToInt32(dtGroutingLineDetail.Rows[i]["MouldID"]);
                    // The mould ID comes from the caller's DataTable because the database column
                    // has just been cleared. A repeated mould skips all mould handling for the
                    // later rows.
                    if (mouldIdList.Contains(mouldid))
                    {
                        continue;
                    }
                    mouldIdList.Add(mouldid);

                    object mouldOutputNoObj = dtGroutingLineDetail.Rows[i]["MouldOutputNo"];
                    // Output numbers are unbound only when the row carries a value other than
                    // null, DBNull or "0".
                    if (mouldOutputNoObj != null && mouldOutputNoObj != DBNull.Value && string.Concat(mouldOutputNoObj) != "0")
                    {
                        #region 模具产量编号解绑
                        // This clears the detail link on every output row of the mould, not only
                        // the one named by MouldOutputNo.
                        string sql = @"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = null
 WHERE m.mouldid = :mouldid
";

                        OracleParameter[] parameters = new OracleParameter[]{
                        new OracleParameter(
                            ":mouldid",
                            OracleDbType.Int32,
                            mouldid,
                            ParameterDirection.Input)
                        };
                        result += transaction.ExecuteNonQuery(sql, parameters);
                        #endregion
                    }

                    #region 报废原因
                    // A separate sequence ID is used so that the same value can be both the
                    // history key and the mould's lastchangehistoryid in the update after the
                    // insert.
                    int changeID = Convert.ToInt32(transaction.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual ", null));
                    // This must run before the mould update below, because it reads the mould's
                    // current status and detail link as the "before" values. The decode maps the
                    // target status to an operation type. For example, status 3 gives
                    // OPERATIONTYPE 8 and CHANGEFLAG '0', while status 1 gives 7 and '1'. Any
                    // other status leaves both columns null.
                    string sql2 = @"INSERT INTO tp_pc_mouldchangehistory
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
  ,ScrapReason
  ,ScrapResponsibility
  ,ACCOUNTID
  ,CREATEUSERID)
  SELECT :changeID
        ,:MouldID
        ,:MOULDCODE
        ,m.mouldbarcode
        ,m.goodsid
        ,m.goodscode
        ,decode(:mouldstatus, 1, 7, 3, 8, 4, 9) OPERATIONTYPE
        ,m.GroutingLineDetailID
        ,m.mouldstatus
        ,:mouldstatus
        ,m.groutingnum
        ,:REMARKS
        ,decode(:mouldstatus, 1, '1', 3, '0', 4, '0') CHANGEFLAG
  ,:ScrapReason
  ,:ScrapResponsibility
        ,:ACCOUNTID
        ,:USERID
    FROM tp_pc_mould m
   WHERE m.mouldid = :MouldID";

                    // The new status, scrap reason and scrap responsibility come from the caller's
                    // row. MouldID and MOULDCODE are also taken from the row rather than from the
                    // mould table.
                    OracleParameter[] parameters2 = new OracleParameter[]{
                    new OracleParameter(
                            ":mouldstatus",
                            OracleDbType.Int32,
                            dtGroutingLineDetail.Rows[i]["mouldstatus"],
                            ParameterDirection.Input),                        
                    new OracleParameter(
                            ":ScrapReason",
                            OracleDbType.Int32,
                            dtGroutingLineDetail.Rows[i]["ScrapReason"],
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":ScrapResponsibility",
                            OracleDbType.Varchar2,
                            dtGroutingLineDetail.Rows[i]["ScrapResponsibility"],
                            ParameterDirection.Input),


                        new OracleParameter(
                            ":changeID",
                            OracleDbType.Int32,
                            changeID,
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":MouldID",
                            OracleDbType.Int32,
                            dtGroutingLineDetail.Rows[i]["MouldID"],
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":MOULDCODE",
                            OracleDbType.NVarchar2,
                            dtGroutingLineDetail.Rows[i]["MOULDCODE"],
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":REMARKS",
                            OracleDbType.Varchar2,
                            dtGroutingLineDetail.Rows[i]["RecordRemarks"],
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":ACCOUNTID",
                            OracleDbType.Int32,
                            user.AccountID,
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":USERID",
                            OracleDbType.Int32,
                            user.UserID,
                            ParameterDirection.Input)
                    };
                    // Adds 1 when the mould exists, since the insert-select finds at most one
                    // mould by ID.
                    result += transaction.ExecuteNonQuery(sql2, parameters2);

                    // Keeps the old status in premouldstatus, points the mould at the new history
                    // row, and clears its detail link. The scrap date, user and user code are
                    // filled only when the new status is 4 and are set to null otherwise. For
                    // example, status 4 stamps SYSDATE and the current user, while status 1 clears
                    // all three.
                    string sql3 = @"UPDATE tp_pc_mould m
   SET m.premouldstatus      = m.mouldstatus
      ,m.mouldstatus         = :mouldstatus
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
      ,m.GroutingLineDetailID = null
      ,m.scrapdate           = decode(:mouldstatus,4,SYSDATE, null)
      ,m.scrapuserid         = decode(:mouldstatus,4,:userid, null)
      ,m.scrapusercode       = decode(:mouldstatus,4,:usercode, null)
      ,m.ScrapReason = :ScrapReason
      ,m.ScrapResponsibility = :ScrapResponsibility
 WHERE m.mouldid = :mouldid";
                    OracleParameter[] parameters3 = new OracleParameter[]{
                        new OracleParameter(
                            ":mouldstatus",
                            OracleDbType.Int32,
                            dtGroutingLineDetail.Rows[i]["mouldstatus"],
                            ParameterDirection.Input),
                        new OracleParameter(
                            ":ScrapReason",
                            OracleDbType.Int32,
                            dtGroutingLineDetail.Rows[i]["ScrapReason"],
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":ScrapResponsibility",
                            OracleDbType.Varchar2,
                            dtGroutingLineDetail.Rows[i]["ScrapResponsibility"],
                            ParameterDirection.Input),


                        new OracleParameter(
                            ":changeid",
                            OracleDbType.Int32,
                            changeID,
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":userid",
                            OracleDbType.Int32,
                            user.UserID,
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":usercode",
                            OracleDbType.Varchar2,
                            user.UserCode,
                            ParameterDirection.Input),

                        new OracleParameter(
                            ":mouldid",
                            OracleDbType.Int32,
                            dtGroutingLineDetail.Rows[i]["MouldID"],
                            ParameterDirection.Input)
                    };
                    // This update is not guarded by a timestamp, so a zero count here does not
                    // trigger the concurrency error.
                    result += transaction.ExecuteNonQuery(sql3, parameters3);
                    #endregion
                    #endregion
                }
                // If any detail row failed its check, all inserts and updates from earlier rows
                // are discarded and the error code replaces the row total.
                if (dataChanged)
                {
                    result = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    transaction.Rollback();
                    transaction.Disconnect();
                }
                else
                {
                    // The commit happens only after every row passed its check, so the line,
                    // details, records, output numbers and moulds change together.
                    transaction.Commit();
                    transaction.Disconnect();
                }
            }
            catch (Exception ex) //回滚
            {
                // Rolls back only while the connection is still open, since an exception from
                // Connect itself leaves nothing to undo. The exception is then passed on to the
                // caller.
                if (transaction.ConnState == ConnectionState.Open)
                {
                    transaction.Rollback();
                    transaction.Disconnect();
                }
                throw ex;
            }
            finally //关闭连接
            {
                // Closes the connection on any path that left it open.
                if (transaction.ConnState == ConnectionState.Open)
                    transaction.Disconnect();
            }
            // Returns either the summed affected-row count or the timestamp error code.
            return result;
        }
    }
}
