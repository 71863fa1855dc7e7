/*
 * Runs a whole-line mould change and its ending against Oracle, and checks grouting line codes and
 * mould codes for uniqueness within an account. ChangeAllLine and ChangeAllLineEnd each open one
 * transaction and update the TP_PC_GroutingLine row. They then walk the caller's detail list,
 * skipping entries whose MOULDSTATUS is 0, and write detail, mould record and history rows before
 * a single commit. ChangeAllLine opens a new TP_PC_GMouldRecord row per detail and can close the
 * older one, while ChangeAllLineEnd sets the ENDDATE of each detail's newest record. An exception
 * rolls back the writes made so far and is rethrown. The validation methods run one query on a
 * plain connection and return true only when no matching row exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using System.Data;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    /// <summary>
    /// 数字化生产-生产控制模块数据访问层
    /// </summary>
    public partial class PCModuleLogicDAL
    {
        #region 整线
        #region 换模
        /// <summary>
        /// 换模
        /// </summary>
        /// <param name="groutingLineEntity"></param>
        /// <returns></returns>
        public static int ChangeAllLine(GroutingLineEntity groutingLineEntity, List<GroutingLineDetailEntity> detailList,DateTime? StartTime,string Rreason, SUserInfo user)
        {
            // Holds the affected-row count of the most recent ExecuteNonQuery that assigns it. The
            // caller gets the count from the last processed detail update, or from the line update
            // when no detail passes the status filter. For example, two details with status 3
            // return the second detail's update count.
            int result = 0;
            // Every statement below shares this transaction. The line update, detail updates and
            // record inserts either commit together at the end or roll back together in the catch.
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbTransaction.Connect();
                // The account date is read through the same transaction, and a non-null StartTime
                // overrides it. This one date becomes the detail BeginUsedDate, the new record's
                // BeginDate, the history EndUsedDate and the previous record's ENDDATE, so all
                // rows of one change share one timestamp.
                DateTime AccountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbTransaction, user);
                if (StartTime != null)
                {
                    AccountDate = Convert.ToDateTime(StartTime);
                }
                StringBuilder sbSql = new StringBuilder();
                // Marks the whole line with GMouldStatus 3 before any detail is touched;
                // ChangeAllLineEnd sets it back to 1.
                sbSql.Append("update TP_PC_GroutingLine");
                sbSql.Append(" set GMouldStatus=3,");
                sbSql.Append("UpdateTime=:UpdateTime,");
                sbSql.Append("UpdateUserID=:UpdateUserID");
                sbSql.Append(" where GroutingLineID=:GroutingLineID");

                // UpdateTime takes the application's current clock, not the account date or
                // StartTime.
                OracleParameter[] param1 = new OracleParameter[]
                    {
                        new OracleParameter(":UpdateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32, groutingLineEntity.GROUTINGLINEID, ParameterDirection.Input)
                    };

                result = dbTransaction.ExecuteNonQuery(sbSql.ToString(), param1);

                // Each detail is handled on its own. Entries with MOULDSTATUS 0 are skipped
                // entirely and get no detail update, record or history row.
                foreach (GroutingLineDetailEntity detaiEntity in detailList)
                {
                    //判断正在使用磨具状态
                    if (detaiEntity.MOULDSTATUS != 0)
                    {
                        // The same builder is reused for every statement, so it is cleared before
                        // each new SQL text is appended.
                        sbSql.Clear();
                        // Resets the detail for the new mould: status 3, use count 0, a new begin
                        // date and a freshly generated GUID as MouldCode. The caller's reason is
                        // stored in remarks unchanged, without the default text used for the
                        // record.
                        sbSql.Append("update TP_PC_GroutingLineDetail");
                        sbSql.Append(" set GMouldStatus =3,");
                        sbSql.Append("remarks=:remarks,");
                        sbSql.Append(" GroutingCount=0,");
                        sbSql.Append(" BeginUsedDate = to_date(:BeginUsedDate,'yyyy-mm-dd hh24:mi:ss'),");
                        sbSql.Append(" MouldCode =:MouldCode,");
                        sbSql.Append(" UpdateUserID =:UpdateUserID");
                        sbSql.Append(" where GroutingLineDetailID =:GroutingLineDetailID");

                        OracleParameter[] param2 = new OracleParameter[]
                    {
                         new OracleParameter(":remarks",OracleDbType.Varchar2,Rreason, ParameterDirection.Input),
                        new OracleParameter(":BeginUsedDate", OracleDbType.NVarchar2,AccountDate, ParameterDirection.Input),
                        new OracleParameter(":MouldCode", OracleDbType.NVarchar2,Guid.NewGuid().ToString(), ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,detaiEntity.GROUTINGLINEDETAILID, ParameterDirection.Input)
                    };

                        // This update does not change detaiEntity. The record and history rows
                        // below therefore still receive the MouldCode, GroutingCount and
                        // BeginUsedDate the caller passed in, which are the values from before the
                        // reset.
                        result = dbTransaction.ExecuteNonQuery(sbSql.ToString(), param2);

                        int MouldRecord = 0;
                        #region 维护【模具使用记录表】
                        sbSql.Clear();
                        // The sequence value is fetched before the insert. The same ID can then be
                        // bound into the new row and later excluded when looking up the previous
                        // record.
                        sbSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                        int GMouldRecordID = Convert.ToInt32(dbTransaction.GetSqlResultToStr(sbSql.ToString(), null));
                        sbSql.Clear();
                        sbSql.Append("Insert into TP_PC_GMouldRecord");
                        sbSql.Append("(GMouldRecordID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                        sbSql.Append("GMouldRecordType,BeginDate,Rreason,Remarks,AccountID,CreateTime,CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                        sbSql.Append("VALUES(:GMouldRecordID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                        sbSql.Append(":GMouldRecordType,:BeginDate,:Rreason,:Remarks,:AccountID,:CreateTime,:CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                        // A reason equal to the empty string falls back to the fixed default text.
                        // A null reason is not equal to "" and is bound as null.
                        string reasonInfo = "整线换模";
                        if (Rreason != "")
                        {
                            reasonInfo = Rreason;
                        }
                        OracleParameter[] param5 = new OracleParameter[]
                    {
                        new OracleParameter(":GMouldRecordID",OracleDbType.Int32,GMouldRecordID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID",OracleDbType.Int32,detaiEntity.GROUTINGLINEID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, detaiEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                        new OracleParameter(":GoodsID",OracleDbType.Int32,detaiEntity.GOODSID, ParameterDirection.Input),
                        new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2,detaiEntity.GROUTINGMOULDCODE, ParameterDirection.Input),                       
                        new OracleParameter(":MouldCode", OracleDbType.NVarchar2,detaiEntity.MOULDCODE, ParameterDirection.Input),
                        new OracleParameter(":GroutingCount",OracleDbType.Decimal,detaiEntity.GROUTINGCOUNT, ParameterDirection.Input),
                        new OracleParameter(":GMouldRecordType", OracleDbType.Int32, 4, ParameterDirection.Input),
                        new OracleParameter(":BeginDate", OracleDbType.Date,AccountDate, ParameterDirection.Input),
                        new OracleParameter(":Rreason", OracleDbType.NVarchar2,reasonInfo, ParameterDirection.Input),
                        new OracleParameter(":Remarks", OracleDbType.NVarchar2,string.Empty, ParameterDirection.Input),
                        new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID, ParameterDirection.Input),
                        new OracleParameter(":CreateTime",OracleDbType.Date,DateTime.Now, ParameterDirection.Input),
                        new OracleParameter(":CreateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                        new OracleParameter(":UpdateTime", OracleDbType.Date,DateTime.Now, ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.Date, DateTime.Now, ParameterDirection.Input)
                    };

                        // Inserts the new record with record type 4 and no end date; the returned
                        // count is kept in MouldRecord but never checked.
                        MouldRecord = dbTransaction.ExecuteNonQuery(sbSql.ToString(), param5);
                        #endregion
                        #region 维护【模具使用历史表】
                        int hisAdd = 0;
                        // History is written for every processed status except 2, so status 1 or 3
                        // gets a history row and status 2 does not. The row spans the entity's
                        // earlier BeginUsedDate up to the account date.
                        if (detaiEntity.MOULDSTATUS != 2)
                        {
                            sbSql.Clear();
                            sbSql.Append("select SEQ_PC_GMouldHistory_ID.nextval from dual");
                            int GMouldHistoryID = Convert.ToInt32(dbTransaction.GetSqlResultToStr(sbSql.ToString(), null));
                            sbSql.Clear();
                            sbSql.Append("Insert into TP_PC_GMouldHistory");
                            sbSql.Append("(GMouldHistoryID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                            sbSql.Append("BeginUsedDate,EndUsedDate,Remarks,AccountID,CreateTime,CreateUserID)");
                            sbSql.Append(" Values(:GMouldHistoryID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                            sbSql.Append(":BeginUsedDate,:EndUsedDate,:Remarks,:AccountID,:CreateTime,:CreateUserID)");


                            OracleParameter[] param3 = new OracleParameter[] {
                               new OracleParameter(":GMouldHistoryID",OracleDbType.Int32,GMouldHistoryID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID",OracleDbType.Int32,detaiEntity.GROUTINGLINEID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, detaiEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                        new OracleParameter(":GoodsID",OracleDbType.Int32,detaiEntity.GOODSID, ParameterDirection.Input),
                        new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2, detaiEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
                        new OracleParameter(":MouldCode", OracleDbType.NVarchar2,detaiEntity.MOULDCODE, ParameterDirection.Input),
                        new OracleParameter(":GroutingCount",OracleDbType.Decimal,detaiEntity.GROUTINGCOUNT, ParameterDirection.Input),
                        new OracleParameter(":BeginUsedDate",OracleDbType.Date,detaiEntity.BEGINUSEDDATE, ParameterDirection.Input),
                        new OracleParameter(":EndUsedDate", OracleDbType.Date,AccountDate, ParameterDirection.Input),
                        new OracleParameter(":Remarks", OracleDbType.NVarchar2,detaiEntity.REMARKS, ParameterDirection.Input),
                        new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID, ParameterDirection.Input),
                        new OracleParameter(":CreateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                        new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input)
                    };

                            hisAdd = dbTransaction.ExecuteNonQuery(sbSql.ToString(), param3);
                        }
                        #endregion

                        int lastMouldRecordID = 0;
                        #region 更新之前包模的结束时间
                        // The previous record is closed for every processed status except 1, so
                        // status 2 or 3 closes it and status 1 does not. With the history rule,
                        // status 3 runs all three steps, status 1 skips this step and status 2
                        // skips history.
                        if (detaiEntity.MOULDSTATUS != 1)
                        {
                            sbSql.Clear();
                            sbSql.Append("Select GMouldRecordID from TP_PC_GMouldRecord where ");
                            sbSql.Append(" GroutingLineDetailID=:GroutingLineDetailID and GroutingLineID=:GroutingLineID");
                            // Excluding the just-inserted ID and ordering by ID descending makes
                            // the first row the newest earlier record of this detail. The ID is an
                            // int, so concatenating it adds only a number to the text.
                            sbSql.Append(" and GMouldRecordID<>" + GMouldRecordID);
                            sbSql.Append(" and AccountId=:AccountId Order by GMouldRecordID Desc");
                            OracleParameter[] param4 = new OracleParameter[]
                    {
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,detaiEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32,detaiEntity.GROUTINGLINEID, ParameterDirection.Input),
                        new OracleParameter(":AccountId",OracleDbType.Int32,user.AccountID, ParameterDirection.Input)
                    };

                            var dsLastMouldRecord = dbTransaction.GetSqlResultToDs(sbSql.ToString(), param4);
                            // Only the first row is read. If the detail has no earlier record,
                            // Rows[0] throws, the catch rolls back and the whole change fails.
                            lastMouldRecordID = Convert.ToInt32(dsLastMouldRecord.Tables[0].Rows[0][0]);

                            sbSql.Clear();
                            sbSql.Append("update TP_PC_GMouldRecord");
                            sbSql.Append(" set ENDDATE = :ENDDATE");
                            sbSql.Append(" where GMouldRecordID= :GMouldRecordID");
                            // ACCOUNTID is matched as well, so the update stays within the user's
                            // account.
                            sbSql.Append(" and ACCOUNTID= :ACCOUNTID");
                            OracleParameter[] param6 = new OracleParameter[]
                    {
                        new OracleParameter(":ENDDATE", OracleDbType.Date, AccountDate, ParameterDirection.Input),
                        new OracleParameter(":GMouldRecordID", OracleDbType.Int32, lastMouldRecordID, ParameterDirection.Input),
                        new OracleParameter(":ACCOUNTID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input)
                    };
                            // The returned count is not used, so a zero-row update does not stop
                            // the change.
                            dbTransaction.ExecuteNonQuery(sbSql.ToString(), param6);
                        }
                        #endregion

                    }
                }

                // Commit happens only after every detail has been processed. After the Disconnect
                // call the finally check finds the connection no longer open and does nothing
                // more.
                dbTransaction.Commit();
                dbTransaction.Disconnect();
            }
            catch (Exception ex)
            {
                // Rollback runs only while the connection is still open; if Connect itself failed
                // there is nothing to undo. The exception is then rethrown to the caller.
                if (dbTransaction.ConnState == ConnectionState.Open)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Disconnects whenever the try or catch path has left the connection open.
                if (dbTransaction.ConnState == ConnectionState.Open)
                    dbTransaction.Disconnect();
            }
            return result;
        }
        #endregion

        #region 结束换模
        /// <summary>
        /// 结束换模
        /// </summary>
        /// <param name="groutingLineEntity"></param>
        /// <returns></returns>
        public static int ChangeAllLineEnd(GroutingLineEntity groutingLineEntity,
            List<GroutingLineDetailEntity> detailList, DateTime? endTime, string remarks, SUserInfo user)
        {
            // Returns the count from the last update that assigns it: a record update at 316, a
            // detail update at 280, or the line update when no detail is processed.
            int result = 0;
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle,
                                                                            DataManager.ConnectionString);
            // Declared outside the loop, so once a record ID is found it keeps that value for
            // later details until another lookup replaces it.
            int GMouldRecordID = 0;
            try
            {
                dbTransaction.Connect();
                // The account date, overridden by a non-null endTime, becomes the ENDDATE written
                // to each detail's newest record.
                DateTime AccountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbTransaction, user);
                if (endTime != null)
                {
                    AccountDate = Convert.ToDateTime(endTime);
                }

                StringBuilder sbSql = new StringBuilder();
                // Returns the line to GMouldStatus 1, leaving the status 3 that ChangeAllLine set.
                sbSql.Append("update TP_PC_GroutingLine");
                sbSql.Append(" set GMouldStatus=1,");
                sbSql.Append("UpdateTime=:UpdateTime,");
                sbSql.Append("UpdateUserID=:UpdateUserID");
                sbSql.Append(" where GroutingLineID=:GroutingLineID");

                OracleParameter[] param1 = new OracleParameter[]
                    {
                        new OracleParameter(":UpdateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32, groutingLineEntity.GROUTINGLINEID, ParameterDirection.Input)
                    };

                // This count is overwritten as soon as any detail is processed.
                result = dbTransaction.ExecuteNonQuery(sbSql.ToString(), param1);
                // Remarks are read once, from the first detail in the list, and that text becomes
                // the prefix for every detail. An empty list skips the query and leaves the prefix
                // empty.
                string oldRemarks = "";
                if (detailList.Count > 0)
                {
                    // The detail ID is concatenated into the SQL as a number rather than bound as
                    // a parameter.
                    string sqlGetRemarks = "select remarks from TP_PC_GroutingLineDetail where GroutingLineDetailID=" + detailList[0].GROUTINGLINEDETAILID;
                    DataSet dsGet = dbTransaction.GetSqlResultToDs(sqlGetRemarks, null);
                    // With no matching row the prefix stays empty, so the stored remarks begin
                    // with "->".
                    if (dsGet != null && dsGet.Tables[0].Rows.Count > 0)
                    {
                        oldRemarks = dsGet.Tables[0].Rows[0]["remarks"].ToString();
                    }
                }
                foreach (GroutingLineDetailEntity detaiEntity in detailList)
                {
                    //判断正在使用磨具状态
                    if (detaiEntity.MOULDSTATUS != 0)
                    {
                        // The detail is set to status 1, and its remarks become prefix + "->" +
                        // new remarks. For example, old remarks "A" and remarks "B" give "A->B".
                        sbSql.Clear();
                        sbSql.Append("update TP_PC_GroutingLineDetail");
                        sbSql.Append(" set GMouldStatus =:GMouldStatus,");
                        sbSql.Append("remarks =:remarks,");
                        sbSql.Append("UpdateUserID =:UpdateUserID");
                        sbSql.Append(" where GroutingLineDetailID =:GroutingLineDetailID");

                        OracleParameter[] param2 = new OracleParameter[]
                    {
                        new OracleParameter(":GMouldStatus", OracleDbType.Int32, 1, ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,detaiEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                         new OracleParameter(":remarks",OracleDbType.Varchar2,oldRemarks+"->"+remarks, ParameterDirection.Input)
                    };

                        result = dbTransaction.ExecuteNonQuery(sbSql.ToString(), param2);

                        sbSql.Clear();
                        // Finds the newest mould record of this detail in the user's account.
                        // Unlike ChangeAllLine, no ID is excluded, because this method inserts no
                        // record.
                        sbSql.Append("Select GMouldRecordID from TP_PC_GMouldRecord");
                        sbSql.Append(" where GroutingLineDetailID=:GroutingLineDetailID and GroutingLineID=:GroutingLineID");
                        sbSql.Append(" and AccountId=:AccountId Order by GMouldRecordID Desc");

                        OracleParameter[] param3 = new OracleParameter[]
                    {
                        new OracleParameter(":GroutingLineDetailID",  OracleDbType.Int32,detaiEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32, detaiEntity.GROUTINGLINEID, ParameterDirection.Input),
                        new OracleParameter(":AccountId", OracleDbType.Int32,user.AccountID, ParameterDirection.Input)
                    };

                        var dsLastMouldRecord = dbTransaction.GetSqlResultToDs(sbSql.ToString(), param3);
                        // An empty result leaves GMouldRecordID as it was instead of throwing.
                        if (dsLastMouldRecord.Tables[0].Rows.Count > 0)
                        {
                            GMouldRecordID = Convert.ToInt32(dsLastMouldRecord.Tables[0].Rows[0][0]);
                        }

                        // Only a nonzero ID triggers the update. The record's ENDDATE becomes the
                        // account date and its Remarks become the new remarks text without the old
                        // prefix.
                        if (GMouldRecordID != 0)
                        {
                            sbSql.Clear();
                            sbSql.Append("update TP_PC_GMouldRecord");
                            sbSql.Append(" set ENDDATE = :ENDDATE");
                            sbSql.Append(",Remarks = :Remarks");
                            sbSql.Append(" where GMouldRecordID= :GMouldRecordID");
                            sbSql.Append(" and ACCOUNTID= :ACCOUNTID");
                            OracleParameter[] param4 = new OracleParameter[]
                    {
                        new OracleParameter(":ENDDATE", OracleDbType.Date, AccountDate, ParameterDirection.Input),
                        new OracleParameter(":Remarks", OracleDbType.NVarchar2, remarks, ParameterDirection.Input),
                        new OracleParameter(":GMouldRecordID", OracleDbType.Int32, GMouldRecordID, ParameterDirection.Input),
                        new OracleParameter(":ACCOUNTID",OracleDbType.Int32,user.AccountID, ParameterDirection.Input)
                    };

                            result = dbTransaction.ExecuteNonQuery(sbSql.ToString(), param4);
                        }
                    }
                }
                // Commit comes only after all details, so a failure on any detail also undoes the
                // line status change.
                dbTransaction.Commit();
                dbTransaction.Disconnect();
            }
            catch (Exception ex)
            {
                // Same rollback-and-rethrow handling as ChangeAllLine: undo only while the
                // connection is open, then pass the exception on.
                if (dbTransaction.ConnState == ConnectionState.Open)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                }
                throw ex;
            }
            finally
            {
                if (dbTransaction.ConnState == ConnectionState.Open)
                    dbTransaction.Disconnect();
            }
            return result;
        }

        #endregion

        #endregion

        #region 验证


        /// <summary>
        /// 判断是否可以使用输入的磨具编码
        /// true:可以使用 false:不可用
        /// </summary>
        /// <param name="GroutingLineCode">磨具编码</param>
        /// <param name="AccountID">账套ID</param>
        /// <returns>验证结果</returns>
        private static bool GroutingLineCodeIsRepeat(string GroutingLineCode, int AccountID)
        {
            //创建数据库访问对象
            IDBConnection dbConnection = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            //创建SQL语句
            StringBuilder sbSql = new StringBuilder();


            // Returns true when the code is unused. The query looks for any TP_PC_GroutingLine row
            // in the account with this exact code, with no valueflag condition.
            try
            {
                dbConnection.Open();

                sbSql.Append("Select GroutingLineID from TP_PC_GroutingLine");
                sbSql.Append(" where AccountId=:AccountId and GroutingLineCode=:GroutingLineCode");
                OracleParameter[] param = new OracleParameter[]
                    {
                        new OracleParameter(":GroutingLineCode", OracleDbType.NVarchar2, GroutingLineCode, ParameterDirection.Input),
                        new OracleParameter(":AccountId", OracleDbType.Int32, AccountID,ParameterDirection.Input)
                    };


                DataSet ds = dbConnection.GetSqlResultToDs(sbSql.ToString(), param);
                // The connection is closed before the rows are inspected. The DataSet already
                // holds the results, so reading it needs no connection, and the finally check then
                // has nothing to close.
                dbConnection.Close();

                // Any matching row makes the result false. For example, one existing line with
                // code X in account 5 rejects X for account 5 but accepts it for account 6.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Closes the connection before rethrowing, so a failed query does not leave it
                // open.
                if (dbConnection.ConnState == ConnectionState.Open)
                {
                    dbConnection.Close();
                }

                throw ex;
            }
            finally
            {
                if (dbConnection.ConnState == ConnectionState.Open)
                {
                    dbConnection.Close();
                }
            }
        }
        /// <summary>
        /// Public overload that runs the same query as the private one, taking the account from the
        /// user.
        /// </summary>
        public static bool GroutingLineCodeIsRepeat(string GroutingLineCode, SUserInfo user)
        {
            //创建数据库访问对象
            IDBConnection dbConnection = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            //创建SQL语句
            StringBuilder sbSql = new StringBuilder();
            try
            {
                dbConnection.Open();

                sbSql.Append("Select GroutingLineID from TP_PC_GroutingLine");
                sbSql.Append(" where AccountId=:AccountId and GroutingLineCode=:GroutingLineCode");
                OracleParameter[] param = new OracleParameter[]
                    {
                        new OracleParameter(":GroutingLineCode", OracleDbType.NVarchar2, GroutingLineCode, ParameterDirection.Input),
                        new OracleParameter(":AccountId", OracleDbType.Int32, user.AccountID,ParameterDirection.Input)
                    };


                // As in the private overload, the connection is closed right after the DataSet is
                // filled, and the rows are read afterwards.
                DataSet ds = dbConnection.GetSqlResultToDs(sbSql.ToString(), param);
                dbConnection.Close();

                // Same result as the private overload: false when a line with this code exists in
                // the account, true otherwise.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (dbConnection.ConnState == ConnectionState.Open)
                {
                    dbConnection.Close();
                }

                throw ex;
            }
            finally
            {
                if (dbConnection.ConnState == ConnectionState.Open)
                {
                    dbConnection.Close();
                }
            }
        }
        /// <summary>
        /// 判断是否可以使用输入的磨具编码
        /// true:可以使用 false:不可用
        /// </summary>
        /// <param name="GroutingLineDetailCode">磨具编码</param>
        /// <param name="AccountID">账套ID</param>
        /// <returns>验证结果</returns>
        private static bool GroutingLineDetailCodeIsRepeat(string GroutingLineDetailCode, int AccountID)
        {
            //创建数据库访问对象
            IDBConnection dbConnection = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            //创建SQL语句
            StringBuilder sbSql = new StringBuilder();


            // Checks a mould code against grouting line details rather than against line codes.
            try
            {
                dbConnection.Open();

                // The join to TP_PC_GroutingLine and both valueflag = '1' conditions decide which
                // details count. Only a detail flagged '1' on a line flagged '1' blocks the code;
                // a matching detail on a line with another flag leaves the code usable.
                sbSql.Append("Select GroutingLineDetailID from TP_PC_GroutingLineDetail gld");
                sbSql.Append(" inner join TP_PC_GroutingLine gl on gld.GroutingLineID = gl.GroutingLineID");
                sbSql.Append(" where gld.AccountId=:AccountId and gld.GroutingMouldCode=:GroutingMouldCode and gld.valueflag = '1' and gl.valueflag='1'");
                OracleParameter[] param = new OracleParameter[]
                    {
                        new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2,GroutingLineDetailCode, ParameterDirection.Input),
                        new OracleParameter(":AccountId", OracleDbType.Int32, AccountID,ParameterDirection.Input)
                    };

                DataSet ds = dbConnection.GetSqlResultToDs(sbSql.ToString(), param);
                dbConnection.Close();

                // Returns false when at least one such detail exists in the account and true when
                // none does.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Closes the connection before rethrowing; the finally block repeats the same
                // check for the other paths.
                if (dbConnection.ConnState == ConnectionState.Open)
                {
                    dbConnection.Close();
                }

                throw ex;
            }
            finally
            {
                if (dbConnection.ConnState == ConnectionState.Open)
                {
                    dbConnection.Close();
                }
            }
        }


        #endregion
    }
}
