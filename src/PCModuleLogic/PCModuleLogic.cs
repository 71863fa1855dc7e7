/*
 * Provides static Oracle data-access calls for production-line setup, shift scheduling,
 * grouting-line configuration, the grouting daily list, line changes and mould records. Every
 * public method follows one pattern. It creates a connection from the factory with the shared
 * connection string, opens it and builds Oracle parameters from the caller's entity and the
 * session user's account. It then runs either a stored procedure that returns ref cursors or
 * inline parameterized SQL, and returns the rows as a DataSet, a result entity or a bool. No state
 * is kept between calls: each method owns its connection, closes it in a finally block and
 * rethrows any exception after that cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using static Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    /// <summary>
    /// Holds only static methods and no fields, so every call is self-contained; the regions group
    /// the queries by the screen area they serve.
    /// </summary>
    public class PCModuleLogic
    {
        #region 产线配置
        /// <summary>
        /// 获取产线信息和工序信息
        /// </summary>
        /// <param name="lineID">产线ID,传null时为查询所有</param>
        /// <returns></returns>
        public static DataSet GetProductionLineDetail(int lineID)
        {
            // A new connection object is created for each call and opened inside the try, so a
            // failure during Open still reaches the finally block below.
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Only the first parameter is an input; the eight ref cursors declared after it
                // are filled by the procedure, and the renaming below assumes the tables come back
                // in this declaration order.
                Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                    new Oracle.DataAccess.Client.OracleParameter("productionLineID", Oracle.DataAccess.Client.OracleDbType.Int32, lineID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("rs_line",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output),
                    new Oracle.DataAccess.Client.OracleParameter("rs_procedure",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output),
                    new Oracle.DataAccess.Client.OracleParameter("rs_procedureFlow",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output),
                    new Oracle.DataAccess.Client.OracleParameter("rs_procedureGoods",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output),
                    new Oracle.DataAccess.Client.OracleParameter("rs_procedureUser",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output),
                    new Oracle.DataAccess.Client.OracleParameter("rs_procedureDefect",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output),
                    new Oracle.DataAccess.Client.OracleParameter("rs_defectProcedureJobs",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output),
                    new Oracle.DataAccess.Client.OracleParameter("rs_procedureKiln",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output)
                };
                // ExecStoredProcedure runs the procedure on the connection opened above and turns
                // the output cursors into tables of one DataSet.
                DataSet ds = conn.ExecStoredProcedure("PRO_PC_GetProductionLineDetail", arParameters);

                // Renaming by index gives callers stable names such as lineTable or
                // procedureKilnTable; if the procedure returned fewer than eight result sets, the
                // Tables indexer would throw IndexOutOfRangeException and no partial set would be
                // returned.
                ds.Tables[0].TableName = "lineTable";
                ds.Tables[1].TableName = "procedureTable";
                ds.Tables[2].TableName = "procedureFlowTable";
                ds.Tables[3].TableName = "procedureGoodsTable";
                ds.Tables[4].TableName = "procedureUserTable";
                ds.Tables[5].TableName = "procedureDefectTable";
                ds.Tables[6].TableName = "defectProcedureJobsTable";
                ds.Tables[7].TableName = "procedureKilnTable";

                // A DataSet holds its rows disconnected from the database, so closing the
                // connection in the finally block after this return does not affect what the
                // caller receives.
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Close only runs when the connection actually reached the Open state, for example
                // not when Open itself threw.
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 查询产线
        /// </summary>
        /// <param name="productionLine">查询条件实体</param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet SearchProductionLine(ProductionLineEntity productionLine, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();

                // Stays null when ValueFlags is null or empty, so the procedure then receives a
                // null valueFlags argument instead of a list.
                string valueFlagStr = null;
                if (productionLine.ValueFlags != null && productionLine.ValueFlags.Length > 0)
                {
                    foreach (object flag in productionLine.ValueFlags)
                    {
                        // String concatenation treats the initial null as empty, so each pass adds
                        // a leading comma: flags {1, 0} build ",1,0".
                        valueFlagStr += "," + flag;
                    }
                    // Removes only the first comma, turning ",1,0" into "1,0"; this cannot fail
                    // because the Length check above guarantees at least one pass through the
                    // loop.
                    valueFlagStr = valueFlagStr.Substring(1);
                }

                // The line ID, code, name and remarks come straight from the entity, while the
                // account ID comes from the session user rather than the entity; two output
                // cursors, rs_result and rs_resultDetail, carry the results.
                Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                    new Oracle.DataAccess.Client.OracleParameter("productionLineID", Oracle.DataAccess.Client.OracleDbType.Int32, productionLine.ProductionLineID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("productionLineCode", Oracle.DataAccess.Client.OracleDbType.Varchar2, productionLine.ProductionLineCode, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("productionLineName", Oracle.DataAccess.Client.OracleDbType.Varchar2, productionLine.ProductionLineName, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("remarks", Oracle.DataAccess.Client.OracleDbType.Varchar2, productionLine.Remarks, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("accountID", Oracle.DataAccess.Client.OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("valueFlags", Oracle.DataAccess.Client.OracleDbType.Varchar2, valueFlagStr, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("rs_result",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output),
                    new Oracle.DataAccess.Client.OracleParameter("rs_resultDetail",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output)
                };

                // Unlike GetProductionLineDetail, the result tables are not renamed here.
                return conn.ExecStoredProcedure("PRO_PC_SearchProductionLine", arParameters);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        #endregion

        #region 排班设置
        /// <summary>
        /// 查询排班设置
        /// </summary>
        /// <param name="searchEntity">查询条件实体</param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet SearchClassesSetting(SearchClassesSettingEntity searchEntity, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();

                // The user ID, user code, account-date range, remarks and value flag come from the
                // search entity, with the dates bound as Oracle Date values; the account ID again
                // comes from the session user.
                Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                    new Oracle.DataAccess.Client.OracleParameter("in_accountId", Oracle.DataAccess.Client.OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("in_userid", Oracle.DataAccess.Client.OracleDbType.Int32, searchEntity.UserID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("in_userCode", Oracle.DataAccess.Client.OracleDbType.NVarchar2, searchEntity.UserCode, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("in_startAccountDate", Oracle.DataAccess.Client.OracleDbType.Date, searchEntity.StartAccountDate, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("in_endAccountDate", Oracle.DataAccess.Client.OracleDbType.Date, searchEntity.EndAccountDate, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("in_remarks", Oracle.DataAccess.Client.OracleDbType.NVarchar2, searchEntity.Remarks, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("in_valueFlag", Oracle.DataAccess.Client.OracleDbType.Int32, searchEntity.ValueFlag, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("out_result",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output)
                };

                // A single output cursor, out_result, holds the procedure's result rows.
                return conn.ExecStoredProcedure("PRO_PC_SearchClassesSetting", arParameters);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 根据排班设置ID查询人员排班情况
        /// </summary>
        /// <param name="classesSettingID"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet SearchClassesDetail(int classesSettingID, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Reads the staff rows stored under one class setting. Left joins keep a detail
                // row even when its user, creator, job, organization, staff or user-staff link is
                // missing, but the inner join on TP_SYS_StaffStatus drops any row whose
                // StaffStatus has no match. SjobsId is returned under the alias jobs, and
                // mUsername and createUserName tell apart the two joins on TP_MST_User.
                string strSql = @" SELECT classesDetail.ClassesSettingID,classesDetail.UserID,classesDetail.userCode, classesDetail.StaffID,classesDetail.Createtime, classesDetail.UjobsId UjobsId,classesDetail.SjobsId jobs,classesDetail.Remarks,classesDetail.CreateUserID, classesDetail.UpdateTime,MUser.Username mUsername,CUser.Username createUserName, Jobs.Jobsname,Muser.Organizationid,Org.Organizationname,Staff.Staffname,Staff.Staffcode, status.staffstatusname AS staffStatusName,classesDetail.staffStatus,UJobs.JobsName as UJobsName,classesDetail.Ujobsid as UJobsId  FROM TP_PC_ClassesDetail classesDetail  LEFT JOIN TP_MST_User MUser ON MUser.UserId = classesDetail.UserID  LEFT JOIN TP_MST_User CUser ON CUser.UserId = classesDetail.CreateUserID  LEFT JOIN TP_MST_Jobs Jobs ON  Jobs.Jobsid = classesDetail.SjobsId  LEFT JOIN TP_MST_Organization Org ON Org.Organizationid = Muser.Organizationid  LEFT JOIN TP_HR_Staff Staff ON staff.staffid = classesDetail.Staffid  LEFT JOIN TP_MST_UserStaff userStaff ON classesDetail.STAFFID = userStaff.Staffid and classesDetail.Userid = userStaff.UserId LEFT JOIN TP_MST_JOBS UJobs ON classesDetail.Ujobsid = UJobs.Jobsid Inner JOIN TP_SYS_StaffStatus status on classesDetail.Staffstatus = status.staffstatusid WHERE classesDetail.AccountID = :accountID  AND classesDetail.ClassesSettingID = :classesSettingID ";
                // The parameter names carry the same colon prefix as the placeholders in the SQL;
                // a row is returned only when both its account ID and its class setting ID match.
                Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                    new Oracle.DataAccess.Client.OracleParameter(":accountID", Oracle.DataAccess.Client.OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter(":classesSettingID", Oracle.DataAccess.Client.OracleDbType.Int32, classesSettingID, ParameterDirection.Input)
                };

                // Inline SQL instead of a stored procedure; the DataSet is returned with no
                // empty-result check, unlike the methods further down that return null.
                return conn.GetSqlResultToDs(strSql, arParameters);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        #endregion

        #region 配置界面'删除工序前的判断'
        /// <summary>
        /// Returns true when at least one TP_PM_InProduction row has this procedure as its
        /// FlowProcedureID, and false when none does; the query selects the constant 1, so only the
        /// row count matters.
        /// </summary>
        public static bool GetAllowDelete(int procedureID)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                string strSql = @" select 1 from TP_PM_InProduction where FlowProcedureID=:procedureID";
                Oracle.DataAccess.Client.OracleParameter[] parameters = { 
                   new Oracle.DataAccess.Client.OracleParameter(":procedureID", Oracle.DataAccess.Client.OracleDbType.Int32, procedureID,ParameterDirection.Input)
                   };

                DataSet ds = conn.GetSqlResultToDs(strSql, parameters);
                // A null DataSet is treated like no rows and yields false; the Tables[0] access
                // assumes any returned DataSet carries at least one table.
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        #endregion

        #region 灌浆
        #region 灌浆日清单
        /// <summary>
        /// Builds the grouting daily list from a fixed base SELECT plus optional filters. A null
        /// search entity applies only the account filter. Each filter that has a value adds one AND
        /// clause and one matching parameter, so the SQL text and the parameter list always grow
        /// together.
        /// </summary>
        public static ServiceResultEntity GetFPM2105Data(GroutingDailyEntity se, SUserInfo user)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();

                List<Oracle.DataAccess.Client.OracleParameter> list = new List<Oracle.DataAccess.Client.OracleParameter>();
                StringBuilder sbSql = new StringBuilder(GetFPM2105SQL());
                // The account parameter is added before any filter because the base SQL always
                // contains :AccountID.
                list.Add(new Oracle.DataAccess.Client.OracleParameter(":AccountID", Oracle.DataAccess.Client.OracleDbType.Int32, user.AccountID, ParameterDirection.Input));

                if (se != null)
                {
                    // Example: with GroutingLineID 3 and a date set but no batch number, two
                    // clauses are appended and the parameter list holds AccountID, GroutingLineID
                    // and GroutingDate.
                    if (se.GroutingLineID.HasValue)
                    {
                        sbSql.Append(" AND GD.GroutingLineID = :GroutingLineID");
                        list.Add(new Oracle.DataAccess.Client.OracleParameter(":GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, se.GroutingLineID.Value, ParameterDirection.Input));
                    }
                    if (se.GroutingDate.HasValue)
                    {
                        sbSql.Append(" AND GD.GroutingDate = :GroutingDate");
                        // Only the date part of the input is bound, so any time of day in the
                        // search value is dropped before the comparison with GD.GroutingDate.
                        list.Add(new Oracle.DataAccess.Client.OracleParameter(":GroutingDate", Oracle.DataAccess.Client.OracleDbType.Date, se.GroutingDate.Value.Date, ParameterDirection.Input));
                    }
                    if (se.GroutingBatchNo.HasValue)
                    {
                        // This filter is on the detail table, so only the detail rows of the
                        // matching batch appear, not every row of the daily header.
                        sbSql.Append(" AND GDD.GroutingBatchNo = :GroutingBatchNo");
                        list.Add(new Oracle.DataAccess.Client.OracleParameter(":GroutingBatchNo", Oracle.DataAccess.Client.OracleDbType.Int32, se.GroutingBatchNo.Value, ParameterDirection.Input));
                    }
                }
                // Must follow every filter because the base SQL ends inside its WHERE clause; an
                // AND placed after ORDER BY would not be valid SQL.
                sbSql.Append(" ORDER BY GDD.GroutingDate, GDD.GroutingLineCode, GDD.GroutingDailyID, GDD.GroutingMouldCode");
                DataTable dt = conn.GetSqlResultToDt(sbSql.ToString(), list.ToArray());
                ServiceResultEntity res = new ServiceResultEntity();
                // No rows gives a result whose Status is EXCEPTION_NO_DATA and whose Data is not
                // assigned here, so callers read Status before Data.
                if (dt == null || dt.Rows.Count == 0)
                {
                    res.Status = ServiceResultStatus.EXCEPTION_NO_DATA;
                    return res;
                }
                // Status is not assigned on success; the single table is wrapped in a new DataSet
                // so the result entity can carry it.
                res.Data = new DataSet();
                res.Data.Tables.Add(dt);
                return res;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Returns the base SELECT used by GetFPM2105Data. Sel is a constant 0 on every row. The
        /// inner joins require a daily header, mould type, mould status and creating user for each
        /// detail row, while the left join to the data dictionary leaves NoGroutingRreason null
        /// when no reason matches. The trailing WHERE limits rows to the given account and
        /// ValueFlag = 1, and callers extend it with further AND clauses.
        /// </summary>
        private static string GetFPM2105SQL()
        {
            return @"SELECT 0 as Sel,
       GDD.GroutingDailyID,
       GDD.GroutingLineDetailID,
       GDD.GroutingDailyDetailID,
       GDD.GroutingLineID,
       GDD.GroutingLineCode,
       GDD.GroutingLineName,
       GDD.GroutingDate,
       GDD.UserCode,
       GDD.GoodsCode,
       GDD.GoodsName,
       GDD.GroutingMouldCode,
       GMS.GMouldStatusName,
       GDD.GroutingFlag,
       DD.DictionaryValue AS NoGroutingRreason,
       GDD.GroutingCount,
       GDD.GroutingBatchNo,
       GDD.ScrapFlag,
       GDD.Remarks,
       GMT.GMouldTypeName,
       GDD.BarCode,
       GDD.CreateTime,
       U.UserName AS Createuser
  FROM TP_PM_GroutingDaily GD INNER JOIN TP_PM_GroutingDailyDetail GDD
    ON GD.GroutingDailyID = GDD.GroutingDailyID INNER JOIN TP_MST_GMouldType GMT
    ON GD.GMouldTypeID = GMT.GMouldTypeID INNER JOIN TP_SYS_GMouldStatus GMS
    ON GMS.GMouldStatusID = GDD.GMouldStatus INNER JOIN TP_MST_User U
    ON U.UserID = GDD.CreateUserID
  LEFT JOIN TP_MST_DataDictionary DD
    ON DD.DictionaryID = GDD.NoGroutingRreason
 WHERE GD.AccountID = :AccountID
   AND GD.ValueFlag = 1";
        }
        #endregion
        /// <summary>
        /// 灌浆线配置查询接口
        /// </summary>
        /// <param name="groutingLineEntity"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static DataSet GetGroutingLine(GroutingLineEntity groutingLineEntity, SUserInfo user)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();

                // Every filter field of the entity is passed through as it stands, including
                // nullable IDs and dates, so how a null filter behaves is decided by the
                // procedure; the session user supplies AccountID and UserId. isYZJ feeds
                // BindBarCodeflag, and the rs_result cursor sits between the BindBarCodeTimeEnd
                // and UserCode inputs, an order kept as written here.
                Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                    new Oracle.DataAccess.Client.OracleParameter("GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, groutingLineEntity.GROUTINGLINEID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("GroutingLineIDS", Oracle.DataAccess.Client.OracleDbType.Varchar2, groutingLineEntity.GROUTINGLINEIDS, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("BuildingNo", Oracle.DataAccess.Client.OracleDbType.Varchar2, groutingLineEntity.BUILDINGNO, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("FloorNo", Oracle.DataAccess.Client.OracleDbType.Varchar2, groutingLineEntity.FLOORNO, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("GroutingLineNo", Oracle.DataAccess.Client.OracleDbType.Varchar2, groutingLineEntity.GROUTINGLINENO, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("GroutingLineCode", Oracle.DataAccess.Client.OracleDbType.Varchar2, groutingLineEntity.GROUTINGLINECODE, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("GroutingLineName", Oracle.DataAccess.Client.OracleDbType.Varchar2, groutingLineEntity.GROUTINGLINENAME, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("GMouldTypeID", Oracle.DataAccess.Client.OracleDbType.Int32, groutingLineEntity.MOULDTYPEID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("BeginUsedDateStart", Oracle.DataAccess.Client.OracleDbType.Date, groutingLineEntity.BEGINUSEDDATE, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("BeginUsedDateEnd", Oracle.DataAccess.Client.OracleDbType.Date, groutingLineEntity.BEGINUSEDDATEEND, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("EndUsedDateStart", Oracle.DataAccess.Client.OracleDbType.Date, groutingLineEntity.ENDUSEDDATE, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("EndUsedDateEnd", Oracle.DataAccess.Client.OracleDbType.Date, groutingLineEntity.ENDUSEDDATEEND, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("GMouldStatus", Oracle.DataAccess.Client.OracleDbType.Int32, groutingLineEntity.MouldStatus, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("remarks", Oracle.DataAccess.Client.OracleDbType.Varchar2, groutingLineEntity.REMARKS, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("AccountID", Oracle.DataAccess.Client.OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("ValueFlag2", Oracle.DataAccess.Client.OracleDbType.NVarchar2, groutingLineEntity.ValueFlag2, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("UserId", Oracle.DataAccess.Client.OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("PurviewType", Oracle.DataAccess.Client.OracleDbType.Int32, groutingLineEntity.Purview, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("DailyTime", Oracle.DataAccess.Client.OracleDbType.Date, groutingLineEntity.DailyTime, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("BindBarCodeflag", Oracle.DataAccess.Client.OracleDbType.Int32, groutingLineEntity.isYZJ, ParameterDirection.Input),
                     new Oracle.DataAccess.Client.OracleParameter("BindBarCodeTime", Oracle.DataAccess.Client.OracleDbType.Date, groutingLineEntity.BindBarCodeTime, ParameterDirection.Input),
                     new Oracle.DataAccess.Client.OracleParameter("BindBarCodeTimeEnd", Oracle.DataAccess.Client.OracleDbType.Date, groutingLineEntity.BindBarCodeTimeEnd, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("rs_result",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output),
                    new Oracle.DataAccess.Client.OracleParameter("UserCode", Oracle.DataAccess.Client.OracleDbType.Varchar2, groutingLineEntity.USERCODE, ParameterDirection.Input)
                };

                // The DataSet from the single rs_result cursor is returned without renaming its
                // table.
                return conn.ExecStoredProcedure("PRO_PC_GetGroutingLine", arParameters);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 灌浆线配置界面双击主表查询接口
        /// </summary>
        /// <param name="groutingId">灌浆线ID,null为全部</param>
        /// <param name="groutingIds">灌浆线ids（用逗号分隔）,null或者空串为全部</param>
        /// <param name="PurviewTypeId"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static DataSet GetGroutingLineDetailByMainId(int groutingId, string groutingIds, int PurviewTypeId, SUserInfo user)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // userid stays null when PurviewTypeId is 0, so the procedure receives no user ID
                // in that case; any other value passes the session user's ID.
                int? userid = null;
                if (PurviewTypeId != 0)
                {
                    userid = user.UserID;
                }

                // A positive groutingId selects the single-line form with a null ID list; zero or
                // a negative value switches to the comma-separated groutingIds with a null single
                // ID, and both forms call the same procedure.
                if (groutingId > 0)
                {
                    #region 根据flag查询信息
                    // The UserID parameter here takes the nullable userid worked out above, so its
                    // value depends on PurviewTypeId.
                    Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                        new Oracle.DataAccess.Client.OracleParameter("GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, groutingId, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("GroutingLineIDS", Oracle.DataAccess.Client.OracleDbType.Varchar2, DBNull.Value, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("AccountID", Oracle.DataAccess.Client.OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("PurviewTypeId", Oracle.DataAccess.Client.OracleDbType.Int32, PurviewTypeId, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("UserID", Oracle.DataAccess.Client.OracleDbType.Int32, userid, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("rs_result",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output)
                    };

                    // The line's detail rows come from the procedure; the line's own mould status
                    // and OPTimeStamp are then read by inline SQL on the same open connection.
                    DataSet resDs = conn.ExecStoredProcedure("PRO_PC_GetGLineDetailByMainId", arParameters);
                    Oracle.DataAccess.Client.OracleParameter[] statusParameters = {
                        new Oracle.DataAccess.Client.OracleParameter(":GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, groutingId, ParameterDirection.Input)
                    };
                    // The left join keeps the line row even when its GMouldStatus has no entry in
                    // TP_SYS_GMouldStatus, leaving GMouldStatusName null.
                    DataSet statusDs = conn.GetSqlResultToDs(@"select GMouldStatus,GMouldStatusName,OPTimeStamp from TP_PC_GroutingLine gl left join TP_SYS_GMouldStatus gms on gms.GMouldStatusID = gl.GMouldStatus where GroutingLineID=:GroutingLineID", statusParameters);
                    // The extra table is added only when the line exists; otherwise the caller
                    // gets the procedure's tables alone.
                    if (statusDs != null && statusDs.Tables[0].Rows.Count > 0)
                    {
                        statusDs.Tables[0].TableName = "TP_PC_GroutingLine";
                        // Copy is needed because a DataTable can belong to only one DataSet and
                        // statusDs still owns the original; the copy keeps the TP_PC_GroutingLine
                        // name set just above.
                        resDs.Tables.Add(statusDs.Tables[0].Copy());//增加表模板
                    }
                    return resDs;
                    #endregion
                }
                else
                {
                    #region 根据flagIds查询信息
                    // In this branch UserID is always the session user's ID, whatever
                    // PurviewTypeId is, unlike the branch above.
                    Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                        new Oracle.DataAccess.Client.OracleParameter("GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, DBNull.Value, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("GroutingLineIDS", Oracle.DataAccess.Client.OracleDbType.Varchar2, groutingIds, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("AccountID", Oracle.DataAccess.Client.OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("PurviewTypeId", Oracle.DataAccess.Client.OracleDbType.Int32, PurviewTypeId, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("UserID", Oracle.DataAccess.Client.OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new Oracle.DataAccess.Client.OracleParameter("rs_result",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output)
                    };

                    DataSet resDs = conn.ExecStoredProcedure("PRO_PC_GetGLineDetailByMainId", arParameters);
                    // The status lookup reuses groutingId, which is zero or negative in this
                    // branch, so the extra table appears only if a grouting line has that ID.
                    Oracle.DataAccess.Client.OracleParameter[] statusParameters = {
                        new Oracle.DataAccess.Client.OracleParameter(":GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, groutingId, ParameterDirection.Input)
                    };
                    DataSet statusDs = conn.GetSqlResultToDs(@"select GMouldStatus,GMouldStatusName,OPTimeStamp from TP_PC_GroutingLine gl left join TP_SYS_GMouldStatus gms on gms.GMouldStatusID = gl.GMouldStatus where GroutingLineID=:GroutingLineID", statusParameters);
                    if (statusDs != null && statusDs.Tables[0].Rows.Count > 0)
                    {
                        statusDs.Tables[0].TableName = "TP_PC_GroutingLine";
                        resDs.Tables.Add(statusDs.Tables[0].Copy());//增加表模板
                    }
                    return resDs;
                    #endregion
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// 灌浆线配置界面[模具使用记录]查询接口
        /// </summary>
        /// <param name="groutingId"></param>
        /// <param name="detailId"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static DataSet GetMouldRecordByMainId(int? groutingId, int? detailId, DateTime? TimeStart, DateTime? TimeEnd, SUserInfo user)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Both IDs and both time bounds are nullable and passed as given, with the account
                // ID taken from the session user; TimeStart and TimeEnd are declared as Varchar2
                // parameters while holding DateTime? values.
                Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                    new Oracle.DataAccess.Client.OracleParameter("GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, groutingId, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("GroutingLineDetailId", Oracle.DataAccess.Client.OracleDbType.Int32, detailId, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("AccountID", Oracle.DataAccess.Client.OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                     new Oracle.DataAccess.Client.OracleParameter("TimeStart", Oracle.DataAccess.Client.OracleDbType.Varchar2, TimeStart, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("TimeEnd", Oracle.DataAccess.Client.OracleDbType.Varchar2, TimeEnd, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("rs_result",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output)
                };

                // The procedure's single rs_result cursor comes back as the DataSet, its table
                // unrenamed.
                return conn.ExecStoredProcedure("PRO_PC_GetMouldRecordByMainId", arParameters);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// 灌浆线配置界面[模具履历]查询接口
        /// </summary>
        /// <param name="groutingId"></param>
        /// <param name="detailId"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static DataSet GetMouldHistoryByMainId(int? groutingId, int? detailId, DateTime? TimeStart, DateTime? TimeEnd, SUserInfo user)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Takes the same five inputs in the same order as GetMouldRecordByMainId; only the
                // procedure called differs.
                Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                    new Oracle.DataAccess.Client.OracleParameter("GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, groutingId, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("GroutingLineDetailId", Oracle.DataAccess.Client.OracleDbType.Int32, detailId, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("AccountID", Oracle.DataAccess.Client.OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                     new Oracle.DataAccess.Client.OracleParameter("TimeStart", Oracle.DataAccess.Client.OracleDbType.Varchar2, TimeStart, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("TimeEnd", Oracle.DataAccess.Client.OracleDbType.Varchar2, TimeEnd, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("rs_result",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output)
                };

                return conn.ExecStoredProcedure("PRO_PC_GetMouldHistoryByMainId", arParameters);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// 换线情况记录查询接口
        /// </summary>
        /// <param name="glcEntity"></param>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        public static DataSet GetLineChange(GetLineChangeEntity glcEntity, SUserInfo userInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Maps the line-change filters one to one: building, floor, line number and code,
                // a date range bound as Oracle Date values, and the goods codes GoodsCodeB and
                // GoodSCodeA, with the account ID from the session user.
                Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                    new Oracle.DataAccess.Client.OracleParameter("In_AccountID", Oracle.DataAccess.Client.OracleDbType.Int32, userInfo.AccountID, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("In_BuildingNo", Oracle.DataAccess.Client.OracleDbType.Varchar2, glcEntity.BuildingNo, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("In_FloorNo", Oracle.DataAccess.Client.OracleDbType.Varchar2, glcEntity.FloorNo, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("In_GroutingLineNo", Oracle.DataAccess.Client.OracleDbType.Varchar2, glcEntity.GroutingLineNo, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("In_GroutingLineCode", Oracle.DataAccess.Client.OracleDbType.Varchar2, glcEntity.GroutingLineCode, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("In_BeginDate", Oracle.DataAccess.Client.OracleDbType.Date, glcEntity.BeginDate, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("In_EndDate", Oracle.DataAccess.Client.OracleDbType.Date, glcEntity.EndDate, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("In_GoodsCodeB", Oracle.DataAccess.Client.OracleDbType.Varchar2, glcEntity.GoodsCodeB, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("In_GoodsCodeA", Oracle.DataAccess.Client.OracleDbType.Varchar2, glcEntity.GoodSCodeA, ParameterDirection.Input),
                    new Oracle.DataAccess.Client.OracleParameter("Out_Result",Oracle.DataAccess.Client.OracleDbType.RefCursor,ParameterDirection.Output)
                };

                // This call goes to PRO_RPT_GetLineChange, and its single Out_Result cursor
                // becomes the returned DataSet.
                return conn.ExecStoredProcedure("PRO_RPT_GetLineChange", arParameters);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取灌浆线配置界面上【设置人员】的明细
        /// </summary>
        /// <param name="GroutingLineID">灌浆线ID</param>
        /// <returns></returns>
        public static DataSet GetGroutingLineUserDetailByMainId(int GroutingLineID)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Lists the users assigned to one grouting line, with the line-specific remark as
                // REMARK. The correlated subquery reaches each user's staff records through
                // tp_mst_userstaff, and LISTAGG joins their names with commas in staff-code order;
                // a user with no linked staff gets a null staffnames. The left join keeps a
                // TP_PC_GroutingUser row whose user is missing, with null user columns.
                string strSql = @" select TP_PC_GroutingUser.Remarks as REMARK,tp_mst_user.userid,tp_mst_user.usercode,tp_mst_user.username
  ,(select listagg(to_char(s.staffname), ',') within GROUP(ORDER BY s.staffcode) staffnames
   from tp_mst_userstaff us
   inner join tp_hr_staff s
      on s.staffid = us.staffid
   where us.userid = tp_mst_user.userid)
    staffnames
  from TP_PC_GroutingUser left join tp_mst_user on TP_PC_GroutingUser.userid=tp_mst_user.userid where TP_PC_GroutingUser.GroutingLineID=:GroutingLineID";
                // The trailing comma is allowed in a C# array initializer, so this array holds
                // exactly one parameter.
                Oracle.DataAccess.Client.OracleParameter[] arParameters = {
                    new Oracle.DataAccess.Client.OracleParameter(":GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, GroutingLineID, ParameterDirection.Input),

                };

                DataSet ds = conn.GetSqlResultToDs(strSql, arParameters);
                // An empty result returns null instead of an empty DataSet, so callers test for
                // null rather than for zero rows.
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    return ds;
                }
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// 灌浆线异动信息表的查询
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public static DataSet GetGMouldRecordInfoByMainId(GMouldRecordEntity entity)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Each DECODE on GMouldRecordType picks a column's source: for type '6' the mould
                // code, goods code and grouting count come from the line detail whose
                // lastgmouldrecordid points at this record, otherwise from the record itself. The
                // detail is joined only when its gmouldstatus is 4 and the record type is 6, so
                // for every other type the gdd columns are null. The type label DECODE has no
                // default, so a code other than 0, 1, 3, 5 or 6 yields a null label. MouldBarcode
                // uses the record's own mould when no detail joined, and the detail's mould,
                // matched only when MouldSource is '1', when one did.
                string strSql = @"SELECT decode(gmr.GMouldRecordType,
              '6',
              gdd.groutingmouldcode,
              gmr.GroutingMouldCode) GroutingMouldCode
      ,decode(gmr.GMouldRecordType,
              '6',
              gddgoods.goodscode,
              goods.goodscode) goodscode
      ,decode(gmr.GMouldRecordType,
              '6',
              gdd.GroutingCount,
              gmr.GroutingCount) GroutingCount
      ,decode(gmr.GMouldRecordType,
              '0',
              '停用',
              '1',
              '维修',
              '3',
              '换模',
              '5',
              '变产',
              '6',
              '整线变产') AS GMouldRecordType
      ,gmr.BeginDate
      ,gmr.EndDate
      ,gmr.Remarks
      ,aftergoods.goodsCode AS ChangeGoodsCode
      ,gl.GroutingLineCode
      ,decode(gdd.groutinglinedetailID,null,gmrm.MouldBarcode,glm.MouldBarcode) MouldBarcode
  FROM TP_PC_GMouldRecord gmr
  LEFT JOIN tp_pc_groutinglinedetail gdd
    ON gdd.lastgmouldrecordid = gmr.gmouldrecordid
   AND gdd.gmouldstatus = 4
   AND gmr.gmouldrecordtype = 6
  LEFT JOIN tp_pc_mould glm
    ON gdd.MouldSource = '1' and glm.mouldcode = gdd.mouldcode
  LEFT JOIN tp_pc_mould gmrm
    ON gmrm.mouldcode = gmr.mouldcode
  LEFT JOIN tp_mst_goods gddgoods
    ON gdd.GoodsID = gddgoods.goodsid
  LEFT JOIN tp_mst_goods goods
    ON gmr.goodsid = goods.goodsid
  LEFT JOIN tp_mst_goods aftergoods
    ON gmr.ChangedGoodsID = aftergoods.goodsid
  LEFT JOIN TP_PC_GroutingLine gl
    ON gl.GroutingLineID = gmr.GroutingLineID
 WHERE gmr.GroutingLineID = :GroutingLineID";

                // The SQL text and the parameter list grow together: each optional filter appends
                // its clause and parameters, and the ORDER BY is added last so it follows every
                // AND.
                var pList = new List<Oracle.DataAccess.Client.OracleParameter>();
                pList.Add(new Oracle.DataAccess.Client.OracleParameter(":GroutingLineID", Oracle.DataAccess.Client.OracleDbType.Int32, entity.GROUTINGLINEID, ParameterDirection.Input));
                // A begin date bounds gmr.BeginDate from both sides, and the ENDDATE parameter is
                // added in the same branch whether or not it holds a value.
                if (entity.BEGINDATE.HasValue)
                {
                    strSql += "  AND gmr.BeginDate>= :BeginDate  ";
                    pList.Add(new Oracle.DataAccess.Client.OracleParameter(":BeginDate", Oracle.DataAccess.Client.OracleDbType.Date, entity.BEGINDATE, ParameterDirection.Input));
                    strSql += "  AND gmr.BeginDate<= :EndDate  ";
                    pList.Add(new Oracle.DataAccess.Client.OracleParameter(":EndDate", Oracle.DataAccess.Client.OracleDbType.Date, entity.ENDDATE, ParameterDirection.Input));
                }
                // The same two-sided pattern applies to gmr.EndDate, driven by BEGINDATE2 and
                // bounded by ENDDATE2.
                if (entity.BEGINDATE2.HasValue)
                {
                    strSql += "  AND gmr.EndDate>= :BeginDate2";
                    pList.Add(new Oracle.DataAccess.Client.OracleParameter(":BeginDate2", Oracle.DataAccess.Client.OracleDbType.Date, entity.BEGINDATE2, ParameterDirection.Input));
                    strSql += "  AND gmr.EndDate<=:EndDate2  ";
                    pList.Add(new Oracle.DataAccess.Client.OracleParameter(":EndDate2", Oracle.DataAccess.Client.OracleDbType.Date, entity.ENDDATE2, ParameterDirection.Input));
                }
                // INSTR returning a position above zero means the text occurs anywhere in the
                // code: entering AB matches XAB1 and AB2.
                if (!string.IsNullOrEmpty(entity.GROUTINGMOULDCODE))
                {
                    strSql += " AND instr(gmr.GroutingMouldCode,:GroutingMouldCode) >0 ";
                    pList.Add(new Oracle.DataAccess.Client.OracleParameter(":GroutingMouldCode", Oracle.DataAccess.Client.OracleDbType.Varchar2, entity.GROUTINGMOULDCODE, ParameterDirection.Input));
                }
                if (!string.IsNullOrEmpty(entity.REMARKS))
                {
                    // Remarks use the same substring match; an empty or null REMARKS string adds
                    // no clause.
                    strSql += " AND instr(gmr.remarks,:REMARKS) >0 ";
                    pList.Add(new Oracle.DataAccess.Client.OracleParameter(":REMARKS", Oracle.DataAccess.Client.OracleDbType.Varchar2, entity.REMARKS, ParameterDirection.Input));
                }
                // Filters to one record type code, compared with the stored type column before any
                // DECODE relabelling.
                if (entity.GMouldRecordType.HasValue)
                {
                    strSql += " AND gmr.GMouldRecordType=:GMouldRecordType ";
                    pList.Add(new Oracle.DataAccess.Client.OracleParameter(":GMouldRecordType", Oracle.DataAccess.Client.OracleDbType.Int32, entity.GMouldRecordType, ParameterDirection.Input));
                }
                // Rows come out with the highest GMouldRecordID first; ties are ordered by the
                // same mould-code choice as the first DECODE column.
                strSql += "  order by  GMouldRecordID desc, decode(gmr.GMouldRecordType, '6', gdd.groutingmouldcode, gmr.GroutingMouldCode)";
                DataSet ds = conn.GetSqlResultToDs(strSql, pList.ToArray());
                // No matching rows returns null, as in GetGroutingLineUserDetailByMainId.
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    return ds;
                }
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        #endregion
    }
}
