/*
 * Writes grouting line maintenance data and mould record and history rows to Oracle through the
 * project's IDBTransaction wrapper. UpdateGroutingLine and UpdateMouldRecordEndTime each open
 * their own transaction, commit on success, and roll back and rethrow on an exception.
 * UpdateGroutingLine updates the master row under an OPTimeStamp check and then inserts one detail
 * row per list entry, each keyed by a fresh sequence value. UpdateGroutingLineDetail,
 * AddMouldRecord and AddMouldHistory run on a transaction the caller passes in and never commit or
 * disconnect it, so the caller must connect first and commit or roll back afterwards. The methods
 * return affected-row counts or negative status codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        #region 无模架生产->产线维护--------------------------
        /// <summary>    
        /// 修改产线维护的生产模具        
        /// </summary>
        /// <param name="groutingLineEntity"></param>
        /// <param name="detailList"></param>
        /// <param name="user"></param>    
        public static int UpdateGroutingLine(GroutingLineEntity groutingLineEntity, List<GroutingLineDetailEntity> detailList, SUserInfo user)
        {
            // Holds the master update's row count, which is the success return value; detail
            // insert counts are never added to it.
            int iRow = 0;
            // Every statement below runs on this one transaction, so a rollback at any step also
            // undoes the master update and all detail inserts made earlier in the call.
            IDBTransaction oracleTrConn = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // Connect must come before GetAccountDate, because that call already runs a query
                // on this connection.
                oracleTrConn.Connect();

                // The account date comes from CommonModuleLogic and is used as BeginUsedDate for
                // every detail row inserted in this call, not the wall-clock time.
                System.DateTime accountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(oracleTrConn, user);
                // One builder is reused for every statement in this method and is cleared before
                // each new SQL text.
                StringBuilder sbSql = new StringBuilder();//用于生成sql语句
                #region 1.修改产线主表 TP_PC_GroutingLin
                sbSql.Append("update TP_PC_GroutingLine");
                sbSql.Append(" set BuildingNo=:BuildingNo,");
                sbSql.Append("FloorNo=:FloorNo,");
                sbSql.Append("GroutingLineNo=:GroutingLineNo,");
                sbSql.Append("GroutingLineCode=:GroutingLineCode,");
                sbSql.Append("GroutingLineName=:GroutingLineName,");
                sbSql.Append("MouldQuantity=:MouldQuantity,");
                sbSql.Append("GMouldTypeID=:GMouldTypeID,");
                sbSql.Append("UserID=:UserID,");
                sbSql.Append("BeginUsedDate=:BeginUsedDate,");
                sbSql.Append("EndUsedDate=:EndUsedDate,");
                sbSql.Append("GMouldStatus=:GMouldStatus,");
                sbSql.Append("Remarks=:Remarks,");
                sbSql.Append("AccountID=:AccountID,");
                sbSql.Append("ValueFlag=:ValueFlag,");
                sbSql.Append("UpdateTime=:UpdateTime,");
                sbSql.Append("UpdateUserID=:UpdateUserID");

                // The OPTimeStamp condition makes the update optimistic: if the row changed after
                // the caller read it, the stored stamp no longer matches, no row is updated, and
                // the branch below reports a stamp conflict.
                sbSql.Append(" where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp");
                // This sets the end-of-use date on the caller's entity itself, before the
                // parameters read it. With VALUEFLAG 0 it gets the current time; with any other
                // value, for example 1, it is cleared to null so the column is written empty.
                if (groutingLineEntity.VALUEFLAG == 0)
                {
                    groutingLineEntity.ENDUSEDDATE = System.DateTime.Now;
                }
                else
                {
                    groutingLineEntity.ENDUSEDDATE = null;
                }
                // Every parameter is bound by name in the SQL; UpdateTime always takes the server
                // clock and UpdateUserID takes the calling user, not values from the entity.
                OracleParameter[] paramsMaster = { new OracleParameter(":BuildingNo",OracleDbType.Varchar2,groutingLineEntity.BUILDINGNO,ParameterDirection.Input),
                                                 new OracleParameter(":FloorNo",OracleDbType.Varchar2,groutingLineEntity.FLOORNO,ParameterDirection.Input),
                                                  new OracleParameter(":GroutingLineNo",OracleDbType.Varchar2,groutingLineEntity.GROUTINGLINENO,ParameterDirection.Input),
                                                   new OracleParameter(":GroutingLineCode",OracleDbType.Varchar2,groutingLineEntity.GROUTINGLINECODE,ParameterDirection.Input),
                                                    new OracleParameter(":GroutingLineName",OracleDbType.Varchar2,groutingLineEntity.GROUTINGLINENAME,ParameterDirection.Input),
                                                     new OracleParameter(":MouldQuantity",OracleDbType.Decimal,groutingLineEntity.MOULDQUANTITY,ParameterDirection.Input),
                                                      new OracleParameter(":GMouldTypeID",OracleDbType.Int32,groutingLineEntity.MOULDTYPEID,ParameterDirection.Input),
                                                       new OracleParameter(":UserID",OracleDbType.Int32,groutingLineEntity.USERID,ParameterDirection.Input),
                                                        new OracleParameter(":BeginUsedDate",OracleDbType.Date,groutingLineEntity.BEGINUSEDDATE,ParameterDirection.Input),
                                                         new OracleParameter(":EndUsedDate",OracleDbType.Date,groutingLineEntity.ENDUSEDDATE,ParameterDirection.Input),
                                                          new OracleParameter(":GMouldStatus",OracleDbType.Int32,groutingLineEntity.MouldStatus,ParameterDirection.Input),
                                                           new OracleParameter(":Remarks",OracleDbType.Varchar2,groutingLineEntity.REMARKS,ParameterDirection.Input),
                                                            new OracleParameter(":AccountID",OracleDbType.Int32,groutingLineEntity.ACCOUNTID,ParameterDirection.Input),
                                                             new OracleParameter(":ValueFlag",OracleDbType.Int32,groutingLineEntity.VALUEFLAG,ParameterDirection.Input),
                                                            new OracleParameter(":UpdateTime",OracleDbType.Date,System.DateTime.Now ,ParameterDirection.Input),
                                                             new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                              new OracleParameter(":GroutingLineID",OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID,ParameterDirection.Input),
                                                               new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,groutingLineEntity.OPTIMESTAMP,ParameterDirection.Input) };
                // ExecuteNonQuery returns the number of rows the update matched by ID and stamp;
                // zero means either no such ID or a stale OPTimeStamp.
                iRow = oracleTrConn.ExecuteNonQuery(sbSql.ToString(), paramsMaster);
                //如果更新失败，则直接返回，也不用更新子类
                if (iRow == 0)
                {
                    // Nothing has been inserted yet at this point, so the rollback only releases
                    // the transaction before the early return.
                    oracleTrConn.Rollback();
                    oracleTrConn.Disconnect();
                    // The stamp-check code is returned as an int instead of throwing, so callers
                    // must test the return value instead of catching an exception.
                    return (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                }
                #endregion
                #region 2.修改产线子表 TP_PC_GroutingLineDetail
                // Each entry becomes a new inserted row; existing detail rows are not updated or
                // deleted here. An empty list skips the loop, and only the master update is
                // committed.
                foreach (GroutingLineDetailEntity models in detailList)
                {

                    //1、检查生产模具编号是否重复
                    if (!GroutingLineDetailCodeIsRepeat(models.GROUTINGMOULDCODE, user.AccountID))
                    {
                        // When GroutingLineDetailCodeIsRepeat returns false for this entry's
                        // GROUTINGMOULDCODE, the whole call is rolled back. That undoes the master
                        // update and any rows inserted for earlier entries; for example, failing
                        // on the third entry discards the first two inserts.
                        oracleTrConn.Rollback();
                        oracleTrConn.Disconnect();
                        // -2 is a separate status from the stamp-check code, so a caller can tell
                        // a rejected detail code from a concurrency conflict.
                        return -2;
                    }

                    // Receives the insert's row count, but the result is not checked or added to
                    // the returned total.
                    int iDetailRow = 0;
                    #region ①、新增明细
                    

                    // The builder still holds the master UPDATE text, or the previous entry's
                    // INSERT, so it must be cleared before the sequence query.
                    sbSql.Clear();
                    sbSql.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                    // Each entry draws its own value from SEQ_PC_GroutingLineDetail_ID through the
                    // shared transaction. The string result is converted to Int32, so three
                    // entries draw three separate IDs, in list order.
                    int nId = Convert.ToInt32(oracleTrConn.GetSqlResultToStr(sbSql.ToString(), null));
                    #region 新建查询要参数对像
                    // The new row is tied to the master through groutingLineEntity.GROUTINGLINEID,
                    // not through any ID on the detail entity. AccountID comes from the user, and
                    // CreateTime, UpdateTime and OPTimeStamp all take the current time.
                    OracleParameter[] paramsInsert={new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,nId,ParameterDirection.Input),
                                                    new OracleParameter(":GroutingLineID",OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID,ParameterDirection.Input),
                                                    new OracleParameter(":GroutingMouldCode",OracleDbType.Varchar2,models.GROUTINGMOULDCODE,ParameterDirection.Input),
                                                    new OracleParameter(":MouldCode",OracleDbType.Varchar2,models.MOULDCODE,ParameterDirection.Input),
                                                    new OracleParameter(":GoodsID",OracleDbType.Int32,models.GOODSID,ParameterDirection.Input),
                                                   new OracleParameter(":GroutingCount",OracleDbType.Decimal,models.GROUTINGCOUNT,ParameterDirection.Input),
                                                      new OracleParameter(":GMouldStatus",OracleDbType.Int32,models.MOULDSTATUS,ParameterDirection.Input),
                                                      new OracleParameter(":BeginUsedDate",OracleDbType.Date,accountDate,ParameterDirection.Input),
                                                         new OracleParameter(":Remarks",OracleDbType.Varchar2,models.REMARKS,ParameterDirection.Input),
                                                            new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                                                             new OracleParameter(":ValueFlag",OracleDbType.Int32,models.VALUEFLAG,ParameterDirection.Input),
                                                             new OracleParameter(":CreateTime",OracleDbType.Date,System.DateTime.Now,ParameterDirection.Input),
                                                            new OracleParameter(":CreateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                         new OracleParameter(":UpdateTime",OracleDbType.Date,System.DateTime.Now ,ParameterDirection.Input),
                                                             new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                               new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,System.DateTime.Now,ParameterDirection.Input)
                                                    };
                #endregion
                    // The sequence query text must be cleared out before the INSERT is built, or
                    // the two statements would be joined together.
                    sbSql.Clear();
                    sbSql.Append("Insert into TP_PC_GroutingLineDetail");
                    sbSql.Append("(GroutingLineDetailID,GroutingLineID,GroutingMouldCode,MouldCode,GoodsID,GroutingCount,");
                    sbSql.Append("GMouldStatus,BeginUsedDate,Remarks,AccountID,ValueFlag,CreateTime,");
                    sbSql.Append("CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                    sbSql.Append("Values(:GroutingLineDetailID,:GroutingLineID,:GroutingMouldCode,:MouldCode,:GoodsID,:GroutingCount,");
                    sbSql.Append(":GMouldStatus,:BeginUsedDate,:Remarks,:AccountID,:ValueFlag,:CreateTime,");
                    sbSql.Append(":CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                    // An exception from this insert goes to the catch block, which rolls back
                    // everything done in this call.
                    iDetailRow = oracleTrConn.ExecuteNonQuery(sbSql.ToString(), paramsInsert);


                    #endregion
                    
                }
                #endregion

                // Commit happens only after the master update and every detail insert have
                // succeeded, so the line and its details are saved together or not at all.
                oracleTrConn.Commit();
                oracleTrConn.Disconnect();
            }
            catch (Exception ex)
            {
                // The rollback is attempted only while the connection is still open; a failure
                // during Connect leaves nothing to undo.
                if (oracleTrConn.ConnState == ConnectionState.Open)
                {
                    oracleTrConn.Rollback();
                    oracleTrConn.Disconnect();
                }
                // The exception is passed on after cleanup, so callers see database errors as
                // exceptions and business failures as return codes.
                throw ex;
            }
            finally
            {
                // Guards against the connection staying open on any path that leaves the try block
                // without disconnecting.
                if (oracleTrConn.ConnState == ConnectionState.Open) oracleTrConn.Disconnect();
            }
            // On success this is the master update's count; on the early-exit paths it is replaced
            // by the code returned there.
            return iRow;
        }

        /// <summary>
        /// 更新生产线维修子表
        /// </summary>
        /// <param name="detailInfo"></param>
        /// <param name="oracleTrConn"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static int UpdateGroutingLineDetail(GroutingLineDetailEntity detailInfo, IDBTransaction oracleTrConn, Brisalin.LANLEVO.PRD.Service.DataModels.SUserInfo user)
        {
            // Runs on the caller's transaction and neither commits nor disconnects, so the caller
            // decides whether the update is kept.
            int iRow = 0;
            StringBuilder sbsql = new StringBuilder();
            sbsql.Append("update TP_PC_GroutingLineDetail");
            // The set list covers every stored column except the key and OPTimeStamp, so the
            // entity must carry full current values or those columns are overwritten.
            sbsql.Append(" set GroutingLineID =:GroutingLineID,");
            sbsql.Append("GroutingMouldCode =:GroutingMouldCode,");
            sbsql.Append("MouldCode=:MouldCode,");
            sbsql.Append("GoodsID =:GoodsID,");
            sbsql.Append("GroutingCount =:GroutingCount,");
            sbsql.Append("GMouldStatus =:GMouldStatus,");
            sbsql.Append("BeginUsedDate =:BeginUsedDate,");
            sbsql.Append("Remarks =:Remarks,");
            sbsql.Append("AccountID =:AccountID,");
            sbsql.Append("ValueFlag=:ValueFlag,");
            // CreateTime and CreateUserID are rewritten from the entity, so a caller that leaves
            // them unset overwrites the original creation data.
            sbsql.Append("CreateTime =:CreateTime,");
            sbsql.Append("CreateUserID =:CreateUserID,");
            sbsql.Append("UpdateTime =:UpdateTime,");
            sbsql.Append("UpdateUserID =:UpdateUserID");

            // The row is matched by GroutingLineDetailID alone, with no account or timestamp
            // condition, so the last writer's values win.
            sbsql.Append(" where GroutingLineDetailID =:GroutingLineDetailID");
            // Most values come from the entity; only UpdateTime (the current time) and
            // UpdateUserID (the calling user) are set here.
            OracleParameter[] paramsDetail = { new OracleParameter(":GroutingLineID",OracleDbType.Int32,detailInfo.GROUTINGLINEID,ParameterDirection.Input),
                                   new OracleParameter(":GroutingMouldCode",OracleDbType.Varchar2,detailInfo.GROUTINGMOULDCODE,ParameterDirection.Input),
                                   new OracleParameter(":MouldCode",OracleDbType.Varchar2,detailInfo.MOULDCODE,ParameterDirection.Input),
                                   new OracleParameter(":GoodsID",OracleDbType.Int32,detailInfo.GOODSID,ParameterDirection.Input),
                                   new OracleParameter(":GroutingCount",OracleDbType.Decimal,detailInfo.GROUTINGCOUNT,ParameterDirection.Input),
                                   new OracleParameter(":GMouldStatus",OracleDbType.Int32,detailInfo.MOULDSTATUS,ParameterDirection.Input),
                                   new OracleParameter(":BeginUsedDate",OracleDbType.Date,detailInfo.BEGINUSEDDATE,ParameterDirection.Input),
                                     new OracleParameter(":Remarks",OracleDbType.Varchar2,detailInfo.REMARKS,ParameterDirection.Input),
                                   new OracleParameter(":AccountID",OracleDbType.Int32,detailInfo.ACCOUNTID,ParameterDirection.Input),
                                   new OracleParameter(":ValueFlag",OracleDbType.Int32,detailInfo.VALUEFLAG,ParameterDirection.Input),
                                 new OracleParameter(":CreateTime",OracleDbType.Date,detailInfo.CREATETIME,ParameterDirection.Input),
                                   new OracleParameter(":CreateUserID",OracleDbType.Int32,detailInfo.CREATEUSERID,ParameterDirection.Input),
                                   new OracleParameter(":UpdateTime",OracleDbType.Date,System.DateTime.Now,ParameterDirection.Input),
                                   new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                   new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,detailInfo.GROUTINGLINEDETAILID,ParameterDirection.Input)};
            // Returns the matched row count, so 0 means no row had this GroutingLineDetailID; the
            // caller must check this itself because nothing here treats 0 as an error.
            iRow = oracleTrConn.ExecuteNonQuery(sbsql.ToString(), paramsDetail);
            return iRow;
        }
        #endregion

        #region 无模架生产->生产模具履历-----------------------------------
        /// <summary>
        /// 生产线生产模具履历-新增
        /// </summary>
        /// <param name="recordEntity"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static int AddMouldRecord(GMouldRecordEntity recordEntity, IDBTransaction oracleTrConn, SUserInfo user)
        {
            // Runs entirely on the caller's transaction, so the sequence draw and the insert are
            // kept or rolled back together with the caller's other work.
            StringBuilder sbSql = new StringBuilder();
            int iRow = 0;
            sbSql.Clear();
            // Sequence values that are drawn stay used even if the caller rolls back, so record
            // IDs can have gaps.
            sbSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
            int nId = Convert.ToInt32(oracleTrConn.GetSqlResultToStr(sbSql.ToString(), null));
            #region 明细表更新参数
            // BeginDate is the current time and EndDate is inserted as DBNull, so every new record
            // starts open; UpdateMouldRecordEndTime is what later fills EndDate.
            OracleParameter[] paramsDetail = { new OracleParameter(":GMouldRecordID",OracleDbType.Int32,nId,ParameterDirection.Input),
                                             new OracleParameter(":GroutingLineID",OracleDbType.Int32,recordEntity.GROUTINGLINEID,ParameterDirection.Input),
                                               new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,recordEntity.GROUTINGLINEDETAILID,ParameterDirection.Input),  
                                            new OracleParameter(":GoodsID",OracleDbType.Int32,recordEntity.GOODSID,ParameterDirection.Input),
                                            new OracleParameter(":GroutingMouldCode",OracleDbType.Varchar2,recordEntity.GROUTINGMOULDCODE,ParameterDirection.Input),
                                            new OracleParameter(":MouldCode",OracleDbType.Varchar2,recordEntity.MouldCode,ParameterDirection.Input),
                                            new OracleParameter(":GroutingCount",OracleDbType.Decimal,recordEntity.GROUTINGCOUNT,ParameterDirection.Input),
                                               new OracleParameter(":GMouldRecordType",OracleDbType.Int32,recordEntity.RESUMETYPE,ParameterDirection.Input),
                                            new OracleParameter(":BeginDate",OracleDbType.Date,System.DateTime.Now,ParameterDirection.Input),
                                             new OracleParameter(":EndDate",OracleDbType.Date,DBNull.Value,ParameterDirection.Input),
                                              new OracleParameter(":Rreason",OracleDbType.Varchar2,recordEntity.RREASON,ParameterDirection.Input),
                                                  new OracleParameter(":Remarks",OracleDbType.Varchar2,recordEntity.REMARKS,ParameterDirection.Input),
                                                new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                                             new OracleParameter(":CreateTime",OracleDbType.Date,System.DateTime.Now,ParameterDirection.Input),
                                              new OracleParameter(":CreateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                            new OracleParameter(":UpdateTime",OracleDbType.Date,System.DateTime.Now ,ParameterDirection.Input),     
                                             new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                new OracleParameter(":OPTimeStamp",OracleDbType.Date,System.DateTime.Now,ParameterDirection.Input)
                                        };
            #endregion
            // The builder must be cleared of the sequence query before the INSERT text is built.
            sbSql.Clear();
            sbSql.Append("Insert into TP_PC_GMouldRecord");
            sbSql.Append("(GMouldRecordID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
            sbSql.Append("GMouldRecordType,BeginDate,EndDate,Rreason,Remarks,AccountID,CreateTime,CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
            sbSql.Append("VALUES(:GMouldRecordID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
            sbSql.Append(":GMouldRecordType,:BeginDate,:EndDate,:Rreason,:Remarks,:AccountID,:CreateTime,:CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
            // Returns the insert's row count and leaves committing to the caller.
            iRow = oracleTrConn.ExecuteNonQuery(sbSql.ToString(), paramsDetail);
            return iRow;
        }

        /// <summary>
        /// 生产线生产模具履历-更新
        /// </summary>
        /// <param name="recordEntity"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static int UpdateMouldRecordEndTime(GMouldRecordEntity recordEntity, SUserInfo user)
        {
            // Unlike AddMouldRecord, this method opens and commits its own transaction, so it
            // cannot be grouped with a caller's other writes.
            IDBTransaction oracleTrConn = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            StringBuilder sbSql = new StringBuilder();
            int iRow = 0;
            int nId = 0;
            try
            {
                // The select and the update below run on the same transaction, so the ID they work
                // on cannot be taken from another connection's uncommitted rows.
                oracleTrConn.Connect();
                // Records are looked up by detail ID, line ID and the user's account. They are
                // sorted by GMouldRecordID descending, so the first row is the one with the
                // highest ID.
                sbSql.Append("Select GMouldRecordID from TP_PC_GMouldRecord where ");
                sbSql.Append(" GroutingLineDetailID=:GroutingLineDetailID and GroutingLineID=:GroutingLineID");
                sbSql.Append(" and AccountId=:AccountId Order by GMouldRecordID Desc");

                OracleParameter[] paramsKey =   {new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,recordEntity.GROUTINGLINEDETAILID,ParameterDirection.Input),
                                                new OracleParameter(":GroutingLineID",OracleDbType.Int32,recordEntity.GROUTINGLINEID,ParameterDirection.Input),
                                                      new OracleParameter(":AccountId",OracleDbType.Int32,user.AccountID,ParameterDirection.Input)
                                                };
                // GetSqlResultToDs is expected to return at least one table; an empty result set
                // gives a table with zero rows.
                DataSet ds = oracleTrConn.GetSqlResultToDs(sbSql.ToString(), paramsKey);
                // Only the first row is used, meaning the record with the largest ID. When no
                // record matches, nId stays 0 and the update below runs with GMouldRecordID 0.
                if (ds.Tables[0].Rows.Count > 0) nId = Convert.ToInt32(ds.Tables[0].Rows[0][0]);
                sbSql.Clear();
                // Only ENDDATE is written; the record's other columns, including its timestamps,
                // stay unchanged.
                sbSql.Append("update TP_PC_GMouldRecord");
                sbSql.Append(" set ENDDATE = :ENDDATE");
                // The account condition repeats the lookup's filter, so only a record from the
                // calling user's account can be changed.
                sbSql.Append(" where GMouldRecordID= :GMouldRecordID");
                sbSql.Append(" and ACCOUNTID= :ACCOUNTID");

                // The end date is the server's current time, not a value from the entity.
                OracleParameter[] paramsDetail ={ new OracleParameter(":ENDDATE",OracleDbType.Date,System.DateTime.Now,ParameterDirection.Input),
                                             new OracleParameter(":GMouldRecordID",OracleDbType.Int32,nId,ParameterDirection.Input),
                                                new OracleParameter(":ACCOUNTID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input)
                                        };
                // iRow is 1 when the found record was updated and 0 when nothing matched, and that
                // value becomes the return value.
                iRow = oracleTrConn.ExecuteNonQuery(sbSql.ToString(), paramsDetail);

                // The commit happens whether or not a row was changed, so a return of 0 is not an
                // error here.
                oracleTrConn.Commit();
                oracleTrConn.Disconnect();
            }
            catch (Exception ex)
            {
                // Same cleanup as UpdateGroutingLine: roll back only while the connection is open,
                // then rethrow.
                if (oracleTrConn.ConnState == ConnectionState.Open)
                {
                    oracleTrConn.Rollback();
                    oracleTrConn.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // The connection is closed here on any path that left it open.
                if (oracleTrConn.ConnState == ConnectionState.Open) oracleTrConn.Disconnect();
            }
            // Returns the update's row count, either 0 or the number of rows matched.
            return iRow;
        }


        #endregion

        #region 无模架生产->模具履历-----------------------------------------
        /// <summary>
        /// 生产线模具履历-新增
        /// </summary>
        /// <param name="historyEntity"></param>
        /// <param name="oracleTrConn"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static int AddMouldHistory(GMouldHistoryEntity historyEntity, IDBTransaction oracleTrConn, SUserInfo user)
        {
            // Runs on the caller's transaction and does not commit, so history rows are saved only
            // if the caller commits.
            StringBuilder sbSql = new StringBuilder();
            int iRow = 0;
            sbSql.Clear();
            // Each call draws one value from SEQ_PC_GMouldHistory_ID, which becomes the new row's
            // GMouldHistoryID.
            sbSql.Append("select SEQ_PC_GMouldHistory_ID.nextval from dual");
            int nId = Convert.ToInt32(oracleTrConn.GetSqlResultToStr(sbSql.ToString(), null));
            #region //模具履历信息
            // BeginUsedDate and EndUsedDate are copied from the entity rather than set to the
            // current time, so the caller decides the usage period. Only the create time and user
            // are added here.
            OracleParameter[] paramsDetail = { new OracleParameter(":GMouldHistoryID",OracleDbType.Int32,nId,ParameterDirection.Input),
                                             new OracleParameter(":GroutingLineID",OracleDbType.Int32, historyEntity.GROUTINGLINEID,ParameterDirection.Input ),   
                                             new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, historyEntity.GROUTINGLINEDETAILID,ParameterDirection.Input ),            
                                             new OracleParameter(":GoodsID",OracleDbType.Int32, historyEntity.GOODSID,ParameterDirection.Input),
                                             new OracleParameter(":GroutingMouldCode",OracleDbType.Varchar2,historyEntity.GROUTINGMOULDCODE,ParameterDirection.Input ),
                                             new OracleParameter(":MOULDCODE",OracleDbType.Varchar2, historyEntity.MouldCode,ParameterDirection.Input ),
                                             new OracleParameter(":GroutingCount",OracleDbType.Decimal,historyEntity.GROUTINGCOUNT,ParameterDirection.Input ),
                                             new OracleParameter(":BeginUsedDate",OracleDbType.Date,  historyEntity.BEGINUSEDDATE,ParameterDirection.Input),
                                             new OracleParameter(":EndUsedDate",OracleDbType.Date, historyEntity.ENDUSEDDATE,ParameterDirection.Input),   
                                             new OracleParameter(":Remarks",OracleDbType.Varchar2, historyEntity.REMARKS,ParameterDirection.Input ),     
                                             new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input ),
                                             new OracleParameter(":CreateTime",OracleDbType.Date, System.DateTime.Now ,ParameterDirection.Input),     
                                             new OracleParameter(":CreateUserID", OracleDbType.Int32,user.UserID,ParameterDirection.Input ),
            
                                        };
            #endregion
            // This insert has no UpdateTime, UpdateUserID or OPTimeStamp columns, so history rows
            // carry creation data only.
            sbSql.Clear();
            sbSql.Append("Insert into TP_PC_GMouldHistory");
            sbSql.Append("(GMouldHistoryID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
            sbSql.Append("BeginUsedDate,EndUsedDate,Remarks,AccountID,CreateTime,CreateUserID)");
            sbSql.Append(" Values(:GMouldHistoryID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
            sbSql.Append(":BeginUsedDate,:EndUsedDate,:Remarks,:AccountID,:CreateTime,:CreateUserID)");
            // Returns the insert's row count and leaves the commit or rollback to the caller.
            iRow = oracleTrConn.ExecuteNonQuery(sbSql.ToString(), paramsDetail);
            return iRow;
        }
        #endregion


    }
}
