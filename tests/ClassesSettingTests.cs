/*
 * Tests saving shift settings and reading them back, end to end against the database. Each test
 * creates a fresh account through Db.NewUser, so rows from other tests stay out of the
 * account-filtered searches. Staff rows go to PCModuleLogicDAL.SaveClassesSetting as an untyped
 * DataTable built by StaffTable. Results are read through PCModuleLogic.SearchClassesSetting and
 * SearchClassesDetail, or straight from TP_PC_ClassesDetail.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PCModuleLogic;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels.PCModule;
using Xunit;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic.Tests
{
    /// <summary>排班设置</summary>
    public class ClassesSettingTests
    {
        /// <summary>
        /// Builds the staff grid in the column layout the save reads. Every cell is text, so ids
        /// are passed as strings. Each row gets UJobsId 1, code S plus the staff id, Jobs 2,
        /// staffstatus 1 and remarks r plus the id, so rows can be matched by remark.
        /// </summary>
        private static DataTable StaffTable(params int[] staffIds)
        {
            DataTable dt = new DataTable();
            foreach (string c in new[] { "UJobsId", "StaffCode", "userid", "usercode", "staffid", "Jobs", "staffstatus", "remarks" })
                dt.Columns.Add(c);
            foreach (int staffId in staffIds)
                dt.Rows.Add("1", "S" + staffId, null, null, staffId.ToString(), "2", "1", "r" + staffId);
            return dt;
        }

        /// <summary>
        /// The staff code S plus the id matches the StaffCode that StaffTable writes for the same
        /// id.
        /// </summary>
        private static int NewStaff(SUserInfo user)
        {
            int id = Db.NextId();
            Db.Exec("INSERT INTO TP_HR_Staff (StaffID, StaffCode, StaffName, AccountID) VALUES (" + id + ", 'S" + id + "', 'Staff" + id + "', " + user.AccountID + ")");
            return id;
        }

        private static DataTable Search(SUserInfo user, SearchClassesSettingEntity search)
        {
            // Only the first table of the search result is used.
            return PCModuleLogic.SearchClassesSetting(search, user).Tables[0];
        }

        [Fact]
        public void SavedSettingComesBackFromBothSearches()
        {
            SUserInfo user = Db.NewUser();
            Db.Exec("INSERT INTO TP_MST_Jobs (JobsID, JobsName) VALUES (" + user.AccountID + ", 'J') ");
            int s1 = NewStaff(user), s2 = NewStaff(user);
            ClassesSettingEntity setting = new ClassesSettingEntity { AccountDate = new DateTime(2026, 12, 1), UserID = user.UserID, UserCode = user.UserCode, Remarks = "early shift" };

            // ClassesSettingID is still 0 here, so this save creates a new setting.
            PCModuleLogicDAL.SaveClassesSetting(setting, StaffTable(s1, s2), user);

            DataTable found = Search(user, new SearchClassesSettingEntity { UserCode = user.UserCode });
            // Filtering by UserCode alone finds exactly one row because the user and account were
            // just created.
            Assert.Single(found.Rows);
            Assert.Equal("early shift", found.Rows[0]["Remarks"]);
            Assert.Equal(new DateTime(2026, 12, 1), found.Rows[0]["AccountDate"]);
            int id = Convert.ToInt32(found.Rows[0]["ClassesSettingID"]);

            DataTable staff = PCModuleLogic.SearchClassesDetail(id, user).Tables[0];
            Assert.Equal(2, staff.Rows.Count);
            // Sorting by Staffcode puts s1 first because NextId gave it the smaller number, e.g.
            // S1003 before S1004.
            staff.DefaultView.Sort = "Staffcode";
            Assert.Equal("S" + s1, staff.DefaultView[0]["Staffcode"]);
            Assert.Equal("r" + s2, staff.DefaultView[1]["Remarks"]);
            // The staffstatus value 1 that StaffTable wrote comes back as a display name in
            // staffStatusName.
            Assert.Equal("正式", staff.DefaultView[0]["staffStatusName"]);
        }

        [Fact]
        public void AStaffWithoutAJobAndAJobWithoutAStaffAreBothSaved()
        {
            SUserInfo user = Db.NewUser();
            int s1 = NewStaff(user);
            DataTable dt = StaffTable(s1);
            // An empty UJobsId gives a staff member without a job; the next row, with no staff
            // columns, gives a job without a staff member.
            dt.Rows.Add("", "S" + s1, null, null, s1.ToString(), "2", "1", "no job");
            dt.Rows.Add("1", null, null, null, null, null, null, "no staff");
            ClassesSettingEntity setting = new ClassesSettingEntity { AccountDate = new DateTime(2026, 12, 5), UserID = user.UserID, UserCode = user.UserCode };

            PCModuleLogicDAL.SaveClassesSetting(setting, dt, user);

            DataTable rows = Db.Query("SELECT d.* FROM TP_PC_ClassesDetail d JOIN TP_PC_ClassesSetting s ON s.ClassesSettingID = d.ClassesSettingID WHERE s.AccountID = " + user.AccountID + " ORDER BY d.Remarks");
            // Ordered by Remarks, the rows are: no job, then no staff, then r plus the id. The
            // no-job row has a null UJobsID and UJobsNum 1, the no-staff row has a null StaffID,
            // and both other rows have UJobsNum 2.
            Assert.Equal(new object[] { "no job", DBNull.Value, 1, "no staff", 2, DBNull.Value, "r" + s1, 2 },
                new object[] { rows.Rows[0]["Remarks"], rows.Rows[0]["UJobsID"], Convert.ToInt32(rows.Rows[0]["UJobsNum"]),
                    rows.Rows[1]["Remarks"], Convert.ToInt32(rows.Rows[1]["UJobsNum"]), rows.Rows[1]["StaffID"], rows.Rows[2]["Remarks"], Convert.ToInt32(rows.Rows[2]["UJobsNum"]) });
        }

        [Fact]
        public void SavingAgainUnderTheIdReplacesTheStaffRows()
        {
            SUserInfo user = Db.NewUser();
            int s1 = NewStaff(user), s2 = NewStaff(user), s3 = NewStaff(user);
            ClassesSettingEntity setting = new ClassesSettingEntity { AccountDate = new DateTime(2026, 12, 2), UserID = user.UserID, UserCode = user.UserCode };
            PCModuleLogicDAL.SaveClassesSetting(setting, StaffTable(s1, s2), user);
            // Putting the generated id back on the entity makes the second save update this
            // setting instead of inserting another; the last assertion checks that only one
            // setting exists.
            setting.ClassesSettingID = Convert.ToInt32(Search(user, new SearchClassesSettingEntity()).Rows[0]["ClassesSettingID"]);

            // Only s3 is passed, and the detail search then shows a single row, so the save
            // replaces the detail rows instead of adding to them.
            PCModuleLogicDAL.SaveClassesSetting(setting, StaffTable(s3), user);

            DataTable staff = PCModuleLogic.SearchClassesDetail(setting.ClassesSettingID, user).Tables[0];
            Assert.Single(staff.Rows);
            Assert.Equal("S" + s3, staff.Rows[0]["Staffcode"]);
            Assert.Single(Search(user, new SearchClassesSettingEntity()).Rows);
        }

        [Fact]
        public void SearchWithNullParametersReturnsEverySettingOfTheAccountOnly()
        {
            SUserInfo user = Db.NewUser(), other = Db.NewUser();
            // StaffTable() with no ids gives an empty grid, so these settings are saved without
            // staff rows.
            PCModuleLogicDAL.SaveClassesSetting(new ClassesSettingEntity { AccountDate = new DateTime(2026, 12, 3), UserID = user.UserID, UserCode = "A" }, StaffTable(), user);
            PCModuleLogicDAL.SaveClassesSetting(new ClassesSettingEntity { AccountDate = new DateTime(2026, 12, 4), UserID = user.UserID, UserCode = "B" }, StaffTable(), user);
            PCModuleLogicDAL.SaveClassesSetting(new ClassesSettingEntity { AccountDate = new DateTime(2026, 12, 4), UserID = other.UserID, UserCode = "C" }, StaffTable(), other);

            // A new search entity has every filter null, and only the caller's account is
            // searched, which gives two settings and not the other account's third.
            Assert.Equal(2, Search(user, new SearchClassesSettingEntity()).Rows.Count);
            // With only StartAccountDate set, the earlier setting is dropped while the one on that
            // same day is kept, leaving only UserCode B.
            DataTable filtered = Search(user, new SearchClassesSettingEntity { StartAccountDate = new DateTime(2026, 12, 4) });
            Assert.Single(filtered.Rows);
            Assert.Equal("B", filtered.Rows[0]["UserCode"]);
        }
    }
}
