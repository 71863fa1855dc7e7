/*
 * Tests three services against the database: reading the grouting daily report (GetFPM2105Data),
 * replacing the moulder and product on its detail lines (SetFPM2105Data), and unbinding barcodes
 * (SetFPM2105CancelBarCodeData). Each test builds a fresh Report. It inserts the account's mould
 * type, a dictionary entry, the user's purview, a worker with a shift on the report day, a
 * product, one daily header and three detail lines whose barcodes are registered as used. Each
 * refusal case breaks one precondition of that setup. It then checks the status, OtherStatus and
 * message, and that no detail line was changed.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;
using static Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic.Tests
{
    /// <summary>注浆日报</summary>
    public class GroutingDailyTests
    {
        /// <summary>
        /// Matches the DATE literal the setup writes into the shift, header and detail rows; Set
        /// passes it as the date, and the read tests add hours or a day to it.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 11, 5);

        /// <summary>
        /// A report of a fresh account on one line: three detail lines (batch 1, 1, 2) with barcodes,
        /// the third one delivered; the user has purview on the line; a moulder with a shift that day;
        /// a product.
        /// </summary>
        private class Report
        {
            public SUserInfo User;
            /// <summary>
            /// All four ids come from Db.NextId, so they are unique within the run and never clash
            /// with another test's report.
            /// </summary>
            public int LineID, DailyID, GoodsID, MoulderID;
            public int[] Details = new int[3];
            public string[] BarCodes = new string[3];
            public string Moulder;

            public Report()
            {
                User = Db.NewUser();
                int a = User.AccountID;
                LineID = Db.NextId(); DailyID = Db.NextId(); GoodsID = Db.NextId(); MoulderID = Db.NextId();
                Moulder = "M" + MoulderID;
                // The mould type and dictionary entry use the account id as their own id, which
                // keeps them distinct across tests; the header and the first detail line refer to
                // them by that id.
                Db.Exec("INSERT INTO TP_MST_GMouldType (GMouldTypeID, GMouldTypeName, AccountID) VALUES (" + a + ", 'Type" + a + "', " + a + ")");
                Db.Exec("INSERT INTO TP_MST_DataDictionary (DictionaryID, DictionaryValue, AccountID) VALUES (" + a + ", '停电', " + a + ")");
                // Purview type 6 on LineID is what lets the user edit this line; case 1.0 deletes
                // it.
                Db.Exec("INSERT INTO TP_MST_UserPurview (UserID, PurviewID, PurviewType) VALUES (" + User.UserID + ", " + LineID + ", 6)");
                // IsWorker 1 marks the moulder as a production user; the account's own user from
                // NewUser lacks this flag, which case 1.2 relies on.
                Db.Exec("INSERT INTO TP_MST_User (UserID, UserCode, UserName, AccountID, IsWorker) VALUES (" + MoulderID + ", '" + Moulder + "', 'Moulder', " + a + ", 1)");
                // The shift setting's id equals MoulderID; case 1.3 moves its date back one day,
                // so the moulder has no shift on the report day.
                Db.Exec("INSERT INTO TP_PC_ClassesSetting (ClassesSettingID, AccountDate, UserID, UserCode, AccountID) VALUES (" + MoulderID + ", DATE '2026-11-05', " + MoulderID + ", '" + Moulder + "', " + a + ")");
                Db.Exec("INSERT INTO TP_MST_Goods (GoodsID, GoodsCode, GoodsName, AccountID) VALUES (" + GoodsID + ", 'G" + GoodsID + "', 'Basin', " + a + ")");
                Db.Exec("INSERT INTO TP_PM_GroutingDaily (GroutingDailyID, GroutingLineID, GroutingDate, GMouldTypeID, AccountID, CreateUserID) VALUES (" + DailyID + ", " + LineID + ", DATE '2026-11-05', " + a + ", " + a + ", " + User.UserID + ")");
                for (int i = 0; i < 3; i++)
                {
                    Details[i] = Db.NextId();
                    BarCodes[i] = "BC" + Details[i];
                    Db.Exec("INSERT INTO TP_PM_GroutingDailyDetail (GroutingDailyDetailID, GroutingDailyID, GroutingLineID, GroutingLineCode, GroutingLineName, GroutingDate, GroutingMouldCode, UserCode, GoodsID, GoodsCode, GoodsName, GroutingBatchNo, NoGroutingRreason, BarCode, DeliverFlag, AccountID, CreateUserID) VALUES ("
                        + Details[i] + ", " + DailyID + ", " + LineID + ", 'L" + LineID + "', 'Line', DATE '2026-11-05', 'P" + i + "', 'OLD', 0, 'G0', 'Old', " + (i == 2 ? 2 : 1) + ", " + (i == 0 ? a.ToString() : "NULL") + ", '" + BarCodes[i] + "', " + (i == 2 ? 1 : 0) + ", " + a + ", " + User.UserID + ")");
                    // Registering each barcode as used lets UsedBarCodes count how many stay bound
                    // after a cancel.
                    Db.Exec("INSERT INTO TP_PM_UsedBarCode (BarCode) VALUES ('" + BarCodes[i] + "')");
                }
            }

            /// <summary>
            /// detailIds is a pipe-separated list of GroutingDailyDetailID values; goodsId may be
            /// null.
            /// </summary>
            public ServiceResultEntity Set(string detailIds, string userCode, int? goodsId)
            {
                return PCModuleLogicDAL.SetFPM2105Data(User, LineID, DailyID, detailIds, Day, userCode, goodsId);
            }

            /// <summary>The detail lines as written, in id order.</summary>
            public DataTable Lines()
            {
                return Db.Query("SELECT UserID, UserCode, GoodsID, GoodsCode, GoodsName, BarCode FROM TP_PM_GroutingDailyDetail WHERE GroutingDailyID = " + DailyID + " ORDER BY GroutingDailyDetailID");
            }

            public int UsedBarCodes()
            {
                // Counts how many of this report's three barcodes are still registered; 3 right
                // after setup.
                return Convert.ToInt32(Db.Scalar("SELECT count(*) FROM TP_PM_UsedBarCode WHERE BarCode IN ('" + string.Join("','", BarCodes) + "')"));
            }
        }

        [Fact]
        public void ReportGivesItsDetailLinesWithTheirNames()
        {
            Report r = new Report();

            // Adding hours to the date still selects the rows of that day, so the time of day does
            // not filter them out.
            ServiceResultEntity res = PCModuleLogic.GetFPM2105Data(new GroutingDailyEntity { GroutingLineID = r.LineID, GroutingDate = Day.AddHours(9) }, r.User);

            Assert.Equal(ServiceResultStatus.Success, res.Status);
            DataTable dt = res.Data.Tables[0];
            Assert.Equal(3, dt.Rows.Count);
            Assert.Equal("P0", dt.Rows[0]["GroutingMouldCode"]);
            Assert.Equal("Type" + r.User.AccountID, dt.Rows[0]["GMouldTypeName"]);
            Assert.Equal("正常", dt.Rows[0]["GMouldStatusName"]);
            Assert.Equal("停电", dt.Rows[0]["NoGroutingRreason"]);
            Assert.Equal(DBNull.Value, dt.Rows[1]["NoGroutingRreason"]);
            // Createuser is resolved from CreateUserID to the name NewUser inserted, User plus the
            // id.
            Assert.Equal("User" + r.User.UserID, dt.Rows[0]["Createuser"]);
            Assert.Equal(r.BarCodes[2], dt.Rows[2]["BarCode"]);

            // With only GroutingBatchNo set, the search still returns just detail 2, so batch-2
            // lines of other tests' accounts are left out.
            DataTable batch2 = PCModuleLogic.GetFPM2105Data(new GroutingDailyEntity { GroutingBatchNo = 2 }, r.User).Data.Tables[0];
            Assert.Equal(r.Details[2], Convert.ToInt32(((DataRow)Assert.Single(batch2.Rows))["GroutingDailyDetailID"]));
        }

        [Fact]
        public void ReportWithNoMatchingRowsGivesNoData()
        {
            Report r = new Report();

            // The next day matches no row, and the result is EXCEPTION_NO_DATA with null Data
            // rather than an empty table.
            ServiceResultEntity res = PCModuleLogic.GetFPM2105Data(new GroutingDailyEntity { GroutingLineID = r.LineID, GroutingDate = Day.AddDays(1) }, r.User);

            Assert.Equal(ServiceResultStatus.EXCEPTION_NO_DATA, res.Status);
            Assert.Null(res.Data);
        }

        [Fact]
        public void ReplacingWritesUserCodeAndProductOnTheChosenLinesOnly()
        {
            Report r = new Report();

            ServiceResultEntity res = r.Set(r.Details[0] + "|" + r.Details[1], r.Moulder, r.GoodsID);

            Assert.Equal(ServiceResultStatus.Success, res.Status);
            DataTable lines = r.Lines();
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(r.MoulderID, Convert.ToInt32(lines.Rows[i]["UserID"]));
                Assert.Equal(r.Moulder, lines.Rows[i]["UserCode"]);
                Assert.Equal(r.GoodsID, Convert.ToInt32(lines.Rows[i]["GoodsID"]));
                Assert.Equal("G" + r.GoodsID, lines.Rows[i]["GoodsCode"]);
                Assert.Equal("Basin", lines.Rows[i]["GoodsName"]);
            }
            Assert.Equal("OLD", lines.Rows[2]["UserCode"]);
            Assert.Equal("G0", lines.Rows[2]["GoodsCode"]);
        }

        [Fact]
        public void ReplacingWithoutAProductKeepsTheProduct()
        {
            Report r = new Report();

            // A null goodsId updates only the user code, leaving GoodsCode and GoodsName as they
            // were.
            Assert.Equal(ServiceResultStatus.Success, r.Set(r.Details[0].ToString(), r.Moulder, null).Status);

            DataRow line = r.Lines().Rows[0];
            Assert.Equal(r.Moulder, line["UserCode"]);
            Assert.Equal("G0", line["GoodsCode"]);
            Assert.Equal("Old", line["GoodsName"]);
        }

        [Theory]
        [InlineData("1.0", 1, "当前用户没有此成型线的操作权限")]
        [InlineData("1.1", 2, "此注浆日报中的条码已交坯不能修改成型工号。")]
        [InlineData("1.2", 3, "不存在或不是生产工号")]
        [InlineData("1.3", 7, "没有班次配置。")]
        [InlineData("2.1", 4, "此产品不存在。")]
        public void EachRefusalReachesTheCallerAndChangesNoLine(string code, int otherStatus, string message)
        {
            Report r = new Report();
            string ids = r.Details[0] + "|" + r.Details[1];
            string userCode = r.Moulder;
            int? goodsId = r.GoodsID;
            switch (code)
            {
                case "1.0": Db.Exec("DELETE FROM TP_MST_UserPurview WHERE UserID = " + r.User.UserID); break;
                case "1.1": ids += "|" + r.Details[2]; break;
                case "1.2": userCode = r.User.UserCode; break; // exists, but not a production user
                case "1.3": Db.Exec("UPDATE TP_PC_ClassesSetting SET AccountDate = DATE '2026-11-04' WHERE UserID = " + r.MoulderID); break;
                case "2.1": goodsId = Db.NextId(); break;
            }

            ServiceResultEntity res = r.Set(ids, userCode, goodsId);

            Assert.Equal(ServiceResultStatus.Fail, res.Status);
            Assert.Equal(otherStatus, res.OtherStatus);
            Assert.Contains(message, res.Message);
            foreach (DataRow line in r.Lines().Rows)
            {
                Assert.Equal("OLD", line["UserCode"]);
                Assert.Equal("G0", line["GoodsCode"]);
            }
        }

        [Fact]
        public void CancellingUnbindsTheBarCodes()
        {
            Report r = new Report();

            // The list is comma-separated and ends with a comma; the empty last entry does not
            // make the call fail.
            ServiceResultEntity res = PCModuleLogicDAL.SetFPM2105CancelBarCodeData(r.User, r.BarCodes[0] + "," + r.BarCodes[1] + ",");

            Assert.Equal(ServiceResultStatus.Success, res.Status);
            DataTable lines = r.Lines();
            Assert.Equal("", Convert.ToString(lines.Rows[0]["BarCode"]));
            Assert.Equal("", Convert.ToString(lines.Rows[1]["BarCode"]));
            Assert.Equal(r.BarCodes[2], lines.Rows[2]["BarCode"]);
            Assert.Equal(1, r.UsedBarCodes());
        }

        [Fact]
        public void CancellingADeliveredBarCodeFailsAndLeavesEveryBarCodeBound()
        {
            Report r = new Report();

            // The delivered barcode sits between two undelivered ones, and both of those stay
            // bound and registered afterwards, so one delivered barcode stops the whole cancel.
            ServiceResultEntity res = PCModuleLogicDAL.SetFPM2105CancelBarCodeData(r.User, r.BarCodes[0] + "," + r.BarCodes[2] + "," + r.BarCodes[1]);

            Assert.Equal(ServiceResultStatus.Fail, res.Status);
            Assert.Equal("条码[" + r.BarCodes[2] + "]已经交坯，不能取消绑定", res.Message);
            DataTable lines = r.Lines();
            for (int i = 0; i < 3; i++)
                Assert.Equal(r.BarCodes[i], lines.Rows[i]["BarCode"]);
            Assert.Equal(3, r.UsedBarCodes());
        }
    }
}
