/*
 * Two transactional Oracle operations over a DataTable of grouting line detail rows, each run
 * inside one IDBTransaction. Both first touch the parent TP_PC_GroutingLine row, using row 0's
 * GroutingLineID and LineOPTimeStamp, as an optimistic concurrency check. They then walk every
 * row, writing a TP_PC_GMouldRecord entry and moving the detail's GMouldStatus under its own
 * OPTimeStamp check. For each distinct MouldID they also add a tp_pc_mouldchangehistory entry and
 * update tp_pc_mould. Any failed timestamp check rolls back everything and returns
 * CS_OPTIMESTAMPCHECK_ERROR; otherwise the transaction commits and the summed affected-row count
 * is returned.
 */
using System;
using System.Text;
using System.Data;

using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
	#region  Public Class PCModuleLogicDAL, PC模块数据存取处理

	public partial class PCModuleLogicDAL
	{
        /// <summary>
        /// Reads GroutingLineID and LineOPTimeStamp from row 0, and GroutingLineDetailID,
        /// OPTimeStamp, RecordRemarks, MouldID and MOULDCODE from every row. It moves each detail
        /// from GMouldStatus 2 to 1, closes the detail's last mould record, and sets RepairFlag '0'
        /// on each distinct mould. It returns the total rows affected, or CS_OPTIMESTAMPCHECK_ERROR
        /// on a concurrency conflict.
        /// </summary>
        public static int RepairEndGroutingLineDetail(DataTable dtGroutingLineDetail, Service.DataModels.SUserInfo user)
        {
            // One parameter array and one StringBuilder are reused by every statement below, so
            // each step clears and rebuilds them before executing.
            Oracle.DataAccess.Client.OracleParameter[] param = null;
            StringBuilder strbSql = new StringBuilder();

            int iRow = 0;
            // The transaction object is only created here; nothing touches the database until
            // Connect is called inside the try.
            IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {
                dbTran.Connect();

                bool isError = false;
                // With an empty table the line check and the loop are both skipped, so the method
                // commits an empty transaction and returns 0.
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    // UpdateUserID is the only column changed; the real purpose is the WHERE
                    // clause, which matches only if the line's OPTimeStamp is unchanged and its
                    // GMouldStatus is 1. In Oracle the update also locks the line row until commit
                    // or rollback.
                    strbSql.Append("update TP_PC_GroutingLine set UpdateUserID=:UpdateUserID where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    param = new OracleParameter[]{   
                       new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID ,ParameterDirection.Input),
                       new OracleParameter(":GroutingLineID",OracleDbType.Int32,dtGroutingLineDetail.Rows[0]["GroutingLineID"] ,ParameterDirection.Input),
                       new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,dtGroutingLineDetail.Rows[0]["LineOPTimeStamp"] ,ParameterDirection.Input)
                    };
                    int lineRow = dbTran.ExecuteNonQuery(strbSql.ToString(), param);
                    // Zero rows means the line was changed by someone else since it was read, or
                    // its status is not 1; nothing has been written yet, so the rollback only
                    // releases the transaction.
                    if (lineRow == 0)
                    {
                        dbTran.Rollback();
                        dbTran.Disconnect();
                        // The error code is returned in place of a row count, so callers must
                        // compare against CS_OPTIMESTAMPCHECK_ERROR before treating the result as
                        // a count.
                        return iRow = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    }
                }

                #region 修复结袖
                // Holds the MouldIDs already handled in this call, so several detail rows that
                // point at the same mould produce only one history entry and one mould update.
                System.Collections.Generic.List<int> mouldIDLst = new System.Collections.Generic.List<int>();
                for (int i = 0; i < dtGroutingLineDetail.Rows.Count; i++)
                {
                    strbSql.Clear();
                    // nvl turns a missing LastGMouldRecordID into 0, so the conversion below never
                    // sees DBNull.
                    strbSql.Append("select nvl(LastGMouldRecordID,0) as LastGMouldRecordID "
                                    + " from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID");

                    param = new OracleParameter[]{   
                      new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"] ,ParameterDirection.Input)
                    };

                    DataSet dsTemp = dbTran.GetSqlResultToDs(strbSql.ToString(), param);
                    int? GMouldRecordID = null;
                    // If the detail row is not found, GMouldRecordID stays null and the update
                    // below matches no record, because "= null" is never true in SQL.
                    if (dsTemp != null && dsTemp.Tables[0].Rows.Count > 0)
                    {
                        GMouldRecordID = Convert.ToInt32(dsTemp.Tables[0].Rows[0]["LastGMouldRecordID"]);
                    }

                    //模结记录-下模记录
                    strbSql.Clear();
                    // EndDate is truncated to the current day, and Remarks is overwritten with the
                    // row's RecordRemarks rather than appended.
                    strbSql.Append("Update TP_PC_GMouldRecord set EndDate=trunc(sysdate),Remarks=:Remarks,UpdateUserID=:UpdateUserID where GMouldRecordID=:GMouldRecordID");
                    param = new OracleParameter[]{   
                      new OracleParameter(":Remarks",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["RecordRemarks"] ,ParameterDirection.Input),
                         new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID ,ParameterDirection.Input),
                      new OracleParameter(":GMouldRecordID",OracleDbType.Int32,GMouldRecordID ,ParameterDirection.Input),
                    };
                    // A zero count here is not treated as an error; only the detail update below
                    // decides whether the call fails.
                    iRow += dbTran.ExecuteNonQuery(strbSql.ToString(), param);
                    strbSql.Clear();
                    strbSql.Append("update TP_PC_GroutingLineDetail set GMouldStatus=1,");
                    // The status condition makes a detail that is not currently in GMouldStatus 2
                    // count as a conflict, just like a stale OPTimeStamp.
                    strbSql.Append("UpdateUserID=:UpdateUserID where  GroutingLineDetailID=:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp and GMouldStatus=2");
                    param = new OracleParameter[]{   
                      new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID ,ParameterDirection.Input),
                      new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"] ,ParameterDirection.Input),
                      new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,dtGroutingLineDetail.Rows[i]["OPTimeStamp"] ,ParameterDirection.Input)
                    };
                    int idetailRow = dbTran.ExecuteNonQuery(strbSql.ToString(), param);
                    if (idetailRow == 0)
                    {
                        isError = true;
                        // Leaving the loop skips the remaining rows; the rollback after the loop
                        // also undoes the record update already made for this row and everything
                        // done for earlier rows.
                        break;
                    }
                    iRow += idetailRow;

                    // DBNull.ToString() returns an empty string, so rows without a mould skip all
                    // mould steps but still count as successful.
                    if (dtGroutingLineDetail.Rows[i]["MouldID"].ToString() == "") continue;
                    int mouldID = Convert.ToInt32(dtGroutingLineDetail.Rows[i]["MouldID"]);
                    //判断同修膜种类身膜没有添加多条记录
                    if (mouldIDLst.Contains(mouldID)) continue;
                    mouldIDLst.Add(mouldID);

                    //塑胶身模台账-胶股记录
                    int iMouldChangeHistory = Convert.ToInt32(dbTran.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual ", null));
                    strbSql.Clear();
                    // INSERT … SELECT copies the barcode, goods and status data from tp_pc_mould.
                    // MOULDSTATUS and MOULDSTATUSAFTER are both the current status, because this
                    // operation does not change it. If the mould id does not exist, no row is
                    // inserted and no error is raised.
                    strbSql.Append(@"INSERT INTO tp_pc_mouldchangehistory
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
        ,-4 OPERATIONTYPE
        ,m.GroutingLineDetailID
        ,m.mouldstatus
        ,m.mouldstatus
        ,m.groutingnum
        ,:REMARKS
        ,'0' CHANGEFLAG
        ,:ACCOUNTID
        ,:USERID
    FROM tp_pc_mould m
   WHERE m.mouldid = :mouldid");
                    param = new OracleParameter[]
                    {
                        new OracleParameter(":changeID",OracleDbType.Int32,iMouldChangeHistory,ParameterDirection.Input),
                        new OracleParameter(":MouldID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldID"] ,ParameterDirection.Input),
						new OracleParameter(":MOULDCODE",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[i]["MOULDCODE"] ,ParameterDirection.Input),
						new OracleParameter(":REMARKS",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["RecordRemarks"] ,ParameterDirection.Input),
                        new OracleParameter(":ACCOUNTID",OracleDbType.Int32,user.AccountID ,ParameterDirection.Input),
                        new OracleParameter(":USERID",OracleDbType.Int32,user.UserID ,ParameterDirection.Input)
                    };
                    iRow += dbTran.ExecuteNonQuery(strbSql.ToString(), param);

                    strbSql.Clear();
					// Clears the mould's RepairFlag and points it at the history entry just
					// created; the mould status itself is left unchanged.
					strbSql.Append(@"UPDATE tp_pc_mould m
   SET m.RepairFlag      = '0'
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
 WHERE m.mouldid = :mouldid");
                    param = new OracleParameter[]
                    {
                        new OracleParameter(":changeid",OracleDbType.Int32,iMouldChangeHistory,ParameterDirection.Input),
                        new OracleParameter(":userid",OracleDbType.Int32,user.UserID ,ParameterDirection.Input),
                        new OracleParameter(":mouldid",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldID"] ,ParameterDirection.Input)
                    };
                    iRow += dbTran.ExecuteNonQuery(strbSql.ToString(), param);  
                }

                // isError is set only by a failed detail update; other statements returning zero
                // rows still reach the commit.
                if (isError)
                {
                    // The accumulated count is discarded and replaced by the error code before
                    // rolling back.
                    iRow = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                else
                {
                    dbTran.Commit();
                    dbTran.Disconnect();
                }
                #endregion 修复结袖
            }
            catch (Exception ex)
            {
                // The check avoids calling Rollback on a connection that was never opened, for
                // example when Connect itself threw.
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Covers exit paths where the connection is still open, such as the early return
                // after the line check.
                if (dbTran.ConnState == ConnectionState.Open) dbTran.Disconnect();
            }

            return iRow;
        }
        /// <summary>
        /// 改模开始
        /// </summary>
        public static int ChangeGMouldStartGroutingLineDetail(DataTable dtGroutingLineDetail, Service.DataModels.SUserInfo user)
        {
            Oracle.DataAccess.Client.OracleParameter[] param = null;
            StringBuilder strbSql = new StringBuilder();

            int iRow = 0;
            IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {
                dbTran.Connect();
                // Overwritten on every row with a new sequence value; each detail gets its own
                // record id.
                int GMouldRecordID = 0;

                bool isError = false;
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    // This is the same optimistic check on the parent line as in the repair
                    // method: a stale LineOPTimeStamp or a line GMouldStatus other than 1 aborts
                    // before anything is written.
                    strbSql.Append("update TP_PC_GroutingLine set UpdateUserID=:UpdateUserID where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    param = new OracleParameter[]{   
                       new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID ,ParameterDirection.Input),
                       new OracleParameter(":GroutingLineID",OracleDbType.Int32,dtGroutingLineDetail.Rows[0]["GroutingLineID"] ,ParameterDirection.Input),
                       new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,dtGroutingLineDetail.Rows[0]["LineOPTimeStamp"] ,ParameterDirection.Input)
                    };
                    int lineRow = dbTran.ExecuteNonQuery(strbSql.ToString(), param);
                    if (lineRow == 0)
                    {
                        dbTran.Rollback();
                        dbTran.Disconnect();
                        return iRow = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    }
                }

                #region 改模
                // Deduplicates mould work across rows that share a MouldID, as in the repair
                // method.
                System.Collections.Generic.List<int> mouldIDLst = new System.Collections.Generic.List<int>();
                for (int i = 0; i < dtGroutingLineDetail.Rows.Count; i++)
                {
                    //取序列模结ID
                    strbSql.Clear();
                    strbSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                    // The new id is used twice: as the primary key of the inserted record and as
                    // the detail's LastGMouldRecordID below.
                    GMouldRecordID = Convert.ToInt32(dbTran.GetSqlResultToStr(strbSql.ToString(), null));

                    //模结记录-下模记录
                    strbSql.Clear();
                    // INSERT … SELECT copies the line, goods, mould code and grouting count
                    // straight from the current detail row in the database. BeginDate is the day,
                    // and CreateTime/UpdateTime the full timestamp. This must run before the
                    // detail update, which clears MouldID.
                    strbSql.Append("insert into TP_PC_GMouldRecord");
                    strbSql.Append("(GMouldRecordID,");
                    strbSql.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    strbSql.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    strbSql.Append("GMouldRecordType,BeginDate,");
                    strbSql.Append("Remarks,AccountID,CreateTime,");
                    strbSql.Append("CreateUserID,UpdateTime,UpdateUserID");
                    strbSql.Append(")");
                    strbSql.Append("select :GMouldRecordID,");
                    strbSql.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    strbSql.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    strbSql.Append(":GMouldRecordType,trunc(sysdate),");
                    strbSql.Append(":Remarks,:AccountID,sysdate,");
                    strbSql.Append(":CreateUserID,sysdate,:UpdateUserID");
                    strbSql.Append(" from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID ");
                    param = new OracleParameter[]{  
                      new OracleParameter(":GMouldRecordType",OracleDbType.Int32,Constant.GMouldRecordType.MouldChange,ParameterDirection.Input),
                      new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"] ,ParameterDirection.Input),
                       new OracleParameter(":Remarks",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["RecordRemarks"] ,ParameterDirection.Input),
                        new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID ,ParameterDirection.Input),
                        new OracleParameter(":CreateUserID",OracleDbType.Int32,user.UserID ,ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID ,ParameterDirection.Input),
                      new OracleParameter(":GMouldRecordID",OracleDbType.Int32,GMouldRecordID ,ParameterDirection.Input)
                    };
                    iRow += dbTran.ExecuteNonQuery(strbSql.ToString(), param);

                    strbSql.Clear();
                    // Clears MouldID and MouldOutputNo on the detail and stamps EndUsedDate. The
                    // mould steps below still work because they read MouldID and MouldOutputNo
                    // from the DataTable row, not from the database.
                    strbSql.Append("update TP_PC_GroutingLineDetail set GMouldStatus=3,LastGMouldRecordID=:LastGMouldRecordID, MouldID = null,MouldOutputNo=null, ");
                    strbSql.Append("UpdateUserID=:UpdateUserID,EndUsedDate=trunc(sysdate) where  GroutingLineDetailID=:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    param = new OracleParameter[]{
                      new OracleParameter(":LastGMouldRecordID",OracleDbType.Int32,GMouldRecordID ,ParameterDirection.Input),
                      new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID ,ParameterDirection.Input),
                      new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"] ,ParameterDirection.Input),
                      new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,dtGroutingLineDetail.Rows[i]["OPTimeStamp"] ,ParameterDirection.Input)
                    };
                    int idetailRow = dbTran.ExecuteNonQuery(strbSql.ToString(), param);
                    // A stale OPTimeStamp or a detail not in status 1 aborts the whole call; the
                    // record already inserted for this row is undone by the later rollback.
                    if (idetailRow == 0)
                    {
                        isError = true;
                        break;
                    }
                    iRow += idetailRow;

                    // Rows whose MouldID is DBNull or empty skip all mould and output updates.
                    if (dtGroutingLineDetail.Rows[i]["MouldID"].ToString() == "") continue;
                    int mouldID = Convert.ToInt32(dtGroutingLineDetail.Rows[i]["MouldID"]);
                    //判断同报废胶种身膜没有添加多条记录
                    if (mouldIDLst.Contains(mouldID)) continue;
                    mouldIDLst.Add(mouldID);

                    //改模-改模
                    object mouldOutputNo = dtGroutingLineDetail.Rows[i]["MouldOutputNo"];
                    // MouldOutputNo values of null, DBNull or "0" mean no output link, so the
                    // tp_pc_mouldoutput update runs only when a real output number was supplied.
                    if (mouldOutputNo != null && mouldOutputNo != DBNull.Value && mouldOutputNo.ToString() != "0")
                    {
                        strbSql.Clear();
                        // Detaches every output row of this mould from its detail, matched by
                        // mouldid rather than by output number.
                        strbSql.Append(@"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = null
 WHERE m.mouldid = :mouldid
");
                        param = new OracleParameter[]{
                          new OracleParameter(":mouldid",OracleDbType.Int32,mouldID ,ParameterDirection.Input)
                        };
                        iRow += dbTran.ExecuteNonQuery(strbSql.ToString(), param);
                    }

                    // 塑胶身模台账-更改记录
                    int iMouldChangeHistory = Convert.ToInt32(dbTran.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual ", null));
                    strbSql.Clear();
                    // decode maps the requested status to an operation type and flag: 1 gives 7
                    // and '1', 3 gives 8 and '0', 4 gives 9 and '0'; any other status yields NULL
                    // for both. MOULDSTATUS keeps the old value because this insert runs before
                    // the mould update.
                    strbSql.Append(@"INSERT INTO tp_pc_mouldchangehistory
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
   WHERE m.mouldid = :MouldID");
                    // The new status, scrap reason and scrap responsibility come straight from the
                    // DataTable row.
                    param = new OracleParameter[]
                            {
                                new OracleParameter(":mouldstatus",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["mouldstatus"] ,ParameterDirection.Input),
                                new OracleParameter(":ScrapReason",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["ScrapReason"],ParameterDirection.Input),
                                new OracleParameter(":ScrapResponsibility",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["ScrapResponsibility"],ParameterDirection.Input),
                                new OracleParameter(":changeID",OracleDbType.Int32,iMouldChangeHistory,ParameterDirection.Input),
                                new OracleParameter(":MouldID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldID"] ,ParameterDirection.Input),
								new OracleParameter(":MOULDCODE",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[i]["MOULDCODE"] ,ParameterDirection.Input),
								new OracleParameter(":REMARKS",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["RecordRemarks"] ,ParameterDirection.Input),
                                new OracleParameter(":ACCOUNTID",OracleDbType.Int32,user.AccountID ,ParameterDirection.Input),
                                new OracleParameter(":USERID",OracleDbType.Int32,user.UserID ,ParameterDirection.Input)
                            };
                    iRow += dbTran.ExecuteNonQuery(strbSql.ToString(), param);

                    strbSql.Clear();
                    // premouldstatus receives the old status before mouldstatus is overwritten.
                    // The scrap date, user and user code are set only for status 4 and are nulled
                    // otherwise. ScrapReason and ScrapResponsibility are written for every status.
                    // Example: mouldstatus 3 stores the old status in premouldstatus and clears
                    // scrapdate.
                    strbSql.Append(@"UPDATE tp_pc_mould m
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
 WHERE m.mouldid = :mouldid");
                    param = new OracleParameter[]{  
						new OracleParameter(":mouldstatus",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["mouldstatus"] ,ParameterDirection.Input),
                        new OracleParameter(":ScrapReason",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["ScrapReason"],ParameterDirection.Input),
                        new OracleParameter(":ScrapResponsibility",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["ScrapResponsibility"],ParameterDirection.Input),
                      new OracleParameter(":changeid",OracleDbType.Int32,iMouldChangeHistory ,ParameterDirection.Input),
                      new OracleParameter(":userid",OracleDbType.Int32,user.UserID ,ParameterDirection.Input),
                      new OracleParameter(":usercode",OracleDbType.NVarchar2,user.UserCode ,ParameterDirection.Input),
                      new OracleParameter(":mouldid",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldID"] ,ParameterDirection.Input)
                    };
                    // Adds the mould update to the running count; only a failed detail update can
                    // turn the result into the error code.
                    iRow += dbTran.ExecuteNonQuery(strbSql.ToString(), param);
                }

                // A conflict discards the accumulated count, rolls back every insert and update
                // from this call, and returns the error code.
                if (isError)
                {
                    iRow = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                else
                {
                    dbTran.Commit();
                    dbTran.Disconnect();
                }
	            #endregion 改模
            }
            catch (Exception ex)
            {
                // Any exception after Connect rolls back partial work before being rethrown to the
                // caller.
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }

                throw ex;
            }
            finally
            {
                if (dbTran.ConnState == ConnectionState.Open) dbTran.Disconnect();
            }

            // On success this is the total of all affected rows, which varies with how many rows
            // have moulds and output links.
            return iRow;
        }
	}
	#endregion Public Class PCModuleLogicDAL, PC模块数据存取处理
}
