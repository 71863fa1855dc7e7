/*
 * Closes out a whole grouting line in one Oracle transaction. The line row moves from GMouldStatus
 * 1 to 4, one line-level row is inserted into TP_PC_GMouldRecord, and each detail row in the
 * passed DataTable moves to status 4 and is linked to that record. For each distinct non-empty
 * MouldID in those rows, the mould's output row may be unlinked, a change-history row is written,
 * and the mould takes the status given in the table. OPTimeStamp is the concurrency check: if the
 * line or any detail row no longer matches, everything rolls back and CS_OPTIMESTAMPCHECK_ERROR is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Oracle.DataAccess.Client;


namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    /// <summary>
    /// PCModuleLogicDAL 的摘要说明
    /// </summary>
    public partial class PCModuleLogicDAL
    {
        /// <summary>整线变产或者挂模到模仁</summary>
        public static int UpdateAllLineStartGroutingLineDetail(DataTable dtGroutingLineDetail, int groutingLineID, DateTime lineOPTimeStamp, SUserInfo user)
        {
            // Collects the sum of affected row counts; on a timestamp mismatch it is replaced by
            // the error code instead.
            int iResult = 0;
            // Every statement below runs on this one transaction, so nothing is saved until the
            // Commit near the end.
            IDBTransaction idb = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                idb.Connect();
                OracleParameter[] odPara;
                StringBuilder oSql = new StringBuilder();
                //更新上模中的线体
                oSql.Append("update TP_PC_GroutingLine set ");
                // Only a line still in GMouldStatus 1 matches; trunc(sysdate) stores today's date
                // with the time removed.
                oSql.Append("UpdateUserID=" + user.UserID + ",GMouldStatus=4,ENDUSEDDATE=trunc(sysdate) ");
                oSql.Append("where GroutingLineID=" + groutingLineID + " and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");

                odPara = new[] {
                    new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, lineOPTimeStamp, ParameterDirection.Input)
                              };
                // Zero rows means the line's OPTimeStamp differs from lineOPTimeStamp or it is not
                // in status 1. Nothing has been written yet, so the rollback only ends the
                // transaction before the error code is returned.
                if (idb.ExecuteNonQuery(oSql.ToString(), odPara) == 0)
                {
                    idb.Rollback(); idb.Disconnect(); return (iResult = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR);
                }
                oSql.Clear();
                //取出最新GMouldRecord ID               
                oSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                // The sequence value is read first so the same ID can key the new record and also
                // be stored as LastGMouldRecordID on every detail row below.
                int lastGMouldRecordID = Convert.ToInt32(idb.GetSqlResultToStr(oSql.ToString(), null));
                oSql.Clear();
                //插入GMouldRecord表纪录
                oSql.Append("insert into TP_PC_GMouldRecord");
                oSql.Append("(GMouldRecordID,");
                oSql.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                oSql.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                oSql.Append("GMouldRecordType,BeginDate,");
                oSql.Append("Remarks,AccountID,CreateTime,");
                oSql.Append("CreateUserID,UpdateTime,UpdateUserID");
                oSql.Append(")");
                oSql.Append(" values (:GMouldRecordID,");
                // Detail, goods, mould and count columns stay null because this record covers the
                // whole line, not one detail row.
                oSql.Append(":GroutingLineID,null,null,");
                oSql.Append("null,null,null,");
                oSql.Append(":GMouldRecordType,trunc(sysdate),");
                oSql.Append(":Remarks,:AccountID,sysdate,");
                oSql.Append(":CreateUserID,sysdate,:UpdateUserID)");

                // Remarks come from the first row's RecordRemarks, or the fixed "[整线变产]" text when
                // the table is empty.
                odPara = new[] {
                                   new OracleParameter(":GMouldRecordType", OracleDbType.Int32, Constant.GMouldRecordType.LineProductChange, ParameterDirection.Input),
                                   new OracleParameter(":GroutingLineID", OracleDbType.Int32, groutingLineID, ParameterDirection.Input),
                                   new OracleParameter(":Remarks", OracleDbType.NVarchar2,dtGroutingLineDetail.Rows.Count>0?dtGroutingLineDetail.Rows[0]["RecordRemarks"].ToString():"[整线变产]", ParameterDirection.Input),
                                   new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                                   new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                   new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                   new OracleParameter(":GMouldRecordID", OracleDbType.Int32, lastGMouldRecordID, ParameterDirection.Input),
                               };
                // The line update's own count is not added, so an empty table yields iResult 1
                // (just this insert) after a commit.
                iResult += idb.ExecuteNonQuery(oSql.ToString(), odPara);
                //循环处理模仁状态
                List<int> usedMouldID = new List<int>();
                // Set when a detail row fails its timestamp check; the rollback after the loop
                // depends on it.
                bool dataChanged = false;
                for (int k = 0; k < dtGroutingLineDetail.Rows.Count; k++)
                {
                    //更新GroutingLineDetail表，状态变为下模
                    oSql.Clear();
                    // Detail rows in status 0 or 1 move to 4 and lose their mould and output
                    // number; rows already in another status count as a mismatch.
                    oSql.Append("update TP_PC_GroutingLineDetail set GMouldStatus=4,LastGMouldRecordID=:LastGMouldRecordID, MouldID = null,MouldOutputNo=null, ");
                    oSql.Append("UpdateUserID=:UpdateUserID,EndUsedDate=trunc(sysdate) where  GroutingLineDetailID=:GroutingLineDetailID " +
                        "and OPTimeStamp=:OPTimeStamp and GMouldStatus in (0,1)");
                    odPara = new[] {
                                       new OracleParameter(":LastGMouldRecordID", OracleDbType.Int32, lastGMouldRecordID, ParameterDirection.Input),
                                       new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                       new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, dtGroutingLineDetail.Rows[k]["GroutingLineDetailID"], ParameterDirection.Input),
                                       new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[k]["OPTimeStamp"], ParameterDirection.Input),
                                   };
                    int updateCount = idb.ExecuteNonQuery(oSql.ToString(), odPara);
                    if (updateCount == 0)
                    {
                        // The break skips the remaining rows, and the later rollback also undoes
                        // the rows already updated.
                        dataChanged = true; break;
                    }

                    iResult += updateCount;
                    // A DBNull or empty MouldID still counts the detail update but skips every
                    // mould step.
                    if (Convert.ToString(dtGroutingLineDetail.Rows[k]["MouldID"]) == "") continue;
                    //对应的模仁为正常状态
                    Int32 MouldID = Convert.ToInt32(dtGroutingLineDetail.Rows[k]["MouldID"]);
                    // If two detail rows both carry MouldID 7, only the first writes history and
                    // updates the mould; the second stops after its detail update.
                    if (usedMouldID.Contains(MouldID)) continue;
                    usedMouldID.Add(MouldID);

                    //2024030新增更新模具产量表中使用线体为空
                    var mouldOutputNo = dtGroutingLineDetail.Rows[k]["MouldOutputNo"];
                    // Null, DBNull and "0" output numbers skip unlinking the output row.
                    if (mouldOutputNo!=null && mouldOutputNo!=DBNull.Value && Convert.ToString(mouldOutputNo)!= "0")
                    {
                        const string sqlText = @"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = null
 WHERE m.mouldid = :mouldid
";
                        var para = new[] {
                            new OracleParameter(":mouldid",OracleDbType.Int32,MouldID, ParameterDirection.Input),
                        };
                        iResult += idb.ExecuteNonQuery(sqlText, para);
                    }
                    // A fresh ID per mould keys the history row and is also stored as the mould's
                    // lastchangehistoryid below.
                    var changeID = Convert.ToInt32(idb.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual ", null));
                    {
                        // Reads barcode, goods, GroutingLineDetailID and current status from
                        // tp_pc_mould, so this must run before the mould update below overwrites
                        // them. The decode maps the new status to an operation type and flag: 1
                        // gives 7 and '1', 3 gives 8 and '0', 4 gives 9 and '0'; any other status
                        // gives nulls.
                        const string sqlText = @"INSERT INTO tp_pc_mouldchangehistory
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
                        var para = new[] {
                            new OracleParameter(":mouldstatus",OracleDbType.Int32,dtGroutingLineDetail.Rows[k]["mouldstatus"],ParameterDirection.Input),
                            new OracleParameter(":ScrapReason",OracleDbType.Int32,dtGroutingLineDetail.Rows[k]["ScrapReason"],ParameterDirection.Input),
                            new OracleParameter(":ScrapResponsibility",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[k]["ScrapResponsibility"],ParameterDirection.Input),
                            new OracleParameter(":changeID",OracleDbType.Int32,changeID,ParameterDirection.Input),
                            new OracleParameter(":MouldID",OracleDbType.Int32,dtGroutingLineDetail.Rows[k]["MouldID"],ParameterDirection.Input),
                            new OracleParameter(":MOULDCODE",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[k]["MOULDCODE"],ParameterDirection.Input),
                            new OracleParameter(":REMARKS",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[k]["RecordRemarks"],ParameterDirection.Input),
                            new OracleParameter(":ACCOUNTID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                            new OracleParameter(":USERID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                        };
                        iResult += idb.ExecuteNonQuery(sqlText, para);
                    }
                    {
                        // premouldstatus keeps the old status; scrap date, user id and user code
                        // are filled only when the new status is 4 and cleared to null otherwise.
                        const string sqlText = @"UPDATE tp_pc_mould m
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
                        var para = new[] {
                            new OracleParameter(":mouldstatus",OracleDbType.Int32,dtGroutingLineDetail.Rows[k]["mouldstatus"],ParameterDirection.Input),
                            new OracleParameter(":ScrapReason",OracleDbType.Int32,dtGroutingLineDetail.Rows[k]["ScrapReason"],ParameterDirection.Input),
                            new OracleParameter(":ScrapResponsibility",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[k]["ScrapResponsibility"],ParameterDirection.Input),
                            new OracleParameter(":changeid",OracleDbType.Int32,changeID,ParameterDirection.Input),
                            new OracleParameter(":userid",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                            new OracleParameter(":usercode",OracleDbType.NVarchar2,user.UserCode,ParameterDirection.Input),
                            new OracleParameter(":mouldid",OracleDbType.Int32,dtGroutingLineDetail.Rows[k]["MouldID"],ParameterDirection.Input),
                        };
                        iResult += idb.ExecuteNonQuery(sqlText, para);
                    }
                }
                // A single mismatched detail row discards the whole line change, including the
                // line update and the record insert.
                if (dataChanged)
                {
                    iResult = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    idb.Rollback(); idb.Disconnect();
                }
                else
                {
                    idb.Commit(); idb.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the connection is still open, then the
                // exception goes back to the caller.
                if (idb.ConnState == ConnectionState.Open)
                {
                    idb.Rollback(); idb.Disconnect();
                }
                throw ex;
            }
            // Returns either the summed row count or CS_OPTIMESTAMPCHECK_ERROR, so callers must
            // test for that code before reading it as a count.
            return iResult;
        }
    }
}
