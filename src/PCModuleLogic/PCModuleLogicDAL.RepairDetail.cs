/*
 * Records the repair of a grouting line detail in Oracle, running each method's statements inside
 * one transaction. RepAirDetail overwrites the detail row under an optimistic timestamp check,
 * then inserts a mould record with a sequence-generated ID and no end date. RepAirDetailEnd later
 * finds the highest-ID record for the same detail, line and account, rewrites the detail row under
 * the same check, and closes that record by setting its end date and remarks. RepAirDetailEnd
 * therefore relies on a record already existing, normally one inserted by RepAirDetail. A
 * timestamp mismatch rolls the transaction back and returns CS_OPTIMESTAMPCHECK_ERROR, and
 * exceptions roll back and are rethrown.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Transactions;
using System.Data;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;
using Brisalin.LANLEVO.PRD.WCF.DataModels;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// 灌浆机设备修复时更新灌浆机明细及添加记录表
        /// </summary>
        /// <param name="detailEntity"></param>
        /// <param name="recordEntity"></param>
        /// <param name="user">用户信息</param>
        /// <returns></returns>
        public static int RepAirDetail(GroutingLineDetailEntity detailEntity, GMouldRecordEntity recordEntity, SUserInfo user)
        {
            int result = 0;
            // All statements below run through this one transaction object, so a single Commit or
            // Rollback covers the detail update and the record write together.
            IDBTransaction ibt = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                ibt.Connect();
                DateTime _accountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(ibt, user);
                StringBuilder sql = new StringBuilder();
                // Every column of the detail row is rewritten from detailEntity, except UpdateTime
                // and UpdateUserID, which come from the clock and the user.
                sql.Append("update TP_PC_GroutingLineDetail");
                sql.Append(" set GroutingLineID =:GroutingLineID,");
                sql.Append("GroutingMouldCode =:GroutingMouldCode,");
                sql.Append("GoodsID =:GoodsID,");
                sql.Append("GroutingCount =:GroutingCount,");
                sql.Append("GMouldStatus =:GMouldStatus,");
                // Date columns are sent as text and parsed by to_date; the mask 'yyyy-mm-dd
                // hh24:mi:ss' must match the C# format "yyyy-MM-dd HH:mm:ss" below, so a time of
                // 14:05:09 is written as "14:05:09" and read back with hh24 as hour 14.
                sql.Append("BeginUsedDate =to_date(:BeginUsedDate,'yyyy-mm-dd hh24:mi:ss'),");
                sql.Append("Remarks =:Remarks,");
                sql.Append("AccountID =:AccountID,");
                sql.Append("CreateTime =to_date(:CreateTime,'yyyy-mm-dd hh24:mi:ss'),");
                sql.Append("CreateUserID =:CreateUserID,");
                sql.Append("UpdateTime =to_date(:UpdateTime,'yyyy-mm-dd hh24:mi:ss'),");
                sql.Append("UpdateUserID =:UpdateUserID");
                // Optimistic concurrency: the row only matches while its OPTimeStamp still equals
                // the value the caller read, so a row changed or removed since then updates zero
                // rows.
                sql.Append(" where GroutingLineDetailID =:GroutingLineDetailID And OPTimeStamp=:OPTimeStamp");
                OracleParameter[] pars = new OracleParameter[]{
                    new OracleParameter(":GroutingLineID", OracleDbType.Int32, detailEntity.GROUTINGLINEID, ParameterDirection.Input),
                new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2, detailEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
                new OracleParameter(":GoodsID", OracleDbType.Int32, detailEntity.GOODSID, ParameterDirection.Input),
                new OracleParameter(":GroutingCount", OracleDbType.Decimal, detailEntity.GROUTINGCOUNT, ParameterDirection.Input),
                new OracleParameter(":GMouldStatus", OracleDbType.Int32, detailEntity.MOULDSTATUS, ParameterDirection.Input),
                new OracleParameter(":BeginUsedDate", OracleDbType.NVarchar2, detailEntity.BEGINUSEDDATE.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ParameterDirection.Input),
                new OracleParameter(":Remarks", OracleDbType.NVarchar2, detailEntity.REMARKS, ParameterDirection.Input),
                new OracleParameter(":AccountID", OracleDbType.Int32, detailEntity.ACCOUNTID, ParameterDirection.Input),
                new OracleParameter(":CreateTime", OracleDbType.NVarchar2, detailEntity.CREATETIME.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ParameterDirection.Input),
                new OracleParameter(":CreateUserID", OracleDbType.Int32, detailEntity.CREATEUSERID, ParameterDirection.Input),
                new OracleParameter(":UpdateTime", OracleDbType.NVarchar2, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ParameterDirection.Input),
                new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                 new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, detailEntity.OPTIMESTAMP, ParameterDirection.Input)
                };
                result = ibt.ExecuteNonQuery(sql.ToString(), pars);
                // Zero rows means the timestamp check failed; the transaction is rolled back
                // before returning the error code, so no record is inserted for a stale detail.
                if (result == 0)
                {
                    ibt.Rollback();
                    ibt.Disconnect();
                    return (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                }
                int result1 = 0;
                sql.Clear();
                // The next sequence value is fetched first, so the new record's ID is known before
                // the insert and can be bound as a parameter.
                sql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                // GetSqlResultToStr returns the value as text, and Convert.ToInt32 parses it, so
                // an ID beyond the Int32 range would throw and roll back through the catch block.
                int id = Convert.ToInt32(ibt.GetSqlResultToStr(sql.ToString(), null));
                sql.Clear();
                // The new record starts open: EndDate is bound as DBNull. RepAirDetailEnd fills it
                // in later when the repair ends.
                sql.Append("Insert into TP_PC_GMouldRecord");
                sql.Append("(GMouldRecordID,GroutingLineID,GroutingLineDetailID,GoodsID,GroutingMouldCode,MouldCode,GroutingCount,");
                sql.Append("GMouldRecordType,BeginDate,EndDate,Rreason,Remarks,AccountID,CreateTime,CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                sql.Append("VALUES(:GMouldRecordID,:GroutingLineID,:GroutingLineDetailID,:GoodsID,:GroutingMouldCode,:MouldCode,:GroutingCount,");
                sql.Append(":GMouldRecordType,:BeginDate,:EndDate,:Rreason,:Remarks,:AccountID,:CreateTime,:CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                // Account and creator come from the user rather than from recordEntity, and the
                // timestamps are the current time, so callers cannot set them through the entity.
                pars = new OracleParameter[]{
        new OracleParameter(":GMouldRecordID", OracleDbType.Int32, id, ParameterDirection.Input),//关键
        new OracleParameter(":GroutingLineID", OracleDbType.Int32, recordEntity.GROUTINGLINEID, ParameterDirection.Input),
        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, recordEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),//关键
        new OracleParameter(":GoodsID", OracleDbType.Int32, recordEntity.GOODSID, ParameterDirection.Input),
        new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2, recordEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
        new OracleParameter(":MouldCode", OracleDbType.NVarchar2, recordEntity.MouldCode, ParameterDirection.Input),
        new OracleParameter(":GroutingCount", OracleDbType.Decimal, recordEntity.GROUTINGCOUNT, ParameterDirection.Input),
        new OracleParameter(":GMouldRecordType", OracleDbType.Int32, recordEntity.RESUMETYPE, ParameterDirection.Input),
        new OracleParameter(":BeginDate", OracleDbType.Date, recordEntity.BEGINDATE, ParameterDirection.Input),//关键
        new OracleParameter(":EndDate", OracleDbType.Date, DBNull.Value, ParameterDirection.Input),//关键
        new OracleParameter(":Rreason", OracleDbType.NVarchar2, recordEntity.RREASON, ParameterDirection.Input),
        new OracleParameter(":Remarks", OracleDbType.NVarchar2, recordEntity.REMARKS, ParameterDirection.Input),
        new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),//关键
        new OracleParameter(":CreateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),//关键
        new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),//关键
        new OracleParameter(":UpdateTime", OracleDbType.Date, DateTime.Now, ParameterDirection.Input),//关键
        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),//关键
        new OracleParameter(":OPTimeStamp", OracleDbType.Date, DateTime.Now, ParameterDirection.Input)
                };
                result1 = ibt.ExecuteNonQuery(sql.ToString(), pars);
                if (result == 0)
                {
                    ibt.Rollback();
                    ibt.Disconnect();
                    return result;
                }
                // The detail update and the record insert become visible together only here; any
                // earlier exit leaves neither applied.
                ibt.Commit();
                ibt.Disconnect();
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the connection is open; if Connect itself
                // failed, there is no transaction to undo.
                if (ibt.ConnState == ConnectionState.Open)
                {
                    ibt.Rollback();
                    ibt.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Closes the connection on any exit path that left it open; paths that already
                // disconnected are skipped by the state check.
                if (ibt.ConnState == ConnectionState.Open)
                    ibt.Disconnect();
            }
            // On success this is the number of detail rows updated by the first statement,
            // normally 1.
            return result;
        }

        /// <summary>
        /// 灌浆机设备维修登记之修复-结束时间
        /// </summary>
        /// <param name="detailEntity"></param>
        /// <param name="EndTime">结束时间</param>
        /// <param name="user">用户信息</param>
        /// <returns></returns>
        public static int RepAirDetailEnd(GroutingLineDetailEntity detailEntity, DateTime? EndTime, string Remarks, SUserInfo user)
        {
            int result = 0;
            IDBTransaction ibt = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            StringBuilder sql = new StringBuilder();
            int GMouldRecordID = 0;
            try
            {
                ibt.Connect();
                // The query is ordered by descending ID and only the first row is read, so the
                // record picked is the one with the highest GMouldRecordID for this detail, line
                // and account.
                sql.Append("Select GMouldRecordID from TP_PC_GMouldRecord");
                sql.Append(" where GroutingLineDetailID=:GroutingLineDetailID and GroutingLineID=:GroutingLineID");
                sql.Append(" and AccountId=:AccountId Order by GMouldRecordID Desc");

                OracleParameter[] pars = new OracleParameter[]{
                    new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                new OracleParameter(":GroutingLineID", OracleDbType.Int32, detailEntity.GROUTINGLINEID, ParameterDirection.Input),
                 new OracleParameter(":AccountId", OracleDbType.Int32, user.AccountID, ParameterDirection.Input)
                };
                DataSet ds = ibt.GetSqlResultToDs(sql.ToString(), pars);
                // If no record matches, Rows[0] throws, and the catch block rolls back and
                // rethrows, so nothing is changed.
                GMouldRecordID = Convert.ToInt32(ds.Tables[0].Rows[0][0]);

                // The account date is fetched through the same transaction and serves as the end
                // date when the caller passes none.
                DateTime _accountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(ibt, user);
                sql.Clear();
                sql.Append("update TP_PC_GroutingLineDetail");
                sql.Append(" set GroutingLineID =:GroutingLineID,");
                sql.Append("GroutingMouldCode =:GroutingMouldCode,");
                sql.Append("GoodsID =:GoodsID,");
                sql.Append("GroutingCount =:GroutingCount,");
                sql.Append("GMouldStatus =:GMouldStatus,");
                sql.Append("BeginUsedDate =to_date(:BeginUsedDate,'yyyy-mm-dd hh24:mi:ss'),");
                sql.Append("Remarks =:Remarks,");
                sql.Append("AccountID =:AccountID,");
                sql.Append("CreateTime =to_date(:CreateTime,'yyyy-mm-dd hh24:mi:ss'),");
                sql.Append("CreateUserID =:CreateUserID,");
                sql.Append("UpdateTime =to_date(:UpdateTime,'yyyy-mm-dd hh24:mi:ss'),");
                sql.Append("UpdateUserID =:UpdateUserID");
                // The same timestamp check as in RepAirDetail applies: a detail row changed since
                // it was read updates nothing, and the method returns before the record is closed.
                sql.Append(" where GroutingLineDetailID =:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp");
                pars = new OracleParameter[]{
                    new OracleParameter(":GroutingLineID", OracleDbType.Int32, detailEntity.GROUTINGLINEID, ParameterDirection.Input),
                new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2, detailEntity.GROUTINGMOULDCODE, ParameterDirection.Input),
                new OracleParameter(":GoodsID", OracleDbType.Int32, detailEntity.GOODSID, ParameterDirection.Input),
                new OracleParameter(":GroutingCount", OracleDbType.Decimal, detailEntity.GROUTINGCOUNT, ParameterDirection.Input),
                new OracleParameter(":GMouldStatus", OracleDbType.Int32, detailEntity.MOULDSTATUS, ParameterDirection.Input),
                new OracleParameter(":BeginUsedDate", OracleDbType.NVarchar2, detailEntity.BEGINUSEDDATE.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ParameterDirection.Input),
                new OracleParameter(":Remarks", OracleDbType.NVarchar2, detailEntity.REMARKS, ParameterDirection.Input),
                new OracleParameter(":AccountID", OracleDbType.Int32, detailEntity.ACCOUNTID, ParameterDirection.Input),
                new OracleParameter(":CreateTime", OracleDbType.NVarchar2, detailEntity.CREATETIME.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ParameterDirection.Input),
                new OracleParameter(":CreateUserID", OracleDbType.Int32, detailEntity.CREATEUSERID, ParameterDirection.Input),
                new OracleParameter(":UpdateTime", OracleDbType.NVarchar2, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ParameterDirection.Input),
                new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, detailEntity.GROUTINGLINEDETAILID, ParameterDirection.Input),
                 new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, detailEntity.OPTIMESTAMP, ParameterDirection.Input)
                };
                result = ibt.ExecuteNonQuery(sql.ToString(), pars);
                if (result == 0)
                {
                    ibt.Rollback();
                    ibt.Disconnect();
                    return (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                }
                // Closes the record found at the start by writing its end date and replacing its
                // remarks; the AccountID filter keeps the update within the user's account.
                sql.Clear();
                sql.Append("update TP_PC_GMouldRecord");
                sql.Append(" set ENDDATE = :ENDDATE");
                sql.Append(",Remarks = :Remarks");
                sql.Append(" where GMouldRecordID= :GMouldRecordID");
                sql.Append(" and ACCOUNTID= :ACCOUNTID");
                // The end date falls back to the account date. For example, EndTime null gives
                // ENDDATE = _accountDate, while a given EndTime is used as-is.
                DateTime? end = _accountDate;
                if (EndTime.HasValue)
                {
                    end = EndTime;
                }
                pars = new OracleParameter[]{
                    new OracleParameter(":ENDDATE", OracleDbType.Date, end, ParameterDirection.Input),
                    new OracleParameter(":Remarks", OracleDbType.NVarchar2, Remarks, ParameterDirection.Input),
                    new OracleParameter(":GMouldRecordID", OracleDbType.Int32, GMouldRecordID, ParameterDirection.Input),
                 new OracleParameter(":ACCOUNTID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input)
                };
                result = ibt.ExecuteNonQuery(sql.ToString(), pars);
                // Zero rows here means the record selected at the start no longer matches; the
                // detail update is rolled back too and 0 is returned.
                if (result == 0)
                {
                    ibt.Rollback();
                    ibt.Disconnect();
                    return result;
                }
                // The detail update and the record closure commit together; the method then
                // returns the row count of the record update.
                ibt.Commit();
                ibt.Disconnect();
            }
            catch (Exception ex)
            {
                if (ibt.ConnState == ConnectionState.Open)
                {
                    ibt.Rollback();
                    ibt.Disconnect();
                }
                throw ex;
            }
            finally
            {
                if (ibt.ConnState == ConnectionState.Open)
                    ibt.Disconnect();
            }
            // On success this is the number of rows affected by the record update, not by the
            // detail update.
            return result;
        }
    }
}
