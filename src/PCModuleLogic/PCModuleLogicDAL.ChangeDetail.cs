/*
 * Two overloads record a mould change on a grouting line detail row, with all writes made through
 * one Oracle transaction. Each first updates the detail row, guarded by its OPTimeStamp, and
 * returns an optimistic-lock error code if no row matches. For mould-change records it then finds
 * the newest mould record for that line, detail and account and sets its end date. It then inserts
 * a new, open mould record whose ID comes from a sequence. The first overload also inserts a
 * history row, while the second changes only the detail status. Failures roll back and rethrow to
 * the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

using Oracle.DataAccess.Client;

using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;

using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// 更换模具
        /// </summary>
        public static int ChangeDetail(GroutingLineDetailEntity detailEntity, GMouldRecordEntity recordEntity, GMouldHistoryEntity historyEntity, SUserInfo user)
        {
            // Holds the number of detail rows changed by the guarded update. It is checked for
            // zero and becomes the return value on success, so a caller gets a row count there and
            // an error code on a timestamp mismatch.
            int iRetCount = 0;
            int iRetCount1 = 0;
            // Created outside the try so that the catch block can still inspect its connection
            // state and roll back.
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // Every statement below goes through this same transaction object, so the detail
                // update, the end-date update and the inserts are committed together at the end or
                // rolled back together.
                dbTransaction.Connect();
                DateTime accountdate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbTransaction, user);

                #region 修改状态 (必走)  //无论如何都要恢复模具状态
                StringBuilder strSql = new StringBuilder();
                // Rewrites the remarks, mould code, grouting count, status and begin-used date and
                // stamps the updating user. The OPTimeStamp condition turns this into an
                // optimistic concurrency check: if anyone changed the row after the caller read
                // it, the stored timestamp no longer matches and zero rows are updated.
                strSql.Append("update TP_PC_GroutingLineDetail set ");
                strSql.Append("remarks =:remarks,");
                strSql.Append("MouldCode =:MouldCode,");
                strSql.Append("GroutingCount =:GroutingCount,");
                strSql.Append("GMouldStatus =:GMouldStatus,");
                // BeginUsedDate is bound as a Varchar2 string and converted with to_date, so the
                // entity must hold text shaped as four-digit year, month and day separated by
                // hyphens, then a 24-hour time with colons. A differently formatted string makes
                // Oracle raise an error, which the catch turns into a rollback.
                strSql.Append("BeginUsedDate =to_date(:BeginUsedDate,'yyyy-mm-dd hh24:mi:ss'),");
                strSql.Append("UpdateUserID =:UpdateUserID");
                strSql.Append(" where GroutingLineDetailID =:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp");

                // Parameters are listed in the same order as their placeholders in the statement,
                // so the binding stays correct whether the provider binds by position or by name.
                // Keep the two in step when adding a column.
                OracleParameter[] oracleParameter = new OracleParameter[]{
                     new OracleParameter(":remarks", OracleDbType.Varchar2,detailEntity.REMARKS, ParameterDirection.Input),                   
                     new OracleParameter(":MouldCode", OracleDbType.Varchar2,detailEntity.MOULDCODE, ParameterDirection.Input),
                     new OracleParameter(":GroutingCount", OracleDbType.Decimal,detailEntity.GROUTINGCOUNT, ParameterDirection.Input),
                     new OracleParameter(":GMouldStatus", OracleDbType.Int32,detailEntity.MOULDSTATUS, ParameterDirection.Input),
                     new OracleParameter(":BeginUsedDate", OracleDbType.Varchar2,detailEntity.BEGINUSEDDATE, ParameterDirection.Input),                   
                     new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                     new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                     new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp,detailEntity.OPTIMESTAMP, ParameterDirection.Input)
                 };
                // ExecuteNonQuery returns the number of rows the update touched, which is 0 or 1
                // for a single detail ID.
                iRetCount = dbTransaction.ExecuteNonQuery(strSql.ToString(), oracleParameter);

                // Zero means the detail ID does not exist or the caller's timestamp is stale.
                // Nothing else has been written yet, so the rollback undoes only this statement,
                // and the method returns the error code instead of a row count.
                if (iRetCount == 0)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                    return (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                }
                #endregion

                // Only the mould-change record type closes the previous mould record. Any other
                // type goes straight to inserting the new record, and the older records keep their
                // end dates.
                if (recordEntity.RESUMETYPE == Convert.ToInt32(Constant.GMouldRecordType.MouldChange))
                {
                    #region 修改模具履历表使用结束日期
                    int iGMouldRecordID = 0;
                    strSql.Clear();
                    // Sorting descending by GMouldRecordID puts the record with the highest ID for
                    // this line, detail and account in row 0. That record is the one treated as
                    // current and closed below.
                    strSql.Append("Select GMouldRecordID from TP_PC_GMouldRecord where ");
                    strSql.Append(" GroutingLineDetailID=:GroutingLineDetailID and GroutingLineID=:GroutingLineID");
                    strSql.Append(" and AccountId=:AccountId Order by GMouldRecordID Desc");

                    OracleParameter[] oraclepar0 = new OracleParameter[]{
                    new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,recordEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineID", OracleDbType.Int32,recordEntity.GROUTINGLINEID, ParameterDirection.Input), 
                    new OracleParameter(":AccountId", OracleDbType.Int32,user.AccountID, ParameterDirection.Input)};

                    DataSet dsMouldHistory = dbTransaction.GetSqlResultToDs(strSql.ToString(), oraclepar0);
                    // If no earlier record exists, the result table has no rows and Rows[0]
                    // throws. The catch then rolls back the detail update and rethrows, so the
                    // whole change fails.
                    iGMouldRecordID = Convert.ToInt32(dsMouldHistory.Tables[0].Rows[0][0]);

                    strSql.Clear();
                    // Sets the end date of the newest record to the new mould's begin-used date,
                    // so the old record ends at the moment the new one starts. The ACCOUNTID
                    // filter repeats the account scoping used in the lookup.
                    strSql.Append("update TP_PC_GMouldRecord");
                    strSql.Append(" set ENDDATE = :ENDDATE");
                    strSql.Append(" where GMouldRecordID= :GMouldRecordID");
                    strSql.Append(" and ACCOUNTID= :ACCOUNTID");
                    OracleParameter[] oraclepar1 = new OracleParameter[]{
                    new OracleParameter(":ENDDATE", OracleDbType.Date,detailEntity.BEGINUSEDDATE, ParameterDirection.Input),
                    new OracleParameter(":GMouldRecordID", OracleDbType.Int32,iGMouldRecordID, ParameterDirection.Input), 
                    new OracleParameter(":ACCOUNTID", OracleDbType.Int32,user.AccountID, ParameterDirection.Input)};
                    // The update runs inside the transaction, so the closed end date is kept only
                    // if the commit below is reached.
                    iRetCount1 = dbTransaction.ExecuteNonQuery(strSql.ToString(), oraclepar1);  //更新
                    #endregion
                }

                #region 增加模具记录
                int iRetCount2 = 0;
                int id = 0;
                strSql.Clear();
                // The next value of the sequence is fetched in its own round trip so that the new
                // record's key is known before the insert. A sequence value is consumed even if
                // the transaction later rolls back, so record IDs can have gaps.
                strSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                // GetSqlResultToStr returns the single value as text, which Convert.ToInt32 parses
                // back into the integer key.
                id = Convert.ToInt32(dbTransaction.GetSqlResultToStr(strSql.ToString()));
                strSql.Clear();
                // EndDate is inserted as DBNull, which leaves the new record open until the next
                // mould change closes it through the lookup above. CreateTime, UpdateTime and
                // OPTimeStamp use the application server's clock through DateTime.Now, not
                // database time.
                strSql.Append("Insert into TP_PC_GMouldRecord");
                strSql.Append("(GMouldRecordID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                strSql.Append("GMouldRecordType,BeginDate,EndDate,Rreason,Remarks,AccountID,CreateTime,CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                strSql.Append("VALUES(:GMouldRecordID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                strSql.Append(":GMouldRecordType,:BeginDate,:EndDate,:Rreason,:Remarks,:AccountID,:CreateTime,:CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                OracleParameter[] oracleParameter1 = new OracleParameter[]
                {
                    new OracleParameter(":GMouldRecordID", OracleDbType.Int32, id, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineID", OracleDbType.Int32, recordEntity.GROUTINGLINEID, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, recordEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                    new OracleParameter(":GoodsID", OracleDbType.Int32, recordEntity.GOODSID, ParameterDirection.Input),
                    new OracleParameter(":GroutingMouldCode", OracleDbType.Varchar2, recordEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
                    new OracleParameter(":MouldCode", OracleDbType.Varchar2, recordEntity.MouldCode, ParameterDirection.Input),
                    new OracleParameter(":GroutingCount", OracleDbType.Decimal, recordEntity.GROUTINGCOUNT, ParameterDirection.Input),
                    new OracleParameter(":GMouldRecordType", OracleDbType.Int32, recordEntity.RESUMETYPE, ParameterDirection.Input),
                    new OracleParameter(":BeginDate", OracleDbType.Date, recordEntity.BEGINDATE, ParameterDirection.Input),
                    new OracleParameter(":EndDate", OracleDbType.Date, DBNull.Value, ParameterDirection.Input),
                    new OracleParameter(":Rreason", OracleDbType.Varchar2, recordEntity.RREASON, ParameterDirection.Input),
                    new OracleParameter(":Remarks", OracleDbType.Varchar2, recordEntity.REMARKS, ParameterDirection.Input),
                    new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                    new OracleParameter(":CreateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),              
                    new OracleParameter(":UpdateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                    new OracleParameter(":OPTimeStamp", OracleDbType.Date, DateTime.Now, ParameterDirection.Input)
                    };
                iRetCount2 = dbTransaction.ExecuteNonQuery(strSql.ToString(), oracleParameter1);

                int iRetCount3 = 0;
                strSql.Clear();
                strSql.Append("select SEQ_PC_GMouldHistory_ID.nextval from dual");
                // History rows draw their keys from a separate sequence, so a history ID and a
                // mould record ID made in the same call are unrelated numbers.
                int hid = Convert.ToInt32(dbTransaction.GetSqlResultToStr(strSql.ToString()));

                strSql.Clear();
                // Every column of the history row comes from historyEntity, including both the
                // begin and end used dates, and not from the record inserted just before. The
                // caller must fill that entity to agree with recordEntity.
                strSql.Append("Insert into TP_PC_GMouldHistory");
                strSql.Append("(GMouldHistoryID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                strSql.Append("BeginUsedDate,EndUsedDate,Remarks,AccountID,CreateTime,CreateUserID)");
                strSql.Append(" Values(:GMouldHistoryID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                strSql.Append(":BeginUsedDate,:EndUsedDate,:Remarks,:AccountID,:CreateTime,:CreateUserID)");

                OracleParameter[] oracleParameter2 = new OracleParameter[]
                {
                    new OracleParameter(":GMouldHistoryID",OracleDbType.Int32,hid, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineID", OracleDbType.Int32, historyEntity.GROUTINGLINEID, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, historyEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                    new OracleParameter(":GoodsID", OracleDbType.Int32, historyEntity.GOODSID, ParameterDirection.Input),
                    new OracleParameter(":GroutingMouldCode", OracleDbType.Varchar2, historyEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
                    new OracleParameter(":MouldCode", OracleDbType.Varchar2, historyEntity.MouldCode, ParameterDirection.Input),
                    new OracleParameter(":GroutingCount", OracleDbType.Decimal, historyEntity.GROUTINGCOUNT, ParameterDirection.Input),
                    new OracleParameter(":BeginUsedDate", OracleDbType.Date, historyEntity.BEGINUSEDDATE, ParameterDirection.Input),
                    new OracleParameter(":EndUsedDate", OracleDbType.Date, historyEntity.ENDUSEDDATE, ParameterDirection.Input),
                    new OracleParameter(":Remarks", OracleDbType.Varchar2, historyEntity.REMARKS, ParameterDirection.Input),
                    new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                    new OracleParameter(":CreateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input) 
                };
                //执行添加
                iRetCount3 = dbTransaction.ExecuteNonQuery(strSql.ToString(), oracleParameter2);
                #endregion

                if (iRetCount == 0)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                    return iRetCount;
                }

                // The commit makes the detail update, the end-date change and both inserts durable
                // in one step. Disconnect then releases the connection on this success path.
                dbTransaction.Commit();
                dbTransaction.Disconnect();
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the connection is open. Otherwise the exception
                // propagates with no database call.
                if (dbTransaction.ConnState == ConnectionState.Open)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                }
                throw ex;//抛出错误到调用层

            }
            // On success this is the detail-update row count from the first statement.
            return iRetCount;
        }

        /// <summary>
        /// 更换模具(上下料修改模具状态)
        /// </summary>
        public static int ChangeDetail(GroutingLineDetailEntity detailEntity, GMouldRecordEntity recordEntity, SUserInfo user)
        {
            // Plays the same roles as in the first overload: the detail update count doubles as
            // the return value.
            int iRetCount = 0;
            int iRetCount1 = 0;
            // Created before the try so that both the catch and the finally block can test its
            // state.
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbTransaction.Connect();
                DateTime accountdate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbTransaction, user);

                #region 修改状态 (必走)  //无论如何都要恢复模具状态
                StringBuilder strSql = new StringBuilder();
                // Changes only the status and the updating user. The mould code, count, remarks
                // and begin date on the detail row stay unchanged, but the same timestamp guard
                // applies.
                strSql.Append("update TP_PC_GroutingLineDetail");
                strSql.Append(" set GMouldStatus =:GMouldStatus,");
                strSql.Append(" UpdateUserID =:UpdateUserID");
                strSql.Append(" where GroutingLineDetailID =:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp");

                OracleParameter[] oracleParameter = new OracleParameter[]{                                      
                     new OracleParameter(":GMouldStatus", OracleDbType.Int32,detailEntity.MOULDSTATUS, ParameterDirection.Input),                 
                     new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                     new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                     new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp,detailEntity.OPTIMESTAMP, ParameterDirection.Input)
                 };
                iRetCount = dbTransaction.ExecuteNonQuery(strSql.ToString(), oracleParameter);

                // A zero count means a missing or stale row, handled as in the first overload with
                // the optimistic-lock error code.
                if (iRetCount == 0)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                    return (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                }
                #endregion

                // As in the first overload, only mould-change records close the newest earlier
                // record.
                if (recordEntity.RESUMETYPE == Convert.ToInt32(Constant.GMouldRecordType.MouldChange))
                {
                    #region 修改模具履历表使用结束日期
                    int iGMouldRecordID = 0;
                    // The lookup uses a second connection opened outside the transaction. It
                    // therefore sees only committed data, not the detail update still pending in
                    // dbTransaction, while the end-date update below goes back through the
                    // transaction.
                    IDBConnection dbConnection = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                    try
                    {
                        dbConnection.Open();
                        strSql.Clear();
                        strSql.Append("Select GMouldRecordID from TP_PC_GMouldRecord where ");
                        strSql.Append(" GroutingLineDetailID=:GroutingLineDetailID and GroutingLineID=:GroutingLineID");
                        strSql.Append(" and AccountId=:AccountId Order by GMouldRecordID Desc");

                        OracleParameter[] oraclepar0 = new OracleParameter[]{
                            new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,recordEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                            new OracleParameter(":GroutingLineID", OracleDbType.Int32,recordEntity.GROUTINGLINEID, ParameterDirection.Input), 
                            new OracleParameter(":AccountId", OracleDbType.Int32,user.AccountID, ParameterDirection.Input)};

                        // The query orders by descending ID, so row 0 is the newest matching
                        // record. An empty result makes Rows[0] throw into the inner catch.
                        DataSet dsMouldHistory = dbConnection.GetSqlResultToDs(strSql.ToString(), oraclepar0);
                        iGMouldRecordID = Convert.ToInt32(dsMouldHistory.Tables[0].Rows[0][0]);
                        // The secondary connection is closed as soon as the ID is read, before the
                        // write through the transaction.
                        dbConnection.Close();

                        strSql.Clear();
                        strSql.Append("update TP_PC_GMouldRecord");
                        strSql.Append(" set ENDDATE = :ENDDATE");
                        strSql.Append(" where GMouldRecordID= :GMouldRecordID");
                        strSql.Append(" and ACCOUNTID= :ACCOUNTID");
                        // The end date here comes from recordEntity.BEGINDATE, whereas the first
                        // overload uses detailEntity.BEGINUSEDDATE. Each closes the old record at
                        // the begin date of the record being inserted.
                        OracleParameter[] oraclepar1 = new OracleParameter[]{
                            new OracleParameter(":ENDDATE", OracleDbType.Date,recordEntity.BEGINDATE, ParameterDirection.Input),
                            new OracleParameter(":GMouldRecordID", OracleDbType.Int32,iGMouldRecordID, ParameterDirection.Input), 
                            new OracleParameter(":ACCOUNTID", OracleDbType.Int32,user.AccountID, ParameterDirection.Input)};
                        iRetCount1 = dbTransaction.ExecuteNonQuery(strSql.ToString(), oraclepar1);  //更新
                    }
                    catch (Exception ex)
                    {
                        // The inner catch only closes the secondary connection. Rethrowing hands
                        // the exception to the outer catch, which rolls back the transaction.
                        if (dbConnection.ConnState == ConnectionState.Open)
                        {
                            dbConnection.Close();
                        }
                        throw ex;//抛出错误到调用层
                    }
                    #endregion
                }

                #region 增加模具记录
                int iRetCount2 = 0;
                int id = 0;
                strSql.Clear();
                strSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                id = Convert.ToInt32(dbTransaction.GetSqlResultToStr(strSql.ToString()));
                strSql.Clear();
                strSql.Append("Insert into TP_PC_GMouldRecord");
                strSql.Append("(GMouldRecordID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                strSql.Append("GMouldRecordType,BeginDate,EndDate,Rreason,Remarks,AccountID,CreateTime,CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                strSql.Append("VALUES(:GMouldRecordID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                strSql.Append(":GMouldRecordType,:BeginDate,:EndDate,:Rreason,:Remarks,:AccountID,:CreateTime,:CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                // Inserts the same open mould record as the first overload, with EndDate as DBNull
                // and server-clock timestamps. This overload writes no history row.
                OracleParameter[] oracleParameter1 = new OracleParameter[]
                {
                    new OracleParameter(":GMouldRecordID", OracleDbType.Int32, id, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineID", OracleDbType.Int32, recordEntity.GROUTINGLINEID, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, recordEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                    new OracleParameter(":GoodsID", OracleDbType.Int32, recordEntity.GOODSID, ParameterDirection.Input),
                    new OracleParameter(":GroutingMouldCode", OracleDbType.Varchar2, recordEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
                    new OracleParameter(":MouldCode", OracleDbType.Varchar2, recordEntity.MouldCode, ParameterDirection.Input),
                    new OracleParameter(":GroutingCount", OracleDbType.Decimal, recordEntity.GROUTINGCOUNT, ParameterDirection.Input),
                    new OracleParameter(":GMouldRecordType", OracleDbType.Int32, recordEntity.RESUMETYPE, ParameterDirection.Input),
                    new OracleParameter(":BeginDate", OracleDbType.Date, recordEntity.BEGINDATE, ParameterDirection.Input),
                    new OracleParameter(":EndDate", OracleDbType.Date, DBNull.Value, ParameterDirection.Input),
                    new OracleParameter(":Rreason", OracleDbType.Varchar2, recordEntity.RREASON, ParameterDirection.Input),
                    new OracleParameter(":Remarks", OracleDbType.Varchar2, recordEntity.REMARKS, ParameterDirection.Input),
                    new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                    new OracleParameter(":CreateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),              
                    new OracleParameter(":UpdateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                    new OracleParameter(":OPTimeStamp", OracleDbType.Date, DateTime.Now, ParameterDirection.Input)
                    };
                iRetCount2 = dbTransaction.ExecuteNonQuery(strSql.ToString(), oracleParameter1);
                #endregion

                if (iRetCount == 0)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                    return iRetCount;
                }

                // The commit makes the status change, the end-date update and the new record
                // durable together.
                dbTransaction.Commit();
                dbTransaction.Disconnect();
            }
            catch (Exception ex)
            {
                // Rolls back only while the transaction's connection is still open, then rethrows
                // to the caller.
                if (dbTransaction.ConnState == ConnectionState.Open)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                }
                throw ex;//抛出错误到调用层

            }
            finally
            {
                // Runs on every exit, including the early return after a stale timestamp and after
                // the catch rethrows. The state check means Disconnect is called here only when
                // the connection is still open.
                if(dbTransaction.ConnState == ConnectionState.Open)
                    dbTransaction.Disconnect();
            }
            // On success this returns the detail-update row count; the early returns report the
            // error code or zero instead.
            return iRetCount;
        }

    }
}
