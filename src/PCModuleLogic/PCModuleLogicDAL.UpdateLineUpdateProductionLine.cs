/*
 * Three data-access methods run their SQL on a single IDBTransaction each, committing at the end
 * and rolling back when an exception is raised. UpdateLine marks a grouting line, and those of its
 * details whose MOULDSTATUS is not 0, with status 4, and writes a TP_PC_GMouldRecord row for each
 * of those details. UpdateLineEnd retires a line and all the given details with ValueFlag 0. It
 * then copies the line under a new sequence ID, adds a fresh detail per old one for a new goods
 * ID, closes the newest record of each old detail, and archives the old detail in
 * TP_PC_GMouldHistory. It also moves purview rows to the new line ID. The record that
 * UpdateLineEnd closes is the one UpdateLine inserted for that detail, as long as no newer record
 * exists for it. UpdateProductionLine rejects a code already used by another production line in
 * the same account, then updates the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using System.Data;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {

        /// <summary>
        /// 整线变产：成型线及其模具置为变产状态并记录
        /// </summary>
        /// <param name="groutingLineEntity"></param>
        /// <param name="detailList"></param>
        /// <returns></returns>
        public static int UpdateLine(GroutingLineEntity groutingLineEntity, List<GroutingLineDetailEntity> detailList, SUserInfo user)
        {
            // Each update below overwrites result. The returned value is therefore the
            // affected-row count of the last detail update, or of the line update when no detail
            // has a non-zero MOULDSTATUS.
            int result = 0;
            // Every statement below runs on this one transaction, so the line update, the detail
            // updates and the record inserts are committed together or rolled back together.
            IDBTransaction dBtransaction = ClsDbFactory.CreateDBTransaction(DataManager.DataBaseType, DataManager.ConnectionString);
            try
            {
                dBtransaction.Connect();
                // The account date is read over the same transaction and becomes each record's
                // BeginDate. UpdateTime and CreateTime use the local clock (DateTime.Now) instead.
                DateTime accountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dBtransaction, user);
                // One StringBuilder is reused for every statement. Each later statement starts
                // with Clear(), so no earlier SQL text carries into the next command.
                StringBuilder sbSql = new StringBuilder();
                // Only the header row named by groutingLineEntity changes here. The details come
                // from detailList, and nothing checks that they belong to this line.
                sbSql.Append("update TP_PC_GroutingLine");
                sbSql.Append(" set GMouldStatus=4,");
                sbSql.Append("UpdateTime=:UpdateTime,");
                sbSql.Append("UpdateUserID=:UpdateUserID");
                sbSql.Append(" where GroutingLineID=:GroutingLineID");

                OracleParameter[] parameters =
                {
                    new OracleParameter(":UpdateTime", OracleDbType.Date,DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineID", OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID , ParameterDirection.Input)
                };
                // If no row has this GroutingLineID, the update affects 0 rows and the method
                // still goes on to the details.
                result = dBtransaction.ExecuteNonQuery(sbSql.ToString(), parameters);

                foreach (GroutingLineDetailEntity item in detailList)
                {


                    // Details with MOULDSTATUS 0 get neither a status change nor a record row. For
                    // example, details with statuses 1, 0 and 2 produce two detail updates and two
                    // record inserts.
                    if (item.MOULDSTATUS != 0)
                    {
                        sbSql.Clear();
                        sbSql.Append("update TP_PC_GroutingLineDetail");
                        sbSql.Append(" set GMouldStatus =4,");
                        sbSql.Append("  Remarks =:Remarks,");
                        sbSql.Append(" UpdateUserID =:UpdateUserID");
                        sbSql.Append(" where GroutingLineDetailID =:GroutingLineDetailID");
                        // The detail's Remarks is set to the line-level remark, so every updated
                        // detail gets the same text.
                        OracleParameter[] parametersDetail =
                        {
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,item.GROUTINGLINEDETAILID, ParameterDirection.Input),
                        new OracleParameter(":Remarks", OracleDbType.Varchar2,groutingLineEntity.REMARKS, ParameterDirection.Input)
                    };
                        result = dBtransaction.ExecuteNonQuery(sbSql.ToString(), parametersDetail);

                        //流水

                        sbSql.Clear();
                        // The record key is fetched from the Oracle sequence in a separate query
                        // so it can be bound as an ordinary parameter. Sequence values are
                        // consumed even when the transaction later rolls back, so record IDs can
                        // have gaps.
                        sbSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                        // If the returned text is not a number, Convert.ToInt32 throws, control
                        // moves to the catch, and the whole transaction is rolled back.
                        int seq = Convert.ToInt32(dBtransaction.GetSqlResultToStr(sbSql.ToString(), null));

                        sbSql.Clear();
                        // The record copies the detail's goods, mould codes and grouting count
                        // from the entity passed in, not from the database. BeginDate is the
                        // account date and no end date is written. UpdateLineEnd fills in the end
                        // date later.
                        sbSql.Append("Insert into TP_PC_GMouldRecord");
                        sbSql.Append("(GMouldRecordID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                        sbSql.Append("GMouldRecordType,BeginDate,Rreason,Remarks,AccountID,CreateTime,CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                        sbSql.Append("VALUES(:GMouldRecordID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                        sbSql.Append(":GMouldRecordType,:BeginDate,:Rreason,:Remarks,:AccountID,:CreateTime,:CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                        // The line remark is bound to both Rreason and Remarks. GMouldRecordType
                        // comes from Constant.GMouldRecordType.LineProductChange.
                        OracleParameter[] parametersRecord =
                {
                    new OracleParameter(":GMouldRecordID", OracleDbType.Int32,seq, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineID", OracleDbType.Int32,item.GROUTINGLINEID, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,item.GROUTINGLINEDETAILID, ParameterDirection.Input),
                    new OracleParameter(":GoodsID", OracleDbType.Int32,item.GOODSID , ParameterDirection.Input),
                    new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2,item.GROUTINGMOULDCODE , ParameterDirection.Input),
                    new OracleParameter(":MouldCode", OracleDbType.NVarchar2,item.MOULDCODE , ParameterDirection.Input),
                    new OracleParameter(":GroutingCount", OracleDbType.Decimal,item.GROUTINGCOUNT , ParameterDirection.Input),
                     new OracleParameter(":GMouldRecordType", OracleDbType.Int32,Constant.GMouldRecordType.LineProductChange , ParameterDirection.Input),
                    new OracleParameter(":BeginDate", OracleDbType.Date,accountDate , ParameterDirection.Input),
                     new OracleParameter(":Rreason", OracleDbType.NVarchar2,groutingLineEntity.REMARKS, ParameterDirection.Input),
                     new OracleParameter(":Remarks", OracleDbType.NVarchar2,groutingLineEntity.REMARKS, ParameterDirection.Input),
                    new OracleParameter(":AccountID", OracleDbType.Int32,user.AccountID, ParameterDirection.Input),
                    new OracleParameter(":CreateTime", OracleDbType.Date,DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":CreateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                    new OracleParameter(":UpdateTime", OracleDbType.Date,DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                    new OracleParameter(":OPTimeStamp", OracleDbType.Date,DateTime.Now , ParameterDirection.Input),
                };
                        // The row count of the record insert is discarded, so record inserts never
                        // change the returned result.
                        dBtransaction.ExecuteNonQuery(sbSql.ToString(), parametersRecord);
                    }

                }

                // Commit runs only after every detail has been processed. An exception anywhere
                // before it goes to the catch and also undoes the line update.
                dBtransaction.Commit();
                dBtransaction.Disconnect();
                return result;
            }
            catch (Exception ex)
            {
                // Rollback is tried only while the connection is still open. The exception is then
                // rethrown to the caller.
                if (dBtransaction.ConnState == ConnectionState.Open)
                {
                    dBtransaction.Rollback();
                    dBtransaction.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // The finally block runs both after the return in try and after the rethrow, so an
                // open connection is closed on every path.
                if (dBtransaction.ConnState == ConnectionState.Open)
                {
                    dBtransaction.Disconnect();
                }
            }
        }

        /// <summary>
        /// Ends a change-over and returns the new grouting line ID produced by the sequence, not a
        /// row count. detailNewGoodsId becomes the goods of every new detail.
        /// </summary>
        public static int UpdateLineEnd(GroutingLineEntity groutingLineEntity, List<GroutingLineDetailEntity> detailList, int detailNewGoodsId, SUserInfo user)
        {
            int result = 0;
            int result2 = 0;
            // As in UpdateLine, every change below shares this transaction. A failure in the
            // purview statements at the end also undoes the new line and details.
            IDBTransaction dBtransaction = ClsDbFactory.CreateDBTransaction(DataManager.DataBaseType, DataManager.ConnectionString);
            try
            {
                dBtransaction.Connect();
                // This one account date is used in three places: the new line's BeginUsedDate, the
                // closing EndDate of the records, and the history EndUsedDate.
                DateTime accountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dBtransaction, user);

                StringBuilder sbSql = new StringBuilder();
                sbSql.Append("update TP_PC_GroutingLine");
                // The old line is retired with ValueFlag=0 rather than deleted. Its row stays in
                // place and is the source for the insert-select copy below.
                sbSql.Append(" set ValueFlag=0,");
                sbSql.Append("UpdateUserID=:UpdateUserID");
                sbSql.Append(" where GroutingLineID=:GroutingLineID");

                OracleParameter[] parameters =
                    {
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID , ParameterDirection.Input)
                    };
                result = dBtransaction.ExecuteNonQuery(sbSql.ToString(), parameters);

                // Only the first detail's stored remark is read, and it prefixes the remark of
                // every new detail. For example, stored "A" and entity remark "B" give "A->B".
                // With no matching row, the result is "->B".
                string astrRemarks = "";
                // With an empty list no remark is read and no detail work is done. The new line
                // row and the purview copy still happen, so a new ID is still returned.
                if (detailList.Count>0)
                {
                    string selectSql = "select remarks from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID";
                    OracleParameter[] parametersRemarks =
                        {
                            new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,detailList[0].GROUTINGLINEDETAILID, ParameterDirection.Input)
                        };
                    // The remark is read from the database, so it reflects whatever was last
                    // written to that detail, such as the line remark UpdateLine stores.
                    DataSet ds = dBtransaction.GetSqlResultToDs(selectSql, parametersRemarks);
                    if (ds!=null&&ds.Tables[0].Rows.Count>0)
                    {
                        astrRemarks = ds.Tables[0].Rows[0]["remarks"].ToString();
                    }
                }
                // Every detail passed in is retired whatever its MOULDSTATUS is. UpdateLine, by
                // contrast, skips status 0.
                foreach (GroutingLineDetailEntity item in detailList)
                {


                    sbSql.Clear();
                    sbSql.Append("update TP_PC_GroutingLineDetail");
                    sbSql.Append(" set ValueFlag=0,");
                    sbSql.Append(" UpdateUserID =:UpdateUserID");
                    sbSql.Append(" where GroutingLineDetailID =:GroutingLineDetailID");
                    OracleParameter[] parametersDetail =
                        {
                            new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                            new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,item.GROUTINGLINEDETAILID, ParameterDirection.Input)
                        };
                    result = dBtransaction.ExecuteNonQuery(sbSql.ToString(), parametersDetail);
                }

                sbSql.Clear();
                // The new line ID is fetched before the copy because the copied line, the new
                // details and the purview rows must all reference it.
                sbSql.Append("select SEQ_PC_GroutingLine_ID.nextval from dual");
                int newGroutingLineID = Convert.ToInt32(dBtransaction.GetSqlResultToStr(sbSql.ToString(), null));

                sbSql.Clear();
                // The old line's descriptive columns are copied into a new row with the new ID,
                // GMouldStatus 1 and BeginUsedDate set to the account date. The source row is
                // matched by ID only, so the ValueFlag 0 set above does not stop the copy. If that
                // ID does not exist, no line is inserted, but the details below still reference
                // newGroutingLineID.
                sbSql.Append(@"Insert into TP_PC_GroutingLine 
                               (GroutingLineID,BuildingNo,FloorNo,GroutingLineNo,GroutingLineCode,GroutingLineName,MouldQuantity,GMouldTypeID,
                                UserID,BeginUsedDate,GMouldStatus,Remarks,AccountID,CreateUserID,UpdateUserID)
                               Select :NewGroutingLineID,BuildingNo,FloorNo,GroutingLineNo,GroutingLineCode,GroutingLineName,MouldQuantity,GMouldTypeID,
                                UserID,:BeginUsedDate,1,Remarks,AccountID,:CreateUserID,:UpdateUserID from TP_PC_GroutingLine
                                Where GroutingLineID = :GroutingLineID");

                OracleParameter[] parametersLine =
                        {
                            new OracleParameter(":NewGroutingLineID", OracleDbType.Int32,newGroutingLineID, ParameterDirection.Input),
                            new OracleParameter(":BeginUsedDate", OracleDbType.Date,accountDate, ParameterDirection.Input),
                            new OracleParameter(":CreateUserID", OracleDbType.Int32,user.UserID , ParameterDirection.Input),
                            new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID , ParameterDirection.Input),
                            new OracleParameter(":GroutingLineID", OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID , ParameterDirection.Input)
                        };
                result2 += dBtransaction.ExecuteNonQuery(sbSql.ToString(), parametersLine);



                // For each old detail, in this order: insert its replacement on the new line,
                // close its newest record, then archive it in history.
                foreach (GroutingLineDetailEntity item in detailList)
                {


                    sbSql.Clear();
                    sbSql.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                    // Each new detail takes its own key from its sequence, so the replacement
                    // never reuses the old GroutingLineDetailID.
                    int seq = Convert.ToInt32(dBtransaction.GetSqlResultToStr(sbSql.ToString(), null));

                    sbSql.Clear();
                    
                    sbSql.Append("Insert into TP_PC_GroutingLineDetail");
                    sbSql.Append("(GroutingLineDetailID,GroutingLineID,GroutingMouldCode,MouldCode,GoodsID,GroutingCount,");
                    sbSql.Append("GMouldStatus,BeginUsedDate,Remarks,AccountID,ValueFlag,CreateTime,");
                    sbSql.Append("CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                    sbSql.Append("Values(:GroutingLineDetailID,:GroutingLineID,:GroutingMouldCode,:MouldCode,:GoodsID,:GroutingCount,");
                    sbSql.Append(":GMouldStatus,:BeginUsedDate,:Remarks,:AccountID,:ValueFlag,:CreateTime,");
                    sbSql.Append(":CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                    // A random GUID string becomes the new mould code. The same value is written
                    // to the new detail and to ChangedMouldCode on the closed record, which links
                    // the two rows.
                    string newMouldCode = Guid.NewGuid().ToString();
                    // The new detail keeps GroutingMouldCode, takes detailNewGoodsId, restarts
                    // GroutingCount at 0, and gets GMouldStatus 1 and ValueFlag 1.
                    OracleParameter[] parametersDetail =
                    {
                    new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,seq, ParameterDirection.Input),
                    new OracleParameter(":GroutingLineID",OracleDbType.Int32,newGroutingLineID, ParameterDirection.Input),
                    new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2,item.GROUTINGMOULDCODE, ParameterDirection.Input),
                    new OracleParameter(":MouldCode", OracleDbType.NVarchar2,newMouldCode, ParameterDirection.Input),
                    new OracleParameter(":GoodsID", OracleDbType.Int32,detailNewGoodsId , ParameterDirection.Input),
                    new OracleParameter(":GroutingCount", OracleDbType.Decimal,0, ParameterDirection.Input),
                    new OracleParameter(":GMouldStatus", OracleDbType.Int32,1, ParameterDirection.Input),
                    new OracleParameter(":BeginUsedDate", OracleDbType.Date,accountDate , ParameterDirection.Input),
                    new OracleParameter(":Remarks", OracleDbType.NVarchar2,astrRemarks + "->" + groutingLineEntity.REMARKS, ParameterDirection.Input),
                    new OracleParameter(":AccountID", OracleDbType.Int32,user.AccountID, ParameterDirection.Input),
                    new OracleParameter(":ValueFlag", OracleDbType.Int32,1, ParameterDirection.Input),
                    new OracleParameter(":CreateTime", OracleDbType.Date,DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":CreateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                    new OracleParameter(":UpdateTime", OracleDbType.Date,DateTime.Now, ParameterDirection.Input),
                    new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID, ParameterDirection.Input),
                    new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp,DateTime.Now , ParameterDirection.Input),
                    };
                    result2 += dBtransaction.ExecuteNonQuery(sbSql.ToString(), parametersDetail);
                    sbSql.Clear();
                    // Records are ordered by ID descending and the first row is taken, so the
                    // newest record is the one closed. For example, if records 12 and 17 exist for
                    // this detail, only 17 gets an end date. The filter uses the detail's own
                    // GROUTINGLINEID and the user's AccountID.
                    sbSql.Append("Select GMouldRecordID from TP_PC_GMouldRecord");
                    sbSql.Append(" where GroutingLineDetailID=:GroutingLineDetailID and GroutingLineID=:GroutingLineID");
                    sbSql.Append(" and AccountId=:AccountId Order by GMouldRecordID Desc");
                    OracleParameter[] parameterRecord ={
                                                          new OracleParameter (":GroutingLineDetailID",OracleDbType.Int32,item.GROUTINGLINEDETAILID,ParameterDirection.Input ),
                                                          new OracleParameter (":GroutingLineID",OracleDbType.Int32,item.GROUTINGLINEID,ParameterDirection.Input ),
                                                          new OracleParameter (":AccountId",OracleDbType.Int32,user.AccountID,ParameterDirection.Input)
                                                      };
                    // recordID starts at 0 and stays 0 when no record matches.
                    int recordID=0;
                    DataSet ds=dBtransaction.GetSqlResultToDs(sbSql.ToString(), parameterRecord);
                    if (ds.Tables[0].Rows.Count>0)
                    {
                        recordID = Convert.ToInt32(ds.Tables[0].Rows[0][0]);
                    }
                    // With no matching record nothing is closed. The history row below is still
                    // written.
                    if (recordID!=0)
                    {
                        sbSql.Clear();
                        sbSql.Append("update TP_PC_GMouldRecord");
                        sbSql.Append(" set ENDDATE = :ENDDATE");
                        sbSql.Append(",ChangedGoodsID = :ChangedGoodsID");
                        sbSql.Append(",ChangedMouldCode = :ChangedMouldCode");
                        sbSql.Append(",Remarks = :Remarks");
                        sbSql.Append(" where GMouldRecordID= :GMouldRecordID");
                        sbSql.Append(" and ACCOUNTID= :ACCOUNTID");
                        // The closed record gets the account date as EndDate, the new goods and
                        // mould code it was changed to, and the line remark, which replaces its
                        // earlier Remarks.
                        OracleParameter[] parametersRecord = {
                                                                new OracleParameter(":ENDDATE", OracleDbType.Date, accountDate, ParameterDirection.Input),
                                                                new OracleParameter(":ChangedGoodsID", OracleDbType.Int32, detailNewGoodsId, ParameterDirection.Input),
                                                                new OracleParameter(":ChangedMouldCode", OracleDbType.NVarchar2, newMouldCode, ParameterDirection.Input),
                                                                new OracleParameter(":Remarks", OracleDbType.NVarchar2, groutingLineEntity.REMARKS , ParameterDirection.Input),
                                                                new OracleParameter(":GMouldRecordID", OracleDbType.Int32, recordID , ParameterDirection.Input),
                                                                new OracleParameter(":ACCOUNTID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                                                            };
                        result = dBtransaction.ExecuteNonQuery(sbSql.ToString(), parametersRecord);
                    }

                    sbSql.Clear();
                    sbSql.Append("select SEQ_PC_GMouldHistory_ID.nextval from dual");
                    // The history key comes from its own sequence, with the same gap behaviour as
                    // the other sequences.
                    int seqHistory = Convert.ToInt32(dBtransaction.GetSqlResultToStr(sbSql.ToString(), null));
                    
                    sbSql.Clear();
                    // The history row archives the old detail as passed in: its goods, codes and
                    // grouting count, its own BeginUsedDate, and the account date as EndUsedDate.
                    sbSql.Append("Insert into TP_PC_GMouldHistory");
                    sbSql.Append("(GMouldHistoryID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                    sbSql.Append("BeginUsedDate,EndUsedDate,Remarks,AccountID,CreateTime,CreateUserID)");
                    sbSql.Append(" Values(:GMouldHistoryID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                    sbSql.Append(":BeginUsedDate,:EndUsedDate,:Remarks,:AccountID,:CreateTime,:CreateUserID)");
                    OracleParameter[] parametersHistory =
                    {
                        new OracleParameter(":GMouldHistoryID",OracleDbType.Int32,seqHistory,ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID",OracleDbType.Int32,item.GROUTINGLINEID,ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,item.GROUTINGLINEDETAILID,ParameterDirection.Input),
                        new OracleParameter(":GoodsID",OracleDbType.Int32,item.GOODSID,ParameterDirection.Input),
                        new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2,item.GROUTINGMOULDCODE,ParameterDirection.Input),
                        new OracleParameter(":MouldCode",OracleDbType.NVarchar2,item.MOULDCODE,ParameterDirection.Input),
                        new OracleParameter(":GroutingCount",OracleDbType.Decimal,item.GROUTINGCOUNT,ParameterDirection.Input),
                        new OracleParameter(":BeginUsedDate",OracleDbType.Date,item.BEGINUSEDDATE,ParameterDirection.Input),
                        new OracleParameter(":EndUsedDate",OracleDbType.Date,accountDate,ParameterDirection.Input),
                        new OracleParameter(":Remarks",OracleDbType.NVarchar2,groutingLineEntity.REMARKS,ParameterDirection.Input),
                        new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                        new OracleParameter(":CreateTime",OracleDbType.Date,DateTime.Now,ParameterDirection.Input),
                        new OracleParameter(":CreateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                    };
                    dBtransaction.ExecuteNonQuery(sbSql.ToString(), parametersHistory);

                }
                sbSql.Clear();
                // Purview rows of types 5 and 6 that point at the old line ID are duplicated to
                // point at the new line ID, keeping UserID and PurviewType.
                sbSql.Append(@" Insert into TP_MST_UserPurview (UserID,PurviewID,PurviewType,CreateUserID)
                                Select UserID,:PurviewID,PurviewType,:CreateUserID from TP_MST_UserPurview
                                Where PurviewID = :OldPurviewID and PurviewType in (5,6)");
                OracleParameter[] parametersPurview = {
                                                                new OracleParameter(":PurviewID", OracleDbType.Int32,newGroutingLineID, ParameterDirection.Input),
                                                                new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                                                new OracleParameter(":OldPurviewID", OracleDbType.Int32, groutingLineEntity.GROUTINGLINEID, ParameterDirection.Input)
                                                            };
                result2 += dBtransaction.ExecuteNonQuery(sbSql.ToString(), parametersPurview);

                sbSql.Clear();
                // Only the type 6 rows of the old line are removed; type 5 rows stay on it. This
                // must run after the copy, because deleting first would lose the type 6 rows
                // before they were copied.
                sbSql.Append(@" Delete from TP_MST_UserPurview Where PurviewID = :OldPurviewID and PurviewType = 6");
                OracleParameter[] parametersPurview2 = {
                                                                new OracleParameter(":OldPurviewID", OracleDbType.Int32, groutingLineEntity.GROUTINGLINEID, ParameterDirection.Input)
                                                            };
                result2 += dBtransaction.ExecuteNonQuery(sbSql.ToString(), parametersPurview2);


                // Commit comes after the purview changes, so the new line, its details, the closed
                // records, the history rows and the purview moves become visible together.
                dBtransaction.Commit();
                dBtransaction.Disconnect();
                // The sequence value is returned even if the insert-select found no source line
                // and inserted nothing.
                return newGroutingLineID;
            }
            catch (Exception ex)
            {
                // Same cleanup as in UpdateLine: roll back while the connection is open, then
                // rethrow.
                if (dBtransaction.ConnState == ConnectionState.Open)
                {
                    dBtransaction.Rollback();
                    dBtransaction.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // The connection is closed here if neither the normal path nor the catch closed
                // it.
                if (dBtransaction.ConnState == ConnectionState.Open)
                {
                    dBtransaction.Disconnect();
                }
            }
        }

        /// <summary>
        /// 修改生产线
        /// </summary>
        /// <param name="productionLine"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static int UpdateProductionLine(ProductionLineEntity productionLine, SUserInfo sUserInfo)
        {
            // result ends up as the number of production line rows updated, or stays 0 if the
            // duplicate check returns early.
            int result = 0;
            IDBTransaction dBtransaction = ClsDbFactory.CreateDBTransaction(DataManager.DataBaseType, DataManager.ConnectionString);
            try
            {
                #region 唯一性验证
                // A code counts as a duplicate only within the same account and only on a row
                // other than the one being edited, so saving a line with its own unchanged code
                // passes.
                string strSql = " SELECT ProductionLineID ";
                strSql += " FROM TP_PC_ProductionLine ";
                strSql += " WHERE ";
                strSql += " AccountID=:accountID ";
                strSql += " AND ProductionLineCode=:productionLineCode";
                strSql += " AND ProductionLineID <> :productionLineID";
                // These parameters use the name-and-value constructor, so the provider infers
                // their Oracle types from the .NET values.
                OracleParameter[] parameteruni =
                {
                    new OracleParameter(":accountID", sUserInfo.AccountID),
                    new OracleParameter(":productionLineCode", productionLine.ProductionLineCode),
                    new OracleParameter(":productionLineID", productionLine.ProductionLineID),
                };
                // The first column of the first row comes back as a string. Null or empty means no
                // other line uses the code.
                string productionLineID =  dBtransaction.GetSqlResultToStr(strSql, parameteruni);
                if (!string.IsNullOrEmpty(productionLineID))
                {
                    // -3 is returned from inside try, so neither Commit nor Rollback runs. The
                    // finally block still closes an open connection, and the caller gets -3
                    // instead of a row count.
                    return -3;
                }
                #endregion
                // UpdateTime is set from the database clock (sysdate) here, not from DateTime.Now
                // as the other methods do. ValueFlag comes from the first element of ValueFlags.
                strSql = "UPDATE TP_PC_ProductionLine SET ProductionLineName=:productionLineName,ProductionLineCode=:productionLineCode,Remarks=:remarks,ValueFlag=:valueflag,UpdateTime=sysdate, UpdateUserID=:updateUserID  WHERE ProductionLineID=:productionLineID";
                OracleParameter[] parameters =
                {
                    new OracleParameter(":productionLineName", productionLine.ProductionLineName),
                    new OracleParameter(":productionLineCode", productionLine.ProductionLineCode),
                    new OracleParameter(":remarks", productionLine.Remarks),
                    new OracleParameter(":valueflag", productionLine.ValueFlags[0]),
                    new OracleParameter(":updateUserID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                    new OracleParameter(":productionLineID", OracleDbType.Int32, productionLine.ProductionLineID, ParameterDirection.Input)
                };
                // If ProductionLineID matches no row, this adds 0, and the empty update is still
                // committed.
                result += dBtransaction.ExecuteNonQuery(strSql, parameters);

                dBtransaction.Commit();
            }
            catch (Exception ex)
            {
                // Any exception from the check, the update or the commit rolls back the
                // transaction, and the exception is rethrown.
                dBtransaction.Rollback();
                throw ex;
            }
            finally
            {
                if (dBtransaction.ConnState == ConnectionState.Open)
                {
                    dBtransaction.Disconnect();
                }
            }
            // This is reached only after a successful commit, since the duplicate path returns -3
            // earlier and failures rethrow.
            return result;
        }

    }
}
