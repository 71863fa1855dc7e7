/*
 * Saves one classes-setting record and its detail rows within a single Oracle transaction. A new
 * record (ID 0) gets a header row keyed by the next sequence value. An existing record keeps its
 * ID and has all its detail rows deleted. Either way, the remaining rows of the passed DataTable
 * are then inserted as fresh details under that ID, so the details are replaced rather than
 * merged. The transaction commits only after every statement succeeds; any exception rolls back
 * and is rethrown.
 */
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using System;
using Brisalin.LANLEVO.PRD.WCF.DataModels.PCModule;
namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
	/// <summary>
	/// PCModuleLogicDAL.
	/// </summary>
	public partial class PCModuleLogicDAL
	{
		/// <summary>
		/// Returns the affected-row count of the last statement run. That is the final detail
		/// insert, or the header insert or detail delete when no detail row is inserted. For an
		/// existing setting the header row itself is not changed.
		/// </summary>
		public static int SaveClassesSetting(ClassesSettingEntity setEntity,DataTable dtClassesSetting, SUserInfo sUserInfo)
		{
			int _result = 0;
			//数据库事务类
			IDBTransaction _dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
			try
			{
				_dbTransaction.Connect();

				int classesSettingID=0;

				// An ID of zero marks a setting that has not been stored yet.
				if (setEntity.ClassesSettingID==0)
				{
					// Fetching the sequence value first lets the same ID be used for the header
					// and every detail row.
					string sql = "SELECT SEQ_PC_ClassesSetting_ID.NEXTVAL FROM dual";
					classesSettingID=int.Parse(_dbTransaction.GetSqlResultToStr(sql));

					sql = @" INSERT INTO TP_PC_ClassesSetting (ClassesSettingID,AccountDate,UserID,UserCode, 
        Remarks,AccountID,CreateTime,CreateUserID,UpdateUserID) 
  VALUES (:ClassesSettingID,:AccountDate,:userID,:userCode, 
        :remarks,:accountID,sysdate,:createUserID,:updateUserID)";

					OracleParameter[] _parameters = 
					{
						new OracleParameter(":ClassesSettingID",OracleDbType.Int32,classesSettingID,ParameterDirection.Input),
						new OracleParameter(":accountID",OracleDbType.Int32,sUserInfo.AccountID,ParameterDirection.Input),
						new OracleParameter(":userID",OracleDbType.Int32,setEntity.UserID,ParameterDirection.Input),
						new OracleParameter(":userCode",OracleDbType.Varchar2,setEntity.UserCode,ParameterDirection.Input),

						new OracleParameter(":AccountDate",OracleDbType.Date,setEntity.AccountDate,ParameterDirection.Input),

						new OracleParameter(":remarks",OracleDbType.Varchar2,setEntity.Remarks,ParameterDirection.Input),
						new OracleParameter(":accountID",OracleDbType.Int32,sUserInfo.AccountID,ParameterDirection.Input),
						new OracleParameter(":createUserID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
						new OracleParameter(":updateUserID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input)
					};
					_result = _dbTransaction.ExecuteNonQuery(sql, _parameters);
				} 
				else
				{
					// Deleting before the inserts below means old and new details for this ID
					// never coexist after commit.
					classesSettingID=setEntity.ClassesSettingID;
					string sql = "DELETE FROM TP_PC_ClassesDetail WHERE ClassesSettingID=:ClassesSettingID" ;
					OracleParameter[] _parameters = 
					{
						new OracleParameter(":ClassesSettingID",OracleDbType.Int32,classesSettingID,ParameterDirection.Input)
					};
					_result = _dbTransaction.ExecuteNonQuery(sql, _parameters);
				}

				// Deleted rows must be skipped before any column is read, because DataRow throws
				// when a deleted row's current values are accessed. Rows with both UJobsId and
				// StaffCode blank are skipped as well.
				foreach (DataRow dr in dtClassesSetting.Rows)
				{
					//剔除逻辑删除的数据
					if (dr.RowState == DataRowState.Deleted) { continue; }

					//剔除无效数据
					if (dr["UJobsId"].ToString() == "" && dr["StaffCode"].ToString() == "") { continue; }
					
					string sql = @"INSERT INTO TP_PC_ClassesDetail 
      (ClassesSettingID,AccountDate,userid,usercode,ujobsid,staffid,sjobsid,staffstatus,
        remarks,accountid,createtime,createuserid,UpdateUserID,UJobsNum) 
VALUES (:settingID,:AccountDate,:userid,:usercode,:ujobsid,:staffid,:sjobsid,:staffstatus,
        :remarks,:accountid,sysdate,:createuserid,:updateUserID,:uJobsNum)";
					// UJobsNum is the number of current rows sharing this row's UJobsId. With
					// three rows of UJobsId 5, each is stored with 3, while a blank UJobsId keeps
					// 1. Select excludes deleted rows by default, and the row itself always
					// matches, so the count is at least 1.
					int jobsCount = 1;

					//统计表中同一工种的行数
					if (dr["UJobsId"].ToString() != "" && dtClassesSetting.Select("ujobsid='" + dr["UJobsId"] + "'").Length != 0)
					{
						jobsCount = dtClassesSetting.Select("ujobsid='" + dr["UJobsId"] + "'").Length; 
					}
					
					// The detail's sjobsid comes from the Jobs column, while AccountDate and the
					// account and user IDs come from the entity and caller rather than the row.
					OracleParameter[] _parameters = 
					{
						new OracleParameter(":settingID",OracleDbType.Int32,classesSettingID,ParameterDirection.Input),
						new OracleParameter(":userid",OracleDbType.Int32,dr["userid"],ParameterDirection.Input),
						new OracleParameter(":usercode",OracleDbType.Varchar2,dr["usercode"].ToString(),ParameterDirection.Input),
						new OracleParameter(":ujobsid",OracleDbType.Int32,dr["UJobsId"],ParameterDirection.Input),
						new OracleParameter(":staffid",OracleDbType.Int32,dr["staffid"],ParameterDirection.Input),
						new OracleParameter(":sjobsid",OracleDbType.Int32,dr["Jobs"],ParameterDirection.Input),
						new OracleParameter(":staffstatus",OracleDbType.Int32,dr["staffstatus"],ParameterDirection.Input),
						new OracleParameter(":remarks",OracleDbType.Varchar2,dr["remarks"].ToString(),ParameterDirection.Input),
						new OracleParameter(":AccountDate",OracleDbType.Date,setEntity.AccountDate,ParameterDirection.Input),
						new OracleParameter(":accountid",OracleDbType.Int32,sUserInfo.AccountID,ParameterDirection.Input),
						new OracleParameter(":createuserid",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
						new OracleParameter(":updateUserID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
						new OracleParameter(":uJobsNum",OracleDbType.Decimal,jobsCount,ParameterDirection.Input),
					};
					_result = _dbTransaction.ExecuteNonQuery(sql, _parameters);
				}
                
				// Committing only here means a failure partway through leaves no partial save.
				_dbTransaction.Commit();
				_dbTransaction.Disconnect();
				return _result;
			}
			catch (Exception ex)
			{
				// The rollback discards the header insert or detail delete along with any detail
				// inserts made before the failure.
				_dbTransaction.Rollback();
				_dbTransaction.Disconnect();
				throw  ex ;
			}
			finally 
			{
				// Disconnects only if the connection is still open, acting as a fallback to the
				// earlier Disconnect calls.
				if (_dbTransaction.ConnState == ConnectionState.Open)
				{
					_dbTransaction.Disconnect();
				}
			}	
		}

	}
}
