/*
 * Creates, updates and switches the in-use status of grouting-line records in an Oracle database,
 * with each public static method opening its own transaction from DataManager.ConnectionString.
 * SaveGroutingLineValueFlag changes one line's GMouldStatus between 0 and 1. AddGroutingLine_New
 * inserts a line row, its detail rows and its user rows. UpdateGroutingLine_New rewrites a line
 * under an OPTimeStamp match, edits or adds detail rows, and replaces the user rows. Every method
 * runs Connect, its statements, then Commit or Rollback and Disconnect, and rethrows after rolling
 * back; a finally block disconnects any connection still open.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;

using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;

using Brisalin.LANLEVO.PRD.Service.DataModels;

using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        #region 修改灌浆线的使用状态
        /// <summary>
        /// 修改灌浆线使用状态
        /// </summary>
        /// <param name="GroutingLineID"></param>
        /// <param name="ValueFlag"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static int SaveGroutingLineValueFlag(int GroutingLineID, int ValueFlag, SUserInfo sUserInfo)
        {
            // Holds the row count from the single update and is returned unchanged, so 0 means the
            // line ID did not match or the status guard in the WHERE clause rejected it.
            int outValue = 0;//定义出口参数
            //数据连接
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            //SQL语句
            try
            {
                dbTransaction.Connect();

                string strSql = "";
                // ValueFlag 0 stops the line: the row changes only if GMouldStatus is currently 1,
                // and EndUsedDate becomes today with the time cut off by trunc(sysdate). Any other
                // value takes the else branch, which changes the row only if the current status is
                // 0 and clears EndUsedDate. For example, ValueFlag 0 on a line already at 0
                // updates nothing and returns 0.
                if (ValueFlag == 0)
                {
                    strSql = "update TP_PC_GroutingLine set GMouldStatus=:ValueFlag,updateUserID=:updateUserID,EndUsedDate=trunc(sysdate) where GroutingLineID=:GroutingLineID and GMouldStatus = 1";
                }
                else
                {
                    strSql = "update TP_PC_GroutingLine set GMouldStatus=:ValueFlag,updateUserID=:updateUserID,EndUsedDate=null where GroutingLineID=:GroutingLineID and GMouldStatus = 0";
                }

                // The same ValueFlag goes into GMouldStatus, and the caller's UserID is stored as
                // the last updater.
                OracleParameter[] param = new OracleParameter[] {
			new OracleParameter(":GroutingLineID", OracleDbType.Int32, GroutingLineID, ParameterDirection.Input),
			new OracleParameter(":ValueFlag", OracleDbType.Int32, ValueFlag, ParameterDirection.Input),
            new OracleParameter(":updateUserID", OracleDbType.Int32, sUserInfo.UserID, ParameterDirection.Input)};//创建参数
                //执行 关闭
                outValue = dbTransaction.ExecuteNonQuery(strSql, param);
                // Commit comes before Disconnect so the status change is kept before the
                // connection closes.
                dbTransaction.Commit();
                dbTransaction.Disconnect();
                return outValue;
            }
            catch (Exception ex)
            {
                // Any failure undoes the update, and the exception then goes back to the caller.
                dbTransaction.Rollback();
                dbTransaction.Disconnect();
                throw ex;
            }
            finally
            {
                // Disconnects only if the connection is still open, so paths that already
                // disconnected are not closed a second time.
                if (dbTransaction.ConnState == ConnectionState.Open)
                {
                    dbTransaction.Disconnect();
                }

            }
        }
        #endregion
        #region 新增灌浆线
        /// <summary>
        /// Inserts one grouting line with its detail and user rows in a single transaction. It
        /// returns the header insert count on success, -50 when the line code check fails, -2 when
        /// any detail mould code check fails, and 0 when the header or all child inserts wrote
        /// nothing.
        /// </summary>
        public static int AddGroutingLine_New(GroutingLineEntity groutingLineEntity, List<GroutingLineDetailEntity> detailList,
       List<WCF.DataModels.GroutingLineUserEntity> detailUserList, SUserInfo user)
        {
            // result is the header insert count and becomes the return value; userResult adds up
            // the detail and user inserts so the commit decision below can see whether any child
            // row was written.
            int result = 0;
            int userResult = 0;
            // The transaction object is shared by every statement below, so all inserts commit or
            // roll back together.
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // The code check runs after Connect but before any write, so the rollback on
                // failure only ends an empty transaction.
                dbTransaction.Connect();
                //是否重复
                if (!GroutingLineCodeIsRepeat(groutingLineEntity.GROUTINGLINECODE, user.AccountID))
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                    // -50 tells the caller that GroutingLineCodeIsRepeat returned false for this
                    // code and account; nothing has been inserted at this point.
                    return -50;
                }
                //返回账务日期
                DateTime sysDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbTransaction, user);
                // One StringBuilder is reused for every statement and is cleared before each new
                // SQL text is built.
                StringBuilder _strSql = new StringBuilder();
                _strSql.Append("select SEQ_PC_GroutingLine_ID.nextval from dual");
                // The line ID is taken from the sequence before the insert so the same value can
                // be written into every detail and user row as their GroutingLineID. The scalar
                // comes back as a string and is converted with Convert.ToInt32.
                int GroutingLineid = Convert.ToInt32(dbTransaction.GetSqlResultToStr(_strSql.ToString(), null));


                _strSql.Clear();
                _strSql.Append("Insert into TP_PC_GroutingLine");
                _strSql.Append("(GroutingLineID,BuildingNo,FloorNo,GroutingLineNo,GroutingLineCode,");
                _strSql.Append("GroutingLineName,MouldQuantity,GMouldTypeID,UserID,");
                _strSql.Append("BeginUsedDate,GMouldStatus,Remarks,AccountID,ValueFlag,CreateTime,");
                _strSql.Append("CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp,UserCount)");
                _strSql.Append("values(:GroutingLineID,:BuildingNo,:FloorNo,:GroutingLineNo,:GroutingLineCode,");
                _strSql.Append(":GroutingLineName,:MouldQuantity,:GMouldTypeID,:UserID,");
                _strSql.Append(":BeginUsedDate,:GMouldStatus,:Remarks,:AccountID,:ValueFlag,:CreateTime,");
                _strSql.Append(":CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp,:UserCount)");
                // BeginUsedDate uses the account date from GetAccountDate, not the clock.
                // CreateTime, UpdateTime and OPTimeStamp each read DateTime.Now separately, and
                // UserCount stores how many user rows the loop below will insert.
                OracleParameter[] param = new OracleParameter[] {
                new OracleParameter(":GroutingLineID",           OracleDbType.Int32,   GroutingLineid,                           ParameterDirection.Input),
                new OracleParameter(":BuildingNo",               OracleDbType.NVarchar2,  groutingLineEntity.BUILDINGNO,             ParameterDirection.Input),
                new OracleParameter(":FloorNo",                  OracleDbType.NVarchar2,  groutingLineEntity.FLOORNO,            ParameterDirection.Input),
                new OracleParameter(":GroutingLineNo",           OracleDbType.NVarchar2,  groutingLineEntity.GROUTINGLINENO,                 ParameterDirection.Input),
                new OracleParameter(":GroutingLineCode",         OracleDbType.NVarchar2,  groutingLineEntity.GROUTINGLINECODE,                 ParameterDirection.Input),
                new OracleParameter(":GroutingLineName",         OracleDbType.NVarchar2,  groutingLineEntity.GROUTINGLINENAME,                 ParameterDirection.Input),
                new OracleParameter(":MouldQuantity",            OracleDbType.Decimal,  groutingLineEntity.MOULDQUANTITY,             ParameterDirection.Input),
                new OracleParameter(":GMouldTypeID",             OracleDbType.Int32,   groutingLineEntity.MOULDTYPEID,                  ParameterDirection.Input),
		        new OracleParameter(":UserID",                   OracleDbType.Int32,   groutingLineEntity.USERID,                    ParameterDirection.Input),
		        new OracleParameter(":BeginUsedDate",            OracleDbType.Date,      sysDate,              ParameterDirection.Input),
                new OracleParameter(":GMouldStatus",             OracleDbType.Int32,   groutingLineEntity.MouldStatus,                   ParameterDirection.Input),
		        new OracleParameter(":Remarks",                  OracleDbType.NVarchar2,  groutingLineEntity.REMARKS,             ParameterDirection.Input),
                new OracleParameter(":AccountID",                OracleDbType.Int32,   user.AccountID,     ParameterDirection.Input),
                new OracleParameter(":ValueFlag",                OracleDbType.Int32,   groutingLineEntity.VALUEFLAG,  ParameterDirection.Input),
		        new OracleParameter(":CreateTime",               OracleDbType.Date,      DateTime.Now,          ParameterDirection.Input),
		        new OracleParameter(":CreateUserID",             OracleDbType.Int32,   user.UserID,           ParameterDirection.Input),
		        new OracleParameter(":UpdateTime",               OracleDbType.Date,      DateTime.Now,          ParameterDirection.Input),
		        new OracleParameter(":UpdateUserID",             OracleDbType.Int32,   user.UserID,           ParameterDirection.Input),
		        new OracleParameter(":OPTimeStamp",              OracleDbType.TimeStamp, DateTime.Now, ParameterDirection.Input),
                new OracleParameter(":UserCount",                  OracleDbType.Int32,   detailUserList.Count,          ParameterDirection.Input)
};
                // result is normally 1 here; the commit check below treats 0 as a failed header
                // insert.
                result = dbTransaction.ExecuteNonQuery(_strSql.ToString(), param);

                // Each detail is checked just before its own insert. If the third detail fails,
                // for example, the header and the first two details are rolled back and the method
                // returns -2.
                foreach(GroutingLineDetailEntity detailEntity in detailList)
                {
                    if (!GroutingLineDetailCodeIsRepeat(detailEntity.GROUTINGMOULDCODE, user.AccountID))
                    {
                        dbTransaction.Rollback();
                        dbTransaction.Disconnect();
                        return -2;
                    }
                    _strSql.Clear();
                    _strSql.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                    // Each detail row gets its own sequence value; its GroutingLineID is the
                    // header ID read above.
                    int GroutingLineDetailid = Convert.ToInt32(dbTransaction.GetSqlResultToStr(_strSql.ToString(), null));

                    _strSql.Clear();

                    _strSql.Append("Insert into TP_PC_GroutingLineDetail");
                    _strSql.Append("(GroutingLineDetailID,GroutingLineID,GroutingMouldCode,MouldCode,GoodsID,GroutingCount,");
                    _strSql.Append("GMouldStatus,BeginUsedDate,Remarks,AccountID,ValueFlag,CreateTime,");
                    _strSql.Append("CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                    _strSql.Append("Values(:GroutingLineDetailID,:GroutingLineID,:GroutingMouldCode,:MouldCode,:GoodsID,:GroutingCount,");
                    _strSql.Append(":GMouldStatus,:BeginUsedDate,:Remarks,:AccountID,:ValueFlag,:CreateTime,");
                    _strSql.Append(":CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                    // As on the header, the detail BeginUsedDate is the account date, and
                    // AccountID and the creator come from the calling user rather than from the
                    // detail entity.
                    OracleParameter[] param1 = new OracleParameter[] {
                new OracleParameter(":GroutingLineDetailID",     OracleDbType.Int32,    GroutingLineDetailid,               ParameterDirection.Input),
                new OracleParameter(":GroutingLineID",           OracleDbType.Int32,   GroutingLineid,                    ParameterDirection.Input),
                new OracleParameter(":GroutingMouldCode",        OracleDbType.NVarchar2,   detailEntity.GROUTINGMOULDCODE,    ParameterDirection.Input),
                new OracleParameter(":MouldCode",                OracleDbType.NVarchar2,   detailEntity.MOULDCODE,            ParameterDirection.Input),
                new OracleParameter(":GoodsID",                  OracleDbType.Int32,    detailEntity.GOODSID,               ParameterDirection.Input),
		        new OracleParameter(":GroutingCount",            OracleDbType.Decimal,   detailEntity.GROUTINGCOUNT,         ParameterDirection.Input),
		        new OracleParameter(":GMouldStatus",             OracleDbType.Int32,   detailEntity.MOULDSTATUS,           ParameterDirection.Input),
                new OracleParameter(":BeginUsedDate",            OracleDbType.Date,      sysDate,       ParameterDirection.Input),
                new OracleParameter(":Remarks",                  OracleDbType.NVarchar2,   detailEntity.REMARKS,              ParameterDirection.Input),
                new OracleParameter(":AccountID",                OracleDbType.Int32,   user.AccountID,     ParameterDirection.Input),
                new OracleParameter(":ValueFlag",                OracleDbType.Int32,   detailEntity.VALUEFLAG,  ParameterDirection.Input),
		        new OracleParameter(":CreateTime",               OracleDbType.Date,      DateTime.Now,          ParameterDirection.Input),
		        new OracleParameter(":CreateUserID",             OracleDbType.Int32,   user.UserID,           ParameterDirection.Input),
		        new OracleParameter(":UpdateTime",               OracleDbType.Date,      DateTime.Now,          ParameterDirection.Input),
		        new OracleParameter(":UpdateUserID",             OracleDbType.Int32,   user.UserID,           ParameterDirection.Input),
		        new OracleParameter(":OPTimeStamp",              OracleDbType.TimeStamp, DateTime.Now,    ParameterDirection.Input)
    };

                    // Detail inserts are counted together with user inserts, so either kind of
                    // child row is enough to pass the commit check.
                    userResult += dbTransaction.ExecuteNonQuery(_strSql.ToString(), param1);


                }

                // User rows have no ID of their own; they pair the new line ID with a user ID and
                // a remark.
                foreach(WCF.DataModels.GroutingLineUserEntity detailEntity in detailUserList)
                {
                    _strSql.Clear();

                    _strSql.Append("Insert into TP_PC_GroutingUser");
                    _strSql.Append("(GroutingLineID,UserID,Remarks)");
                    _strSql.Append("Values(:GroutingLineID,:UserID,:Remarks)");
                    OracleParameter[] param1 = new OracleParameter[] {
                new OracleParameter(":GroutingLineID",     OracleDbType.Int32,    GroutingLineid,                     ParameterDirection.Input),
                new OracleParameter(":UserID",           OracleDbType.Int32,   detailEntity.USERID,                 ParameterDirection.Input),
                new OracleParameter(":Remarks",        OracleDbType.NVarchar2,   detailEntity.REMARK,     ParameterDirection.Input)
    };

                    userResult += dbTransaction.ExecuteNonQuery(_strSql.ToString(), param1);


                }

                // Commits only if the header was inserted and at least one detail or user row was
                // written. With a header insert of 1 and both lists empty, userResult stays 0, so
                // everything is rolled back and 0 is returned.
                if (result == 0 || userResult == 0)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                    result = 0;
                }
                else
                {
                    dbTransaction.Commit();
                    dbTransaction.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Rollback is tried only while the connection is open; if Connect itself threw,
                // there is nothing to roll back.
                if (dbTransaction.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                }
                throw ex;
            }
            finally
            {
                if (dbTransaction.ConnState == System.Data.ConnectionState.Open)
                    dbTransaction.Disconnect();
            }
            // Reached after a commit, returning the header count, or after the empty-children
            // rollback, returning 0.
            return result;
        }
        #endregion
        #region 修改灌浆线
        /// <summary>
        /// Updates one grouting line in a single transaction. It changes the header only when the
        /// stored OPTimeStamp still equals the entity's, updates remarks on existing details,
        /// inserts new details, and replaces all user rows. It returns the header update count,
        /// CS_OPTIMESTAMPCHECK_ERROR on a stale timestamp, or -2 when a new detail's code check
        /// fails.
        /// </summary>
        public static int UpdateGroutingLine_New(WCF.DataModels.GroutingLineEntity groutingLineEntity, List<GroutingLineDetailEntity> detailList,
       List<WCF.DataModels.GroutingLineUserEntity> detailUserList,
        List<GroutingLineDetailEntity>UpdatedetailList, SUserInfo user)
        {
            // This is the header update count and becomes the return value; counts from the later
            // statements do not change it.
            int result = 0;

            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbTransaction.Connect();
                //返回账务日期
                DateTime sysDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbTransaction, user);

                // The SET list leaves out ValueFlag and the create columns, so those keep their
                // stored values; VALUEFLAG only decides EndUsedDate below.
                StringBuilder _strSql = new StringBuilder();
                _strSql.Append("update TP_PC_GroutingLine");
                _strSql.Append(" set BuildingNo=:BuildingNo,");
                _strSql.Append("FloorNo=:FloorNo,");
                _strSql.Append("GroutingLineNo=:GroutingLineNo,");
                _strSql.Append("GroutingLineCode=:GroutingLineCode,");
                _strSql.Append("GroutingLineName=:GroutingLineName,");
                _strSql.Append("MouldQuantity=:MouldQuantity,");
                _strSql.Append("GMouldTypeID=:GMouldTypeID,");
                _strSql.Append("UserID=:UserID,");
                _strSql.Append("BeginUsedDate=:BeginUsedDate,");
                _strSql.Append("EndUsedDate=:EndUsedDate,");
                _strSql.Append("GMouldStatus=:GMouldStatus,");
                _strSql.Append("Remarks=:Remarks,");
                _strSql.Append("AccountID=:AccountID,");
                _strSql.Append("UpdateTime=:UpdateTime,");
                _strSql.Append("UpdateUserID=:UpdateUserID,");
                _strSql.Append("UserCount=:UserCount");
                // Matching on OPTimeStamp acts as an optimistic lock: if the row's stamp differs
                // from the one the caller holds, no row is updated.
                _strSql.Append(" where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp");
                // VALUEFLAG 0 writes the current date and time into EndUsedDate, including the
                // time part that SaveGroutingLineValueFlag removes with trunc. Any other value
                // clears it. This also changes the caller's entity object.
                if (groutingLineEntity.VALUEFLAG == 0)
                {
                    groutingLineEntity.ENDUSEDDATE = DateTime.Now;
                }
                else
                {
                    groutingLineEntity.ENDUSEDDATE = null;
                }
                
                // Unlike the insert, AccountID comes from the entity instead of the user, and
                // BeginUsedDate is taken as sent rather than from the account date. UserCount is
                // set to the size of the replacement user list written below.
                OracleParameter[] param = new OracleParameter[] {
			
			new OracleParameter(":BuildingNo",               OracleDbType.NVarchar2,  groutingLineEntity.BUILDINGNO,             ParameterDirection.Input),
            new OracleParameter(":FloorNo",                  OracleDbType.NVarchar2,  groutingLineEntity.FLOORNO,            ParameterDirection.Input),
			new OracleParameter(":GroutingLineNo",           OracleDbType.NVarchar2,  groutingLineEntity.GROUTINGLINENO,                 ParameterDirection.Input),
			new OracleParameter(":GroutingLineCode",         OracleDbType.NVarchar2,  groutingLineEntity.GROUTINGLINECODE,                 ParameterDirection.Input),
			new OracleParameter(":GroutingLineName",         OracleDbType.NVarchar2,  groutingLineEntity.GROUTINGLINENAME,                 ParameterDirection.Input),
			new OracleParameter(":MouldQuantity",            OracleDbType.Decimal,  groutingLineEntity.MOULDQUANTITY,             ParameterDirection.Input),
			new OracleParameter(":GMouldTypeID",             OracleDbType.Int32,   groutingLineEntity.MOULDTYPEID,                  ParameterDirection.Input),
            new OracleParameter(":UserID",                   OracleDbType.Int32,   groutingLineEntity.USERID,                    ParameterDirection.Input),
            new OracleParameter(":BeginUsedDate",            OracleDbType.Date,   groutingLineEntity.BEGINUSEDDATE,                    ParameterDirection.Input),
            new OracleParameter(":EndUsedDate",              OracleDbType.Date,   groutingLineEntity.ENDUSEDDATE,                    ParameterDirection.Input),
			new OracleParameter(":GMouldStatus",             OracleDbType.Int32,   groutingLineEntity.MouldStatus,                   ParameterDirection.Input),
			new OracleParameter(":Remarks",                  OracleDbType.NVarchar2,  groutingLineEntity.REMARKS,             ParameterDirection.Input),
            new OracleParameter(":AccountID",                OracleDbType.Int32,   groutingLineEntity.ACCOUNTID,     ParameterDirection.Input),
			new OracleParameter(":UpdateTime",               OracleDbType.Date,      DateTime.Now,          ParameterDirection.Input),
			new OracleParameter(":UpdateUserID",             OracleDbType.Int32,   user.UserID,           ParameterDirection.Input),
			new OracleParameter(":GroutingLineID",           OracleDbType.Int32,   groutingLineEntity.GROUTINGLINEID,      ParameterDirection.Input),
			new OracleParameter(":OPTimeStamp",              OracleDbType.TimeStamp,   groutingLineEntity.OPTIMESTAMP,    ParameterDirection.Input),
            new OracleParameter(":UserCount",                OracleDbType.Int32,   detailUserList.Count,                ParameterDirection.Input)
};

                result = dbTransaction.ExecuteNonQuery(_strSql.ToString(), param);
                // Zero rows means the line ID is missing or its OPTimeStamp no longer matches. The
                // transaction is rolled back before any child row is touched.
                if (result == 0)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                    return (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                }

                // From here on, the counts are not checked. Every path that reaches the end
                // commits, even if some detail updates match no row.
                int result2 = 0;
                // Only Remarks and UpdateUserID change on existing details. The row is found by
                // detail ID alone, without checking the line or account.
                foreach (GroutingLineDetailEntity detailEntity in UpdatedetailList)
                {
                    _strSql.Clear();

                    _strSql.Append("Update TP_PC_GroutingLineDetail set Remarks=:Remarks,UpdateUserID=:UpdateUserID where GroutingLineDetailID=:GroutingLineDetailID");
                    OracleParameter[] param1 = new OracleParameter[] {
                new OracleParameter(":GroutingLineDetailID",     OracleDbType.Int32,   detailEntity.GROUTINGLINEDETAILID,                 ParameterDirection.Input),
               
		        new OracleParameter(":Remarks",                  OracleDbType.NVarchar2,   detailEntity.REMARKS,              ParameterDirection.Input),
                new OracleParameter(":UpdateUserID",             OracleDbType.Int32,   user.UserID,           ParameterDirection.Input),
              };

                    result2 = dbTransaction.ExecuteNonQuery(_strSql.ToString(), param1);



                }


                // New details go through the same code check and sequence-based insert as in
                // AddGroutingLine_New, linked by the entity's existing GROUTINGLINEID. A failed
                // check undoes the header and detail updates already made in this transaction.
                foreach(GroutingLineDetailEntity detailEntity in detailList)
                {
                    if (!GroutingLineDetailCodeIsRepeat(detailEntity.GROUTINGMOULDCODE, user.AccountID))
                    {
                        dbTransaction.Rollback();
                        dbTransaction.Disconnect();
                        return -2;
                    }

                    _strSql.Clear();
                    _strSql.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                    // A fresh sequence value is drawn for each new detail, in the same way as the
                    // insert path.
                    int GroutingLineDetailid = Convert.ToInt32(dbTransaction.GetSqlResultToStr(_strSql.ToString(), null));
                    _strSql.Clear();

                    _strSql.Append("Insert into TP_PC_GroutingLineDetail");
                    _strSql.Append("(GroutingLineDetailID,GroutingLineID,GroutingMouldCode,MouldCode,GoodsID,GroutingCount,");
                    _strSql.Append("GMouldStatus,BeginUsedDate,Remarks,AccountID,ValueFlag,CreateTime,");
                    _strSql.Append("CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                    _strSql.Append("Values(:GroutingLineDetailID,:GroutingLineID,:GroutingMouldCode,:MouldCode,:GoodsID,:GroutingCount,");
                    _strSql.Append(":GMouldStatus,:BeginUsedDate,:Remarks,:AccountID,:ValueFlag,:CreateTime,");
                    _strSql.Append(":CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");
                    OracleParameter[] param1 = new OracleParameter[] {
                new OracleParameter(":GroutingLineDetailID",     OracleDbType.Int32,    GroutingLineDetailid,               ParameterDirection.Input),
                new OracleParameter(":GroutingLineID",           OracleDbType.Int32,   groutingLineEntity.GROUTINGLINEID,           ParameterDirection.Input),
                new OracleParameter(":GroutingMouldCode",        OracleDbType.NVarchar2,   detailEntity.GROUTINGMOULDCODE,    ParameterDirection.Input),
                new OracleParameter(":MouldCode",                OracleDbType.NVarchar2,   detailEntity.MOULDCODE,            ParameterDirection.Input),
                new OracleParameter(":GoodsID",                  OracleDbType.Int32,    detailEntity.GOODSID,               ParameterDirection.Input),
		        new OracleParameter(":GroutingCount",            OracleDbType.Decimal,   detailEntity.GROUTINGCOUNT,         ParameterDirection.Input),
		        new OracleParameter(":GMouldStatus",             OracleDbType.Int32,   detailEntity.MOULDSTATUS,           ParameterDirection.Input),
                new OracleParameter(":BeginUsedDate",            OracleDbType.Date,      sysDate,       ParameterDirection.Input),
                new OracleParameter(":Remarks",                  OracleDbType.NVarchar2,   detailEntity.REMARKS,              ParameterDirection.Input),
                new OracleParameter(":AccountID",                OracleDbType.Int32,   user.AccountID,     ParameterDirection.Input),
                new OracleParameter(":ValueFlag",                OracleDbType.Int32,   detailEntity.VALUEFLAG,  ParameterDirection.Input),
		        new OracleParameter(":CreateTime",               OracleDbType.Date,      DateTime.Now,          ParameterDirection.Input),
		        new OracleParameter(":CreateUserID",             OracleDbType.Int32,   user.UserID,           ParameterDirection.Input),
		        new OracleParameter(":UpdateTime",               OracleDbType.Date,      DateTime.Now,          ParameterDirection.Input),
		        new OracleParameter(":UpdateUserID",             OracleDbType.Int32,   user.UserID,           ParameterDirection.Input),
		        new OracleParameter(":OPTimeStamp",              OracleDbType.TimeStamp, DateTime.Now,    ParameterDirection.Input)
    };

                    result2 = dbTransaction.ExecuteNonQuery(_strSql.ToString(), param1);
                }

                // All user rows of the line are deleted and the list is inserted again, so the
                // stored users always equal detailUserList. An empty list leaves the line with no
                // users and a UserCount of 0.
                string strSql = "delete from TP_PC_GroutingUser where GroutingLineID=:GroutingLineID";
                OracleParameter[] deleteParam = new OracleParameter[] {
                new OracleParameter(":GroutingLineID",     OracleDbType.Int32,    groutingLineEntity.GROUTINGLINEID,                     ParameterDirection.Input)
    };
                result2 += dbTransaction.ExecuteNonQuery(strSql, deleteParam);

                // These inserts reuse the header's line ID; duplicate user IDs in the list are
                // inserted as written.
                foreach(WCF.DataModels.GroutingLineUserEntity detailEntity in detailUserList)
                {
                    _strSql.Clear();

                    _strSql.Append("Insert into TP_PC_GroutingUser");
                    _strSql.Append("(GroutingLineID,UserID,Remarks)");
                    _strSql.Append("Values(:GroutingLineID,:UserID,:Remarks)");
                    OracleParameter[] param1 = new OracleParameter[] {
                new OracleParameter(":GroutingLineID",     OracleDbType.Int32,    groutingLineEntity.GROUTINGLINEID,                     ParameterDirection.Input),
                new OracleParameter(":UserID",           OracleDbType.Int32,   detailEntity.USERID,                 ParameterDirection.Input),
                new OracleParameter(":Remarks",        OracleDbType.NVarchar2,   detailEntity.REMARK,     ParameterDirection.Input)
    };

                    result2 += dbTransaction.ExecuteNonQuery(_strSql.ToString(), param1);


                }

                // The commit makes the header change, the detail changes and the user replacement
                // visible together.
                dbTransaction.Commit();
                dbTransaction.Disconnect();
            }
            catch (Exception ex)
            {
                // On an exception, the transaction is rolled back only if the connection is still
                // open, and the exception is then rethrown.
                if (dbTransaction.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                }
                throw ex;
            }
            finally
            {
                if (dbTransaction.ConnState == System.Data.ConnectionState.Open)
                    dbTransaction.Disconnect();
            }
            // Returns the header update count, normally 1 after a successful commit.
            return result;
        }
        #endregion
    }
}
