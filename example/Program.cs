/*
 * Points the static DataManager at a database, taking the connection string from the
 * PC_CONNECTION_STRING variable or else a local default, and sets Oracle as the database type
 * before any database call. It then builds a two-row staff table and saves one shift setting with
 * it through PCModuleLogicDAL. Last, it searches settings by their remarks and prints each one
 * with the staff rows found for its ClassesSettingID.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PCModuleLogic;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels.PCModule;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic.Example
{
    /// <summary>
    /// 示例:保存一个排班设置(两名员工),再查询排班设置和其人员
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            DataManager.ConnectionString = Environment.GetEnvironmentVariable("PC_CONNECTION_STRING")
                ?? "Server=127.0.0.1;Port=3306;User ID=pc;Password=pc;Database=pcmodule";
            DataManager.DataBaseType = DataBaseType.Oracle;
            SUserInfo user = new SUserInfo { AccountID = 1, UserID = 1, UserCode = "admin" };

            DataTable staff = new DataTable();
            // Columns added by name alone are string columns, so every cell, IDs included, is
            // stored as text.
            foreach (string column in new[] { "UJobsId", "StaffCode", "userid", "usercode", "staffid", "Jobs", "staffstatus", "remarks" })
            {
                staff.Columns.Add(column);
            }
            staff.Rows.Add("1", "S001", "1", "admin", "1", "1", "1", "first");
            staff.Rows.Add("1", "S002", "1", "admin", "2", "1", "1", "second");
            ClassesSettingEntity setting = new ClassesSettingEntity { AccountDate = DateTime.Today, UserID = 1, UserCode = "admin", Remarks = "example shift" };
            PCModuleLogicDAL.SaveClassesSetting(setting, staff, user);

            DataTable found = PCModuleLogic.SearchClassesSetting(new SearchClassesSettingEntity { Remarks = "example shift" }, user).Tables[0];
            foreach (DataRow row in found.Rows)
            {
                // The yyyy-MM-dd format takes effect only if AccountDate comes back as a DateTime;
                // a string value prints unchanged.
                Console.WriteLine("setting {0}: {1:yyyy-MM-dd} {2} {3}", row["ClassesSettingID"], row["AccountDate"], row["UserCode"], row["Remarks"]);
                // Convert.ToInt32 takes the ID whether it arrives as a number or as numeric text,
                // but throws on DBNull.
                foreach (DataRow detail in PCModuleLogic.SearchClassesDetail(Convert.ToInt32(row["ClassesSettingID"]), user).Tables[0].Rows)
                {
                    Console.WriteLine("  staff {0} {1} ({2})", detail["StaffID"], detail["Remarks"], detail["staffStatusName"]);
                }
            }
        }
    }
}
