/*
 * Writes production-line configuration to Oracle, each method using its own IDBTransaction created
 * by ClsDbFactory from DataManager.ConnectionString. Every method runs its statements in one
 * transaction and commits or rolls back as a unit; on an exception it rolls back and rethrows, and
 * a finally block disconnects if the connection is still open. SaveProcedureInfo checks a row
 * timestamp, updates a procedure, then replaces its child lists by deleting and reinserting them.
 * SetFPM2105Data hands its work to the stored procedure PRO_PM_ReplacedGroutingInfo and turns the
 * procedure's result code into a ServiceResultEntity. SetFPM2105CancelBarCodeData unbinds
 * barcodes, and AddGroutingLine inserts a grouting line and its mould details using IDs taken from
 * sequences.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Oracle.DataAccess.Client;
using System.Data;
using System.Data.Common;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using static Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    /// <summary>
    /// 成型系统数据访问层类
    /// </summary>
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// Returns the total of rows affected by the update, the five deletes and all the inserts,
        /// or -7 when the timestamp check finds no row. For example, an update of 1 row, deletes of
        /// 2 goods and 3 users, and inserts of 2 goods and 3 users give 11, so the value is a row
        /// tally and not a status.
        /// </summary>
        public static int SaveProcedureInfo(ProcedureEntity procedure, SUserInfo sUserInfo)
        {
            int count = 0;
            // The transaction is created before the try, so the catch and finally blocks can use
            // it without a null check.
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle,
                      DataManager.ConnectionString);
            try
            {
                #region 检查时间戳

                // A row comes back only when the stored OPTimeStamp still equals the one the
                // caller loaded and the line and node match. If another save has changed the row
                // since it was read, the timestamps differ and no row is returned.
                string strSql = "SELECT OPTimeStamp FROM TP_PC_Procedure WHERE ProcedureID = " + procedure.ProcedureID + " and OPTimeStamp = :OPTimeStamp and productionlineid=:productionlineid and nodeno=:nodeno";
                OracleParameter[] opainv = new OracleParameter[]{
                    new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,procedure.OPTimeStamp,ParameterDirection.Input)
                    ,new OracleParameter(":productionlineid",OracleDbType.Int64,procedure.ProductionLineID,ParameterDirection.Input)
                    ,new OracleParameter(":nodeno",OracleDbType.Int64,procedure.NodeNo,ParameterDirection.Input)
                };
                DataSet ds = dbTransaction.GetSqlResultToDs(strSql, opainv);
                // When GetSqlResultToDs returns null, the timestamp check is skipped and the save
                // goes ahead.
                if (ds != null)
                {
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        // Nothing has been written at this point, so the commit only closes the
                        // transaction before the early return.
                        dbTransaction.Commit();
                        dbTransaction.Disconnect();
                        //工序信息的时间戳不一致
                        return -7;
                    }
                }

                #endregion

                #region 保存数据

                // The update is keyed by NodeNo and ProductionLineID rather than ProcedureID.
                // UpdateTime is taken from the database clock through sysdate, not from a bound
                // value.
                strSql = "UPDATE TP_PC_Procedure SET  " +
                            "ProcedureName=:procedureName, " +
                            "ProcedureCode=:ProcedureCode, " +
                            "CollectType=:collectType, " +
                            "OrganizationID=:organizationID, " +
                            "NodeType=:nodeType, " +
                            "PieceType=:pieceType, " +
                            "IsSpecialRework=:isSpecialRework, " +
                            "IsSemireWork=:IsSemireWork, " +
                            "NodeNo=:nodeNo, " +
                            "Remarks=:remarks, " +
                            "updateUserID=:updateUserID, " +
                            "UpdateTime=sysdate, " +
                            "misspriority=:misspriority, " +
                            "displayno=:displayno, " +
                            "UNDOFLAG=:UNDOFLAG, " +
                            "DeliverType=:DeliverType, " +
                            "MustFlag=:mustFlag, " +
                            "BarCodePrintCopies=:BarCodePrintCopies, " +
                            "BarCodeFlag=:BarCodeFlag " +
                            "WHERE NodeNo=:nodeNo  AND ProductionLineID=:productionLineID";

                OracleParameter[] opa = new OracleParameter[]{
                    new OracleParameter(":nodeNo",procedure.NodeNo),
                    new OracleParameter(":productionLineID",procedure.ProductionLineID),
                    new OracleParameter(":procedureName",procedure.ProcedureName),
                    new OracleParameter(":ProcedureCode",procedure.ProcedureCode),
                    new OracleParameter(":collectType",procedure.CollectType),
                    new OracleParameter(":organizationID",procedure.OrganizationID),
                    new OracleParameter(":nodeType",procedure.NodeType),
                    new OracleParameter(":pieceType",procedure.PieceType),
                    new OracleParameter(":isSpecialRework",procedure.IsSpecialRework),
                    new OracleParameter(":isSemireWork",procedure.IsSemireWork),
                    new OracleParameter(":nodeNo",procedure.NodeNo),
                    new OracleParameter(":remarks",procedure.Remarks),
                    new OracleParameter(":updateUserID",sUserInfo.UserID),
                    new OracleParameter(":misspriority",procedure.MissPriority),
                    new OracleParameter(":displayno",procedure.DisplayNo),
                    new OracleParameter(":UNDOFLAG",procedure.UnDo),
                    new OracleParameter(":DeliverType",procedure.DeliverType),
                    new OracleParameter(":mustFlag",procedure.MustFlag),
                    new OracleParameter(":BarCodePrintCopies",procedure.BarCodePrintCopies),
                    new OracleParameter(":BarCodeFlag",procedure.BarCodeFlag)
                };

                // Any value that is null or renders as an empty string is bound as DBNull. For
                // example, Remarks of "" or null gives null + "" == "", so the column is stored as
                // NULL and not as an empty string.
                foreach (OracleParameter item in opa)
                {
                    if (item.Value + "" == "")
                    {
                        item.Value = DBNull.Value;
                    }
                }

                count += dbTransaction.ExecuteNonQuery(strSql, opa);

                #endregion

                #region 删除工序的所有子信息

                // All five deletes filter on the same three key columns, so one parameter array
                // serves every one of them.
                opa = new OracleParameter[]{
                    new OracleParameter(":productionLineID",procedure.ProductionLineID),
                    new OracleParameter(":nodeno",procedure.NodeNo),
                    new OracleParameter(":procedureid",procedure.ProcedureID)
                };

                // Deleting and then reinserting replaces each child list as a whole. Child rows
                // missing from the entity's tables stay deleted, and the deleted counts are also
                // added to count.
                strSql = "DELETE TP_PC_ProcedureGoods WHERE ProductionLineID=:productionLineID and NodeNo=:nodeno and ProcedureID=:procedureid";
                count += dbTransaction.ExecuteNonQuery(strSql, opa);

                strSql = "DELETE TP_PC_ProcedureUser WHERE ProductionLineID=:productionLineID and NodeNo=:nodeno and ProcedureID=:procedureid";
                count += dbTransaction.ExecuteNonQuery(strSql, opa);

                strSql = "DELETE TP_PC_ProcedureDefect WHERE ProductionLineID=:productionLineID and NodeNo=:nodeno and ProcedureID=:procedureid";
                count += dbTransaction.ExecuteNonQuery(strSql, opa);

                strSql = "DELETE TP_PC_DefectProcedureJobs WHERE ProductionLineID=:productionLineID and NodeNo=:nodeno and ProcedureID=:procedureid";
                count += dbTransaction.ExecuteNonQuery(strSql, opa);

                strSql = "DELETE TP_PC_ProcedureKiln WHERE ProductionLineID=:productionLineID and NodeNo=:nodeno and ProcedureID=:procedureid";
                count += dbTransaction.ExecuteNonQuery(strSql, opa);

                #endregion

                #region 工序货品

                // Each row in ProcedureGoodsTable becomes one insert, with its goodsID bound as
                // Int64. An empty table leaves the procedure with no goods once the delete above
                // has run.
                foreach (DataRow dr in procedure.ProcedureGoodsTable.Rows)
                {
                    strSql = "INSERT INTO TP_PC_ProcedureGoods (ProductionLineID,ProcedureID,NodeNo,GOODSID,CreateUserID) VALUES(:productionLineID,:procedureID,:nodeNo,:goodsID,:createUserID)";
                    opa = new OracleParameter[]{
                        new OracleParameter(":productionLineID",procedure.ProductionLineID),
                        new OracleParameter(":procedureID",procedure.ProcedureID),
                        new OracleParameter(":nodeNo",procedure.NodeNo),
                        new OracleParameter(":goodsID",OracleDbType.Int64,dr["goodsID"],ParameterDirection.Input),
                        new OracleParameter(":createUserID",sUserInfo.UserID)};

                    count += dbTransaction.ExecuteNonQuery(strSql, opa);
                }
                #endregion

                #region 工序用户
                foreach (DataRow dr in procedure.ProcedureUserTable.Rows)
                {
                    strSql = "INSERT INTO TP_PC_ProcedureUser (ProductionLineID,ProcedureID,NodeNo,UserID,CreateUserID) VALUES(:productionLineID,:procedureID,:nodeNo,:userID,:createUserID)";
                    opa = new OracleParameter[]{
                        new OracleParameter(":productionLineID",procedure.ProductionLineID),
                        new OracleParameter(":procedureID",procedure.ProcedureID),
                        new OracleParameter(":nodeNo",procedure.NodeNo),
                        new OracleParameter(":userID",OracleDbType.Int64,dr["userID"],ParameterDirection.Input),
                        new OracleParameter(":createUserID",sUserInfo.UserID)};
                    count += dbTransaction.ExecuteNonQuery(strSql, opa);
                }
                #endregion

                #region 工序缺陷
                // The defect list follows the same replace pattern as goods and users, but it
                // filters out rows first.
                foreach (DataRow dr in procedure.ProcedureDefectTable.Rows)
                {
                    // A row with a DBNull DefectID is skipped, so no defect link row is written
                    // with a null key.
                    if (dr["DefectID"] == System.DBNull.Value)
                    { continue; }

                    strSql = "INSERT INTO TP_PC_ProcedureDefect (ProductionLineID,ProcedureID,NodeNo,DefectID,CreateUserID) VALUES(:productionLineID,:procedureID,:nodeNo,:defectID,:createUserID)";
                    opa = new OracleParameter[]{
                        new OracleParameter(":productionLineID",procedure.ProductionLineID),
                        new OracleParameter(":procedureID",procedure.ProcedureID),
                        new OracleParameter(":nodeNo",procedure.NodeNo),
                        new OracleParameter(":defectID",OracleDbType.Int64,dr["DefectID"],ParameterDirection.Input),
                        new OracleParameter(":createUserID",sUserInfo.UserID)};

                    count += dbTransaction.ExecuteNonQuery(strSql, opa);

                }
                #endregion

                #region 缺陷工序工段
                foreach (DataRow dr in procedure.DefectProcedureJobsTable.Rows)
                {
                    // Both DefectID and jobsID must be non-null. If either is missing, the whole
                    // pairing row is skipped.
                    if (dr["DefectID"] == System.DBNull.Value || dr["jobsID"] == System.DBNull.Value)
                    { continue; }

                    strSql = "INSERT INTO TP_PC_DefectProcedureJobs (ProductionLineID,ProcedureID,NodeNo,DefectID,JobsID,CreateUserID) VALUES(:productionLineID,:procedureID,:nodeNo,:DefectID,:jobsID,:createUserID)";
                    opa = new OracleParameter[]{
                        new OracleParameter(":productionLineID",procedure.ProductionLineID),
                        new OracleParameter(":procedureID",procedure.ProcedureID),
                        new OracleParameter(":nodeNo",procedure.NodeNo),
                        new OracleParameter(":DefectID",OracleDbType.Int64,dr["DefectID"],ParameterDirection.Input),
                        new OracleParameter(":jobsID",OracleDbType.Int64,dr["jobsID"],ParameterDirection.Input),
                        new OracleParameter(":createUserID",sUserInfo.UserID)};

                    count += dbTransaction.ExecuteNonQuery(strSql, opa);
                }
                #endregion

                #region 窑炉

                // Kiln rows are inserted without a null check on kilnID, unlike the defect tables
                // above.
                foreach (DataRow dr in procedure.ProcedureKilnTable.Rows)
                {
                    strSql = "INSERT INTO tp_pc_procedurekiln (ProductionLineID,ProcedureID,NodeNo,KilnID,CreateUserID) VALUES(:productionLineID,:procedureID,:nodeNo,:kilnID,:createUserID)";
                    opa = new OracleParameter[]{
                        new OracleParameter(":productionLineID",procedure.ProductionLineID),
                        new OracleParameter(":procedureID",procedure.ProcedureID),
                        new OracleParameter(":nodeNo",procedure.NodeNo),
                        new OracleParameter(":kilnID",OracleDbType.Int64,dr["kilnID"],ParameterDirection.Input),
                        new OracleParameter(":createUserID",sUserInfo.UserID)};

                    count += dbTransaction.ExecuteNonQuery(strSql, opa);
                }
                #endregion

                // The commit runs only after every update, delete and insert has succeeded. An
                // exception anywhere rolls back all of them, including the deletes, so the child
                // lists are never left half replaced.
                dbTransaction.Commit();
            }
            catch (Exception ex)
            {
                // The rollback undoes the update and deletes already run in this transaction, and
                // the exception is then passed on to the caller.
                dbTransaction.Rollback();
                throw ex;
            }
            finally
            {
                // The -7 path has already disconnected, which is why the disconnect here depends
                // on ConnState.
                if (dbTransaction.ConnState == ConnectionState.Open) dbTransaction.Disconnect();
            }

            return count;
        }

        /// <summary>
        /// 修改注浆日报条码用的成型工号以及货品
        /// </summary>
        /// <param name="user">登录用户信息</param>
        /// <param name="groutingLineID">注浆线ID</param>
        /// <param name="groutingDailyID">注浆日报ID</param>
        /// <param name="groutingDailyDetailIDs">注浆日报详细信息ID集合（详细信息ID之间用|分割）</param>
        /// <param name="groutingDate">注浆日期</param>
        /// <param name="groutingUserCode">成型工号</param>
        /// <param name="goodsID">修改为的货品ID</param>
        public static ServiceResultEntity SetFPM2105Data(Brisalin.LANLEVO.PRD.Service.DataModels.SUserInfo user,
                                                        int? groutingLineID,
                                                        int? groutingDailyID,
                                                        string groutingDailyDetailIDs,
                                                        DateTime groutingDate,
                                                        string groutingUserCode,
                                                        int? goodsID)
        {
            // The variable starts as null and is assigned inside the try, so if
            // CreateDBTransaction throws, the catch and finally blocks see null and skip the
            // rollback and disconnect.
            Brisalin.LANLEVO.PRD.Basics.DataAccess.IDBTransaction dbTransaction = null;
            try
            {
                ServiceResultEntity serviceResultEntity = new ServiceResultEntity();
                dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle,
                            DataManager.ConnectionString);
                // The two output parameters are Varchar2 values of size 100 with no input value.
                // The procedure fills them, and only out_Result is read back afterwards.
                OracleParameter[] oraPms = new OracleParameter[]{
                    new OracleParameter("in_AccountID",OracleDbType.Int64,user.AccountID,ParameterDirection.Input),
                    new OracleParameter("in_UserID",OracleDbType.Int64,user.UserID,ParameterDirection.Input),
                    new OracleParameter("in_GroutingLineID",OracleDbType.Int64,groutingLineID,ParameterDirection.Input),
                    new OracleParameter("in_GroutingDailyID",OracleDbType.Int64,groutingDailyID,ParameterDirection.Input),
                    new OracleParameter("in_GroutingDailyDetailIDs",OracleDbType.Varchar2,groutingDailyDetailIDs,ParameterDirection.Input),
                    new OracleParameter("in_GroutingDate",OracleDbType.Date,groutingDate,ParameterDirection.Input),
                    new OracleParameter("in_GroutingUserCode",OracleDbType.Varchar2,groutingUserCode,ParameterDirection.Input),
                    new OracleParameter("in_GoodsID",OracleDbType.Int64,goodsID,ParameterDirection.Input),
                    new OracleParameter("out_Result",OracleDbType.Varchar2,100,null,ParameterDirection.Output),
                    new OracleParameter("out_Message",OracleDbType.Varchar2,100,null,ParameterDirection.Output)
                };
                dbTransaction.ExecStoredProcedure("PRO_PM_ReplacedGroutingInfo", oraPms);
                // The code reads the second-to-last entry, out_Result, by its position. Reordering
                // the array or adding a parameter after out_Result would make this read a
                // different value.
                string result = oraPms[oraPms.Length - 2].Value.ToString();

                // "0" means success and leaves the entity as constructed. Any other code sets
                // Status to Fail, and the switch fills in OtherStatus and Message. A code outside
                // the five cases, such as "3.0", still fails but leaves no message.
                if (result != "0")
                {
                    serviceResultEntity.Status = ServiceResultStatus.Fail;
                    // OtherStatus does not follow the order of the codes. For example, "1.3" maps
                    // to 7, while "2.1" maps to 4.
                    switch (result)
                    {
                        case "1.0":
                            serviceResultEntity.OtherStatus = 1;
                            serviceResultEntity.Message = "当前用户没有此成型线的操作权限";
                            break;
                        case "1.1":
                            serviceResultEntity.OtherStatus = 2;
                            serviceResultEntity.Message = "此注浆日报中的条码已交坯不能修改成型工号。";
                            break;
                        case "1.2":
                            serviceResultEntity.OtherStatus = 3;
                            serviceResultEntity.Message = "工号[" + groutingUserCode + "]不存在或不是生产工号";
                            break;
                        case "1.3":
                            serviceResultEntity.OtherStatus = 7;
                            // groutingDate.Date is joined into the string through DateTime's
                            // default ToString, so the text includes a midnight time and follows
                            // the current culture's format.
                            serviceResultEntity.Message = "工号[" + groutingUserCode + "]在" + groutingDate.Date + "没有班次配置。";
                            break;
                        case "2.1":
                            serviceResultEntity.OtherStatus = 4;
                            serviceResultEntity.Message = "此产品不存在。";
                            break;
                    }
                }
                // The commit runs whatever the result code is, so anything the stored procedure
                // wrote is kept even when the entity reports Fail.
                dbTransaction.Commit();
                return serviceResultEntity;
            }
            catch (Exception ex)
            {
                // The rollback is attempted only when a transaction exists and its connection is
                // open, and the exception is then rethrown.
                if (dbTransaction != null && dbTransaction.ConnState == System.Data.ConnectionState.Open) dbTransaction.Rollback();
                throw ex;
            }
            finally
            {
                if (dbTransaction != null && dbTransaction.ConnState == System.Data.ConnectionState.Open) dbTransaction.Disconnect();
            }
        }

        /// <summary>
        /// Unbinds each barcode in a comma-separated list: it clears the barcode on its grouting
        /// daily detail and removes its used-barcode record. For "A,,B", the empty middle entry is
        /// skipped. If any code's DELIVERFLAG is "1", the loop stops and every change made in this
        /// call is rolled back. A null BarCodes makes Split throw, and the exception is rethrown
        /// from the catch block.
        /// </summary>
        public static ServiceResultEntity SetFPM2105CancelBarCodeData(Brisalin.LANLEVO.PRD.Service.DataModels.SUserInfo user,
                                   string BarCodes)
        {
            Brisalin.LANLEVO.PRD.Basics.DataAccess.IDBTransaction dbTransaction = null;
            try
            {
                ServiceResultEntity serviceResultEntity = new ServiceResultEntity();
                dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle,
                            DataManager.ConnectionString);

                string[] codes = BarCodes.Split(',');
                string sql = "";
                string strDelFlag = "";
                bool flag = false;
                for (int i = 0; i < codes.Length; i++)
                {
                    if (codes[i] != "")
                    {
                        // One parameter array is bound to :barcode and reused by the select, the
                        // update and the delete for this code.
                        OracleParameter[] paras = new OracleParameter[]{
                            new OracleParameter(":barcode",OracleDbType.Varchar2,codes[i],ParameterDirection.Input)
                        };

                        sql = "select DELIVERFLAG from TP_PM_GroutingDailyDetail where barcode=:barcode";
                        strDelFlag = dbTransaction.GetSqlResultToStr(sql, paras);
                        // Only a flag equal to "1" blocks the unbinding. Any other returned string
                        // lets the update and delete run.
                        if (strDelFlag == "1")
                        {
                            serviceResultEntity.Status = ServiceResultStatus.Fail;
                            serviceResultEntity.Message = "条码[" + codes[i] + "]已经交坯，不能取消绑定";
                            flag = true;
                            break;
                        }

                        // In Oracle an empty string literal is stored as NULL, so the detail row
                        // loses its barcode.
                        sql = "update TP_PM_GroutingDailyDetail set barcode='' where barcode=:barcode";
                        dbTransaction.ExecuteNonQuery(sql, paras);

                        sql = "delete from TP_PM_UsedBarCode where barcode=:barcode";
                        dbTransaction.ExecuteNonQuery(sql, paras);
                    }
                }
                // Earlier codes in the same call are undone too. For "A,B" where B is delivered,
                // A's update and delete are rolled back, and the Fail message names B.
                if (flag == true)
                {
                    dbTransaction.Rollback();
                }
                else
                {
                    dbTransaction.Commit();
                }
                return serviceResultEntity;
            }
            catch (Exception ex)
            {
                if (dbTransaction != null && dbTransaction.ConnState == System.Data.ConnectionState.Open) dbTransaction.Rollback();
                throw ex;
            }
            finally
            {
                if (dbTransaction != null && dbTransaction.ConnState == System.Data.ConnectionState.Open) dbTransaction.Disconnect();
            }
        }

        #region 注浆线维护
        /// <summary>
        /// Returns the header insert's row count, which is 1 on success. It returns 0 when the
        /// header or every detail insert affected no rows, and this includes an empty detailList.
        /// It returns -50 when GroutingLineCodeIsRepeat returns false and -2 when
        /// GroutingLineDetailCodeIsRepeat returns false for any detail.
        /// </summary>
        public static int AddGroutingLine(GroutingLineEntity groutingLineEntity, List<GroutingLineDetailEntity> detailList, SUserInfo user)
        {
            int result = 0;
            int resultMould = 0;

            IDBTransaction dbClass = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {
                // Unlike the other methods in this class, this one connects explicitly before
                // doing any work.
                dbClass.Connect();

                //判断注浆线是否已经存在
                if (!GroutingLineCodeIsRepeat(groutingLineEntity.GROUTINGLINECODE, user.AccountID))
                {
                    // The early return rolls back and disconnects itself, because nothing later in
                    // the try block runs on this path.
                    dbClass.Rollback();
                    dbClass.Disconnect();
                    return -50;
                }

                //获取帐套本期间
                DateTime accountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbClass, user);

                #region 插入注浆线
                // BeginUsedDate on both the line and its details comes from accountDate, which
                // GetAccountDate returns through this transaction, not from today's date.
                StringBuilder sb = new StringBuilder();
                sb.Append("select SEQ_PC_GroutingLine_ID.nextval from dual");
                // The sequence value is fetched before the insert so that the same ID can be
                // written as the header key and as each detail's GroutingLineID. A sequence value
                // above 2,147,483,647 makes Convert.ToInt32 throw OverflowException, which rolls
                // back.
                long lngId = Convert.ToInt32(dbClass.GetSqlResultToStr(sb.ToString(), null));
                sb.Clear();
                sb.Append("Insert into TP_PC_GroutingLine");
                sb.Append("(GroutingLineID,BuildingNo,FloorNo,GroutingLineNo,GroutingLineCode,");
                sb.Append("GroutingLineName,MouldQuantity,GMouldTypeID,UserID,");
                sb.Append("BeginUsedDate,GMouldStatus,Remarks,AccountID,ValueFlag,CreateTime,");
                sb.Append("CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                sb.Append("values(:GroutingLineID,:BuildingNo,:FloorNo,:GroutingLineNo,:GroutingLineCode,");
                sb.Append(":GroutingLineName,:MouldQuantity,:GMouldTypeID,:UserID,");
                sb.Append(":BeginUsedDate,:GMouldStatus,:Remarks,:AccountID,:ValueFlag,:CreateTime,");
                sb.Append(":CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");

                // CreateTime, UpdateTime and OPTimeStamp each call DateTime.Now separately, so
                // they come from the application server's clock and can differ by a few ticks.
                OracleParameter[] opa = new OracleParameter[]{
					new OracleParameter(":GroutingLineID",OracleDbType.Int64,lngId,ParameterDirection.Input),
					new OracleParameter(":BuildingNo",OracleDbType.NVarchar2,groutingLineEntity.BUILDINGNO,ParameterDirection.Input),
					new OracleParameter(":FloorNo",OracleDbType.NVarchar2,groutingLineEntity.FLOORNO,ParameterDirection.Input),
					new OracleParameter(":GroutingLineNo",OracleDbType.NVarchar2,groutingLineEntity.GROUTINGLINENO,ParameterDirection.Input),
					new OracleParameter(":GroutingLineCode",OracleDbType.NVarchar2,groutingLineEntity.GROUTINGLINECODE,ParameterDirection.Input),
					
					new OracleParameter(":GroutingLineName",OracleDbType.NVarchar2,groutingLineEntity.GROUTINGLINENAME,ParameterDirection.Input),
					new OracleParameter(":MouldQuantity",OracleDbType.Decimal,groutingLineEntity.MOULDQUANTITY,ParameterDirection.Input),
					new OracleParameter(":GMouldTypeID",OracleDbType.Int64,groutingLineEntity.MOULDTYPEID,ParameterDirection.Input),
					new OracleParameter(":UserID",OracleDbType.Int64,groutingLineEntity.USERID,ParameterDirection.Input),
					new OracleParameter(":BeginUsedDate",OracleDbType.Date,accountDate,ParameterDirection.Input),
					
					new OracleParameter(":GMouldStatus",OracleDbType.Int64,groutingLineEntity.MouldStatus,ParameterDirection.Input),
					new OracleParameter(":Remarks",OracleDbType.NVarchar2,groutingLineEntity.REMARKS,ParameterDirection.Input),
					new OracleParameter(":AccountID",OracleDbType.Int64,user.AccountID,ParameterDirection.Input),
					new OracleParameter(":ValueFlag",OracleDbType.Int64,groutingLineEntity.VALUEFLAG,ParameterDirection.Input),
					new OracleParameter(":CreateTime",OracleDbType.Date,DateTime.Now,ParameterDirection.Input),
					
					new OracleParameter(":CreateUserID",OracleDbType.Int64,user.UserID,ParameterDirection.Input),
					new OracleParameter(":UpdateTime",OracleDbType.Date,DateTime.Now,ParameterDirection.Input),
					new OracleParameter(":UpdateUserID",OracleDbType.Int64,user.UserID,ParameterDirection.Input),
					new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,DateTime.Now,ParameterDirection.Input)
					};
                #endregion

                // result keeps only the header's row count. Detail counts are gathered separately
                // in resultMould.
                result = dbClass.ExecuteNonQuery(sb.ToString(), opa);

                #region 插入注浆线模具明细

                // Each detail's code is checked before it is inserted. A failure partway through
                // rolls back the header and the earlier details, then returns -2.
                foreach (GroutingLineDetailEntity groutingDetailEntity in detailList)
                {

                    //判断注浆线模具是否已经存在
                    if (!GroutingLineDetailCodeIsRepeat(groutingDetailEntity.GROUTINGMOULDCODE, user.AccountID))
                    {
                        dbClass.Rollback();
                        dbClass.Disconnect();
                        return -2;
                    }
                    sb.Clear();
                    sb.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                    // Each detail takes a fresh ID from its own sequence and carries the same
                    // Int32 conversion limit as the header ID.
                    long detailId = Convert.ToInt32(dbClass.GetSqlResultToStr(sb.ToString(), null));
                    sb.Clear();
                    sb.Append("Insert into TP_PC_GroutingLineDetail");
                    sb.Append("(GroutingLineDetailID,GroutingLineID,GroutingMouldCode,MouldCode,GoodsID,GroutingCount,");
                    sb.Append("GMouldStatus,BeginUsedDate,Remarks,AccountID,ValueFlag,CreateTime,");
                    sb.Append("CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp)");
                    sb.Append("Values(:GroutingLineDetailID,:GroutingLineID,:GroutingMouldCode,:MouldCode,:GoodsID,:GroutingCount,");
                    sb.Append(":GMouldStatus,:BeginUsedDate,:Remarks,:AccountID,:ValueFlag,:CreateTime,");
                    sb.Append(":CreateUserID,:UpdateTime,:UpdateUserID,:OPTimeStamp)");

                    opa = new OracleParameter[]{
						new OracleParameter(":GroutingLineDetailID",OracleDbType.Int64,detailId,ParameterDirection.Input),
						new OracleParameter(":GroutingLineID",OracleDbType.Int64,lngId,ParameterDirection.Input),
						new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2,groutingDetailEntity.GROUTINGMOULDCODE,ParameterDirection.Input),
						new OracleParameter(":MouldCode",OracleDbType.NVarchar2,groutingDetailEntity.MOULDCODE,ParameterDirection.Input),
						new OracleParameter(":GoodsID",OracleDbType.Int64,groutingDetailEntity.GOODSID,ParameterDirection.Input),
						
						new OracleParameter(":GroutingCount",OracleDbType.Decimal,groutingDetailEntity.GROUTINGCOUNT,ParameterDirection.Input),
						new OracleParameter(":GMouldStatus",OracleDbType.Int64,groutingDetailEntity.MOULDSTATUS,ParameterDirection.Input),
						new OracleParameter(":BeginUsedDate",OracleDbType.Date,accountDate,ParameterDirection.Input),
						new OracleParameter(":Remarks",OracleDbType.NVarchar2,groutingDetailEntity.REMARKS,ParameterDirection.Input),
						new OracleParameter(":AccountID",OracleDbType.Int64,user.AccountID,ParameterDirection.Input),
						
						new OracleParameter(":ValueFlag",OracleDbType.Int64,groutingDetailEntity.VALUEFLAG,ParameterDirection.Input),
						new OracleParameter(":CreateTime",OracleDbType.Date,DateTime.Now,ParameterDirection.Input),
						new OracleParameter(":CreateUserID",OracleDbType.Int64,user.UserID,ParameterDirection.Input),
						new OracleParameter(":UpdateTime",OracleDbType.Date,DateTime.Now,ParameterDirection.Input),
						new OracleParameter(":UpdateUserID",OracleDbType.Int64,user.UserID,ParameterDirection.Input),
						

						new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,DateTime.Now,ParameterDirection.Input)
					};
                    // Counts add up across details. For example, three successful inserts give
                    // resultMould = 3.
                    resultMould = resultMould + dbClass.ExecuteNonQuery(sb.ToString(), opa);

                }
                #endregion

                // With a header count of 1 and a resultMould of 3, the transaction commits and 1
                // is returned. When either count is zero, everything is rolled back and 0 is
                // returned, whatever the other count was.
                if (result == 0 || resultMould == 0)
                {
                    dbClass.Rollback();
                    dbClass.Disconnect();
                    result = 0;
                }
                else
                {
                    dbClass.Commit();
                    dbClass.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Rollback and disconnect run only while the connection is open, and the exception
                // is then rethrown to the caller.
                if (dbClass.ConnState == ConnectionState.Open)
                {
                    dbClass.Rollback();
                    dbClass.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Both the commit and the rollback branches have already disconnected, so this
                // only matters when the connection was left open.
                if (dbClass.ConnState == ConnectionState.Open) dbClass.Disconnect();
            }

            // The value reflects only the header insert, not the number of detail rows written.
            return result;
        }
        #endregion
    }
}
