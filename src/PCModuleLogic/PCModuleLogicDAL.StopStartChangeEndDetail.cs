/*
 * Runs the production-control changes to a line product detail (stopping it, restarting it, ending
 * a stop, or swapping its mould), each inside one Oracle transaction that the method creates for
 * itself. StopDetail rewrites the detail row and inserts a TP_PC_GMouldRecord row whose end date
 * is left null. Both ChangeDetailEnd overloads look up the newest record for that detail, line and
 * account by highest GMouldRecordID and set its end date, together with other detail changes.
 * Detail updates other than StartDetail's require a matching OPTimeStamp, and a zero row count
 * there rolls the transaction back and returns CS_OPTIMESTAMPCHECK_ERROR. Any exception rolls back
 * the open transaction and is rethrown.
 */
using System;
using System.Globalization;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Oracle.DataAccess.Client;
using System.Data;
using System.Text;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    /// <summary>
    /// 生产管控模块业务逻辑实现类
    /// </summary>
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// 结束产线产品明细的开停纪录实现方法
        /// </summary>
        /// <param name="detailEntity">产线产品明细实体</param>
        /// <param name="EndTime">结束时间</param>
        /// <param name="Remarks">备注</param>
        /// <param name="user">用户信息</param>
        /// <returns>操作结果</returns>
        public static int ChangeDetailEnd(GroutingLineDetailEntity detailEntity, DateTime? EndTime, string Remarks, SUserInfo user)
        {
            // Holds the method's result: the concurrency error code, 0 when the record update
            // matches nothing, or the record update's affected-row count after a commit.
            int iResult = 0;
            // One transaction object per call carries every statement below, so the detail update
            // and the record update either commit together or are rolled back together.
            IDBTransaction dbTransactionClass = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                // The connection must be open before the first query; the catch and finally blocks
                // test ConnState to decide whether rollback or disconnect are still needed.
                dbTransactionClass.Connect();
                int id = 0;
                string sRemarks = "";
                // Selects the record IDs and reasons for this detail on this line in the user's
                // account, newest first, so row 0 is the record to close. Example: with records
                // 12, 15 and 19 for the detail, 19 is picked.
                stringBuilder.Append("Select GMouldRecordID,RREASON from TP_PC_GMouldRecord");
                stringBuilder.Append(" where GroutingLineDetailID=:GroutingLineDetailID and GroutingLineID=:GroutingLineID");
                stringBuilder.Append(" and AccountId=:AccountId Order by GMouldRecordID Desc");

                OracleParameter[] parameters = {
                                                    new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingLineID",OracleDbType.Int32, detailEntity.GROUTINGLINEID, ParameterDirection.Input),
                                                    new OracleParameter(":AccountId",OracleDbType.Int32, user.AccountID, ParameterDirection.Input)
                                                };
                DataSet ds = dbTransactionClass.GetSqlResultToDs(stringBuilder.ToString(), parameters);
                // If no record exists the table is empty and Rows[0] throws; the catch block then
                // rolls back and rethrows, so nothing is changed.
                id = Convert.ToInt32(ds.Tables[0].Rows[0][0]);
                // The stored reason becomes the prefix of the remark written to the detail row; a
                // null column gives an empty string here.
                sRemarks = ds.Tables[0].Rows[0]["RREASON"].ToString();

                // Account date read on the same transaction through the shared common logic; it
                // becomes the end date when the caller passes no EndTime.
                DateTime ServerTime = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbTransactionClass, user);
                stringBuilder.Clear();
                stringBuilder.Append("update TP_PC_GroutingLineDetail set ");
                stringBuilder.Append("Remarks =:Remarks,");
                stringBuilder.Append("GMouldStatus =:GMouldStatus,");
                stringBuilder.Append("UpdateUserID =:UpdateUserID");
                // Matching OPTimeStamp as well as the ID is an optimistic concurrency check: if
                // the row was changed after the caller read it, no row matches and the count is 0.
                stringBuilder.Append(" where GroutingLineDetailID =:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp");

                // The Remarks value joins the stored reason and the caller's remark with an arrow.
                // Example: reason "Repair" and REMARKS "done" give "Repair->done"; a null reason
                // gives "->done", and a null REMARKS gives "Repair->".
                OracleParameter[] oParam = { 
                                                new OracleParameter(":GMouldStatus",OracleDbType.Int32, detailEntity.MOULDSTATUS, ParameterDirection.Input),
                                                new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                                                new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,detailEntity.OPTIMESTAMP, ParameterDirection.Input),
                                                new OracleParameter(":Remarks",OracleDbType.Varchar2,sRemarks+"->"+detailEntity.REMARKS, ParameterDirection.Input)
                                               };
                iResult = dbTransactionClass.ExecuteNonQuery(stringBuilder.ToString(), oParam);
                // Zero rows means the detail is missing or its timestamp no longer matches; the
                // transaction is undone and the concurrency error code is returned instead of a
                // row count.
                if (iResult == 0)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                    return (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                }

                //修改上一条纪录
                stringBuilder.Clear();
                // Closes the newest record found above by writing its end date and the caller's
                // Remarks; the record's own ID and the account both have to match.
                stringBuilder.Append("update TP_PC_GMouldRecord");
                stringBuilder.Append(" set ENDDATE = :ENDDATE");
                stringBuilder.Append(",Remarks = :Remarks");
                stringBuilder.Append(" where GMouldRecordID= :GMouldRecordID");
                stringBuilder.Append(" and ACCOUNTID= :ACCOUNTID");
                // End date rule: the caller's EndTime when it has a value, otherwise the account
                // date read earlier, so a null EndTime never reaches the database as null.
                DateTime? endtime = ServerTime;
                if (EndTime.HasValue)
                {
                    endtime = EndTime.Value;
                }
                OracleParameter[] record_oParam = { 
                                                    new OracleParameter(":ENDDATE",OracleDbType.Date,endtime, ParameterDirection.Input),
                                                    new OracleParameter(":Remarks",OracleDbType.NVarchar2,Remarks, ParameterDirection.Input),
                                                    new OracleParameter(":GMouldRecordID",OracleDbType.Int32, id, ParameterDirection.Input),
                                                    new OracleParameter(":ACCOUNTID",OracleDbType.Int32, user.AccountID, ParameterDirection.Input)
                                               };
                iResult = dbTransactionClass.ExecuteNonQuery(stringBuilder.ToString(), record_oParam);
                // If the record row is gone by now, the detail change made above is rolled back
                // too, and 0 is returned to the caller.
                if (iResult == 0)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                    return iResult;
                }
                // Both updates matched a row, so they are committed together; iResult still holds
                // the record update's count.
                dbTransactionClass.Commit();
                dbTransactionClass.Disconnect();
            }
            catch (Exception e)
            {

                // Rollback and Disconnect run only while the connection reports Open; the
                // exception is then rethrown so the caller sees the failure.
                if (dbTransactionClass.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                }

                throw e;
            }
            finally
            {

                // Runs on every exit, including the early returns above, and disconnects only if
                // the connection is still open.
                if (dbTransactionClass.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransactionClass.Disconnect();
                }
            }
            // Reached only after a commit, with the affected-row count of the record update.
            return iResult;
        }

        /// <summary>
        /// 更换模具并录入历史记录实现方法
        /// </summary>
        /// <param name="detailEntity">产线产品明细实体</param>
        /// <param name="historyEntity">模具历史记录实体</param>
        /// <param name="user">用户信息</param>
        /// <returns>操作结果</returns>
        public static int ChangeDetailEnd(GroutingLineDetailEntity detailEntity, GMouldHistoryEntity historyEntity, SUserInfo user)
        {
            // Holds the concurrency error code, 0 when the record update matches nothing, or the
            // record update's row count after commit.
            int iResult = 0;
            // A single transaction covers the detail update, the history insert and the record
            // update, so a failure in any of them undoes all three.
            IDBTransaction dbTransactionClass = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                dbTransactionClass.Connect();
                int id = 0;
                // Only the newest record ID is needed here; after the descending sort, row 0 is
                // the record whose end date is set below.
                stringBuilder.Append("Select GMouldRecordID from TP_PC_GMouldRecord");
                stringBuilder.Append(" where GroutingLineDetailID=:GroutingLineDetailID and GroutingLineID=:GroutingLineID");
                stringBuilder.Append(" and AccountId=:AccountId Order by GMouldRecordID Desc");

                OracleParameter[] parameters = {
                                                    new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingLineID",OracleDbType.Int32, detailEntity.GROUTINGLINEID, ParameterDirection.Input),
                                                    new OracleParameter(":AccountId",OracleDbType.Int32, user.AccountID, ParameterDirection.Input)
                                                };
                DataSet ds = dbTransactionClass.GetSqlResultToDs(stringBuilder.ToString(), parameters);
                // With no matching record, Rows[0] throws and the catch block rolls back before
                // anything has been written.
                id = Convert.ToInt32(ds.Tables[0].Rows[0][0]);
                DateTime ServerTime = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbTransactionClass, user);
                stringBuilder.Clear();
                // Puts the new mould on the detail row: mould code, count, status and start date,
                // guarded by OPTimeStamp like the other detail updates.
                stringBuilder.Append("update TP_PC_GroutingLineDetail set ");
                stringBuilder.Append("MouldCode =:MouldCode,");
                stringBuilder.Append("GroutingCount =:GroutingCount,");
                stringBuilder.Append("GMouldStatus =:GMouldStatus,");
                stringBuilder.Append("BeginUsedDate =to_date(:BeginUsedDate,'yyyy-mm-dd hh24:mi:ss'),");
                stringBuilder.Append("UpdateUserID =:UpdateUserID");
                stringBuilder.Append(" where GroutingLineDetailID =:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp");

                // BeginUsedDate is sent as text holding only the year-month-day part of
                // BEGINUSEDDATE, which to_date converts on the server; the record update below
                // instead binds the full DateTime.
                OracleParameter[] oParam = { 
                                                new OracleParameter(":MouldCode",OracleDbType.NVarchar2,detailEntity.MOULDCODE, ParameterDirection.Input),
                                                new OracleParameter(":GroutingCount",OracleDbType.Decimal,detailEntity.GROUTINGCOUNT, ParameterDirection.Input),
                                                new OracleParameter(":GMouldStatus",OracleDbType.Int32, detailEntity.MOULDSTATUS, ParameterDirection.Input),
                                                new OracleParameter(":BeginUsedDate",OracleDbType.NVarchar2,detailEntity.BEGINUSEDDATE.ToString("yyyy-MM-dd"), ParameterDirection.Input),
                                                new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                                                new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,detailEntity.OPTIMESTAMP, ParameterDirection.Input)
                                               };
                iResult = dbTransactionClass.ExecuteNonQuery(stringBuilder.ToString(), oParam);
                // A stale or missing detail row undoes the transaction and reports the concurrency
                // error code before any history is written.
                if (iResult == 0)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                    return (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                }

                #region 录入历史记录
                int resultCount = 0;
                stringBuilder.Clear();
                //自定义ID来源于SEQ_PC_GMouldHistory_ID
                stringBuilder.Append("select SEQ_PC_GMouldHistory_ID.nextval from dual");
                // The sequence value comes back as a string and is converted to an int; a value
                // that cannot be converted throws, and the catch block rolls back.
                int historyID = Convert.ToInt32(dbTransactionClass.GetSqlResultToStr(stringBuilder.ToString(), null));
                stringBuilder.Clear();

                // The history row for the mould being replaced takes every value from
                // historyEntity, except the account and creator, which come from the user, and the
                // creation time, which comes from the local clock.
                stringBuilder.Append("Insert into TP_PC_GMouldHistory");
                stringBuilder.Append("(GMouldHistoryID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                stringBuilder.Append("BeginUsedDate,EndUsedDate,Remarks,AccountID,CreateTime,CreateUserID)");
                stringBuilder.Append(" Values(:GMouldHistoryID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                stringBuilder.Append(":BeginUsedDate,:EndUsedDate,:Remarks,:AccountID,:CreateTime,:CreateUserID)");
                OracleParameter[] history_oParam = 
                                                {
                                                    new OracleParameter(":GMouldHistoryID",OracleDbType.Int32, historyID, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingLineID",OracleDbType.Int32, historyEntity.GROUTINGLINEID, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, historyEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                                                    new OracleParameter(":GoodsID",OracleDbType.Int32,historyEntity.GOODSID, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2,historyEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
                                                    new OracleParameter(":MouldCode",OracleDbType.NVarchar2, historyEntity.MouldCode, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingCount",OracleDbType.Decimal,historyEntity.GROUTINGCOUNT, ParameterDirection.Input),
                                                    new OracleParameter(":BeginUsedDate", OracleDbType.Date,historyEntity.BEGINUSEDDATE, ParameterDirection.Input),
                                                    new OracleParameter(":EndUsedDate",OracleDbType.Date,historyEntity.ENDUSEDDATE, ParameterDirection.Input),
                                                    new OracleParameter(":Remarks",OracleDbType.NVarchar2, historyEntity.REMARKS, ParameterDirection.Input),
                                                    new OracleParameter(":AccountID",OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                                                    new OracleParameter(":CreateTime",OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                                                    new OracleParameter(":CreateUserID",OracleDbType.Int32, user.UserID, ParameterDirection.Input)
                                                };
                // The insert runs inside the same transaction, so a later rollback also removes
                // this history row.
                resultCount = dbTransactionClass.ExecuteNonQuery(stringBuilder.ToString(), history_oParam);

                //修改上一条纪录
                stringBuilder.Clear();
                // Closes the newest record. Its end date is the detail's new BEGINUSEDDATE, so the
                // old record ends at the moment the new mould starts.
                stringBuilder.Append("update TP_PC_GMouldRecord");
                stringBuilder.Append(" set ENDDATE = :ENDDATE");
                stringBuilder.Append(" where GMouldRecordID= :GMouldRecordID");
                stringBuilder.Append(" and ACCOUNTID= :ACCOUNTID");
                OracleParameter[] record_oParam = { 
                                                    new OracleParameter(":ENDDATE",OracleDbType.Date,detailEntity.BEGINUSEDDATE, ParameterDirection.Input),
                                                    new OracleParameter(":GMouldRecordID",OracleDbType.Int32, id, ParameterDirection.Input),
                                                    new OracleParameter(":ACCOUNTID",OracleDbType.Int32, user.AccountID, ParameterDirection.Input)
                                               };
                iResult = dbTransactionClass.ExecuteNonQuery(stringBuilder.ToString(), record_oParam);
                // Zero rows here rolls back both the detail update and the history insert, and 0
                // is returned.
                if (iResult == 0)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                    return iResult;
                }

                #endregion

                // All three statements are committed together; iResult holds the record update's
                // row count.
                dbTransactionClass.Commit();
                dbTransactionClass.Disconnect();
            }
            catch (Exception e)
            {

                // Roll back only while the connection reports Open, then rethrow to the caller.
                if (dbTransactionClass.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                }

                throw e;
            }
            finally
            {

                // Runs on every exit, including the early returns, and closes a connection that is
                // still open.
                if (dbTransactionClass.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransactionClass.Disconnect();
                }
            }
            // The record update's row count, returned after a successful commit.
            return iResult;
        }

        /// <summary>
        /// 产品停产实现方法
        /// </summary>
        /// <param name="detailEntity">产线产品明细实体</param>
        /// <param name="recordEntity">开停纪录实体</param>
        /// <param name="user">用户信息</param>
        /// <returns>操作结果</returns>
        public static int StopDetail(GroutingLineDetailEntity detailEntity, GMouldRecordEntity recordEntity, SUserInfo user)
        {
            // Holds the concurrency error code on a stale detail, otherwise the detail update's
            // row count.
            int iResult = 0;
            // A single transaction ties the detail update to the record insert, so the new record
            // is never stored without the detail change.
            IDBTransaction dbTransactionClass = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbTransactionClass.Connect();
                StringBuilder stringBuilder = new StringBuilder();
                // Rewrites the detail row's columns from detailEntity, including line, product,
                // account and creation fields, with the update guarded by OPTimeStamp.
                stringBuilder.Append("update TP_PC_GroutingLineDetail");
                stringBuilder.Append(" set GroutingLineID =:GroutingLineID,");
                stringBuilder.Append("GroutingMouldCode =:GroutingMouldCode,");
                stringBuilder.Append("GoodsID =:GoodsID,");
                stringBuilder.Append("GroutingCount =:GroutingCount,");
                stringBuilder.Append("GMouldStatus =:GMouldStatus,");
                stringBuilder.Append("BeginUsedDate =to_date(:BeginUsedDate,'yyyy-mm-dd hh24:mi:ss'),");
                stringBuilder.Append("Remarks =:Remarks,");
                stringBuilder.Append("AccountID =:AccountID,");
                stringBuilder.Append("CreateTime =to_date(:CreateTime,'yyyy-mm-dd hh24:mi:ss'),");
                stringBuilder.Append("CreateUserID =:CreateUserID,");
                stringBuilder.Append("UpdateTime =to_date(:UpdateTime,'yyyy-mm-dd hh24:mi:ss'),");
                stringBuilder.Append("UpdateUserID =:UpdateUserID");
                stringBuilder.Append(" where GroutingLineDetailID =:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp");

                // Dates are passed as invariant-culture text in the same pattern the to_date calls
                // parse, so the thread culture cannot change the digits or separators. UpdateTime
                // comes from the local clock of the machine running this code.
                OracleParameter[] oParam = { 
                                                new OracleParameter(":GroutingLineID",OracleDbType.Int32,detailEntity.GROUTINGLINEID, ParameterDirection.Input),
                                                new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2,detailEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
                                                new OracleParameter(":GoodsID",OracleDbType.Int32, detailEntity.GOODSID, ParameterDirection.Input),
                                                new OracleParameter(":GroutingCount",OracleDbType.Decimal,detailEntity.GROUTINGCOUNT, ParameterDirection.Input),
                                                new OracleParameter(":GMouldStatus",OracleDbType.Int32, detailEntity.MOULDSTATUS, ParameterDirection.Input),
                                                new OracleParameter(":BeginUsedDate",OracleDbType.NVarchar2,detailEntity.BEGINUSEDDATE.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ParameterDirection.Input),
                                                new OracleParameter(":Remarks",OracleDbType.NVarchar2,detailEntity.REMARKS, ParameterDirection.Input),
                                                new OracleParameter(":AccountID",OracleDbType.Int32, detailEntity.ACCOUNTID, ParameterDirection.Input),
                                                new OracleParameter(":CreateTime",OracleDbType.NVarchar2,detailEntity.CREATETIME.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ParameterDirection.Input),
                                                new OracleParameter(":CreateUserID", OracleDbType.Int32, detailEntity.CREATEUSERID, ParameterDirection.Input),
                                                new OracleParameter(":UpdateTime",OracleDbType.NVarchar2,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ParameterDirection.Input),
                                                new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                                                new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,detailEntity.OPTIMESTAMP, ParameterDirection.Input)
                                               };
                iResult = dbTransactionClass.ExecuteNonQuery(stringBuilder.ToString(), oParam);
                // Zero rows means the detail changed after it was read or does not exist; the
                // method rolls back and returns the concurrency error code before the record
                // insert.
                if (iResult == 0)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                    return (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                }

                #region 录入开停纪录
                int resultCount = 0;
                stringBuilder.Clear();
                //自定义ID来源于SEQ_PC_GMouldRecord_ID
                stringBuilder.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                int recordID = Convert.ToInt32(dbTransactionClass.GetSqlResultToStr(stringBuilder.ToString(), null));
                stringBuilder.Clear();

                // Opens a new record. EndDate is bound as DBNull so it stays empty until a
                // ChangeDetailEnd overload later selects this row as the newest record and sets
                // it. The record type column takes recordEntity.RESUMETYPE.
                stringBuilder.Append("Insert into TP_PC_GMouldRecord");
                stringBuilder.Append("(GMouldRecordID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                stringBuilder.Append("GMouldRecordType,BeginDate,EndDate,Rreason,Remarks,AccountID,CreateTime,CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                stringBuilder.Append("VALUES(:GMouldRecordID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                stringBuilder.Append(":GMouldRecordType,:BeginDate,:EndDate,:Rreason,:Remarks,:AccountID,:CreateTime,:CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                // The creation time, update time and OPTimeStamp all come from the local clock.
                // AccountID comes from the user here, whereas the detail update above takes it
                // from detailEntity.
                OracleParameter[] record_oParam = 
                                                {
                                                    new OracleParameter(":GMouldRecordID",OracleDbType.Int32, recordID, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingLineID",OracleDbType.Int32, recordEntity.GROUTINGLINEID, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, recordEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                                                    new OracleParameter(":GoodsID",OracleDbType.Int32,recordEntity.GOODSID, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2,recordEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
                                                    new OracleParameter(":MouldCode",OracleDbType.NVarchar2, recordEntity.MouldCode, ParameterDirection.Input),
                                                    new OracleParameter(":GroutingCount",OracleDbType.Decimal,recordEntity.GROUTINGCOUNT, ParameterDirection.Input),
                                                    new OracleParameter(":GMouldRecordType",OracleDbType.Int32, recordEntity.RESUMETYPE, ParameterDirection.Input),
                                                    new OracleParameter(":BeginDate", OracleDbType.Date,recordEntity.BEGINDATE, ParameterDirection.Input),
                                                    new OracleParameter(":EndDate",OracleDbType.Date,DBNull.Value, ParameterDirection.Input),
                                                    new OracleParameter(":Rreason",OracleDbType.NVarchar2,recordEntity.RREASON, ParameterDirection.Input),
                                                    new OracleParameter(":Remarks",OracleDbType.NVarchar2, recordEntity.REMARKS, ParameterDirection.Input),
                                                    new OracleParameter(":AccountID",OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                                                    new OracleParameter(":CreateTime",OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                                                    new OracleParameter(":CreateUserID",OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                                    new OracleParameter(":UpdateTime",OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                                                    new OracleParameter(":UpdateUserID",OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                                    new OracleParameter(":OPTimeStamp",OracleDbType.Date, DateTime.Now, ParameterDirection.Input)
                                                };
                // The insert runs in the same transaction as the detail update, and the two are
                // committed together below.
                resultCount = dbTransactionClass.ExecuteNonQuery(stringBuilder.ToString(), record_oParam);

                #endregion

                // Both statements are committed; iResult still holds the detail update's count.
                dbTransactionClass.Commit();
                dbTransactionClass.Disconnect();
            }
            catch (Exception e)
            {

                // Roll back only while the connection reports Open, then rethrow so the caller
                // sees the failure.
                if (dbTransactionClass.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                }

                throw e;
            }
            finally
            {

                // Disconnects on every exit path if the connection is still open.
                if (dbTransactionClass.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransactionClass.Disconnect();
                }
            }
            // The detail update's row count; the insert's count is held in resultCount instead.
            return iResult;
        }

        /// <summary>
        /// 产品复产实现方法
        /// </summary>
        /// <param name="GroutingLineDetailID">产线产品明细ID</param>
        /// <param name="user">用户信息</param>
        /// <returns>操作结果</returns>
        public static int StartDetail(int GroutingLineDetailID, SUserInfo user)
        {
            // Holds the number of detail rows set back to status 1.
            int iResult = 0;
            IDBTransaction dbTransactionClass = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbTransactionClass.Connect();
                StringBuilder stringBuilder = new StringBuilder();
                // Status is set to the literal 1. There is no OPTimeStamp check, and the record
                // table is not touched, so any open record left by StopDetail keeps its null end
                // date.
                stringBuilder.Append("update TP_PC_GroutingLineDetail");
                stringBuilder.Append(" set GMouldStatus =1");
                stringBuilder.Append(" where GroutingLineDetailID =:GroutingLineDetailID");

                OracleParameter[] oParam = { 
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, GroutingLineDetailID, ParameterDirection.Input)
                                               };
                // Only the detail ID is bound; concurrent edits to the row are not detected here.
                iResult = dbTransactionClass.ExecuteNonQuery(stringBuilder.ToString(), oParam);
                // Zero rows means no detail has this ID: the unchanged transaction is rolled back
                // and 0 is returned without throwing. Otherwise the update is committed.
                if (iResult == 0)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                }
                else
                {
                    dbTransactionClass.Commit();
                    dbTransactionClass.Disconnect();
                }
            }
            catch (Exception e)
            {
                // Roll back only while the connection reports Open, then rethrow to the caller.
                if (dbTransactionClass.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransactionClass.Rollback();
                    dbTransactionClass.Disconnect();
                }

                throw e;
            }
            finally
            {

                // Disconnects on every exit path if the connection is still open.
                if (dbTransactionClass.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransactionClass.Disconnect();
                }
            }
            // 0 when no row matched the ID, otherwise the number of rows updated and committed.
            return iResult;
        }
    }
}
