/*
 * Exercises the single-position operations (stop, start, repair, mould change, unload), both
 * through entity-based methods and through their batch DataTable forms, along with the mould usage
 * records and mould histories they write. NewLine seeds a normal line and NewMould optionally
 * places a mould on a position. Entity, Record and History build what a client sends, and Batch
 * selects exactly the columns the batch methods read, including the line's stamp. Several tests
 * check the stamp guard: a write after the entity or table was read makes the call return -500,
 * and a batch where one position fails leaves every position and record unchanged.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic.Tests
{
    /// <summary>模位: 停用/启用、维修、换模、卸模,模具使用记录与模具履历</summary>
    public class MouldPositionTests
    {
        /// <summary>
        /// Captured once, when the class is first used, and compared with the current-day dates
        /// that the methods stamp on records and positions.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        /// <summary>A normal line of the user's account with n normal positions (mould code M+id, 7 groutings, in use since 2026-01-05).</summary>
        private static int[] NewLine(SUserInfo user, int n, out int line)
        {
            // The line row carries only an id, code, MouldQuantity n and status 1, which is enough
            // for the single-position and batch methods.
            line = Db.NextId();
            int goods = Db.NewGoods(user);
            Db.Exec("INSERT INTO TP_PC_GroutingLine (GroutingLineID, GroutingLineCode, MouldQuantity, GMouldStatus, AccountID) VALUES (" + line + ", 'L" + line + "', " + n + ", 1, " + user.AccountID + ")");
            int[] ids = new int[n];
            for (int i = 0; i < n; i++)
            {
                ids[i] = Db.NextId();
                // Positions get standard count 100, groutings 7, code "P"+id and mould code
                // "M"+id. CreateUserID is filled because Entity converts it with Convert.ToInt32,
                // which throws on DBNull.
                Db.Exec("INSERT INTO TP_PC_GroutingLineDetail (GroutingLineDetailID, GroutingLineID, GroutingMouldCode, GoodsID, StandardGroutingCount, GroutingCount, GMouldStatus, BeginUsedDate, MouldCode, AccountID, CreateUserID) VALUES ("
                    + ids[i] + ", " + line + ", 'P" + ids[i] + "', " + goods + ", 100, 7, 1, DATE '2026-01-05', 'M" + ids[i] + "', " + user.AccountID + ", " + user.UserID + ")");
            }
            return ids;
        }

        /// <summary>A mould of the given status; on a position (with its output number 1) when one is given.</summary>
        private static int NewMould(SUserInfo user, int status, int position = 0)
        {
            int id = Db.NextId();
            // Position 0 means the mould is not placed, so its GroutingLineDetailID is written as
            // NULL. Every mould gets code "MC"+id and barcode "B"+id.
            Db.Exec("INSERT INTO TP_PC_Mould (MouldID, MouldCode, MouldBarcode, MouldStatus, GroutingNum, GroutingLineDetailID, AccountID) VALUES (" + id + ", 'MC" + id + "', 'B" + id + "', " + status + ", 30, " + (position == 0 ? "NULL" : position.ToString()) + ", " + user.AccountID + ")");
            if (position != 0)
            {
                // A placed mould gets output number 1 on the position, and the position's mould
                // fields are overwritten. Records then carry "MC"+id instead of the seeded "M"+id.
                Db.Exec("INSERT INTO TP_PC_MouldOutput (MouldID, OutputNo, GroutingLineDetailID) VALUES (" + id + ", 1, " + position + ")");
                Db.Exec("UPDATE TP_PC_GroutingLineDetail SET MouldSource = '1', MouldID = " + id + ", MouldCode = 'MC" + id + "', MouldOutputNo = 1 WHERE GroutingLineDetailID = " + position);
            }
            return id;
        }

        /// <summary>
        /// The table and key are concatenated into the SQL, and Rows[0] throws when no row matches.
        /// </summary>
        private static DataRow Row(string table, string key, int id)
        {
            return Db.Query("SELECT * FROM " + table + " WHERE " + key + " = " + id).Rows[0];
        }

        private static DataRow Pos(int id) { return Row("TP_PC_GroutingLineDetail", "GroutingLineDetailID", id); }

        private static DataRow Mould(int id) { return Row("TP_PC_Mould", "MouldID", id); }

        private static DataTable Records(int position)
        {
            return Db.Query("SELECT * FROM TP_PC_GMouldRecord WHERE GroutingLineDetailID = " + position + " ORDER BY GMouldRecordID");
        }

        private static int Int(object v) { return Convert.ToInt32(v); }

        /// <summary>
        /// Fails the test unless exactly one row exists, then returns that row.
        /// </summary>
        private static DataRow One(DataTable t)
        {
            Assert.Single(t.Rows);
            return t.Rows[0];
        }

        /// <summary>The position as the client holds it, with the status it asks for.</summary>
        private static GroutingLineDetailEntity Entity(int id, int status)
        {
            // MOULDSTATUS is the status being asked for, not the stored one. OPTIMESTAMP is the
            // stored stamp, so any write to the position after this call makes the entity stale.
            // Remarks uses `as string`, so DBNull becomes null.
            DataRow r = Pos(id);
            return new GroutingLineDetailEntity
            {
                GROUTINGLINEDETAILID = id, GROUTINGLINEID = Int(r["GroutingLineID"]), GROUTINGMOULDCODE = r["GroutingMouldCode"] as string,
                MOULDCODE = r["MouldCode"] as string, GOODSID = Int(r["GoodsID"]), GROUTINGCOUNT = Int(r["GroutingCount"]), MOULDSTATUS = status,
                BEGINUSEDDATE = (DateTime)r["BeginUsedDate"], REMARKS = r["Remarks"] as string, VALUEFLAG = Int(r["ValueFlag"]),
                ACCOUNTID = Int(r["AccountID"]), CREATEUSERID = Int(r["CreateUserID"]), CREATETIME = (DateTime)r["CreateTime"], OPTIMESTAMP = (DateTime)r["OPTimeStamp"]
            };
        }

        private static GMouldRecordEntity Record(GroutingLineDetailEntity d, int type, DateTime begin)
        {
            // RREASON "why"+type and REMARKS "rec"+type let assertions tell which text a method
            // copied. For example, "why0->running" joins the stop reason with the entity's new
            // remark.
            return new GMouldRecordEntity
            {
                GROUTINGLINEID = d.GROUTINGLINEID, GROUTINGLINEDETAILID = d.GROUTINGLINEDETAILID, GOODSID = d.GOODSID, GROUTINGMOULDCODE = d.GROUTINGMOULDCODE,
                MouldCode = d.MOULDCODE, GROUTINGCOUNT = d.GROUTINGCOUNT, RESUMETYPE = type, BEGINDATE = begin, RREASON = "why" + type, REMARKS = "rec" + type
            };
        }

        /// <summary>The history of the mould a position gives up on the given day.</summary>
        private static GMouldHistoryEntity History(GroutingLineDetailEntity d, DateTime end)
        {
            // Copies the position's current mould code, groutings and begin date, so it must be
            // built before those fields are changed for the new mould, as the tests do.
            return new GMouldHistoryEntity
            {
                GROUTINGLINEID = d.GROUTINGLINEID, GROUTINGLINEDETAILID = d.GROUTINGLINEDETAILID, GOODSID = d.GOODSID, GROUTINGMOULDCODE = d.GROUTINGMOULDCODE,
                MouldCode = d.MOULDCODE, GROUTINGCOUNT = d.GROUTINGCOUNT, BEGINUSEDDATE = d.BEGINUSEDDATE, ENDUSEDDATE = end, REMARKS = "off"
            };
        }

        /// <summary>
        /// The tails build on each other: repair reads the mould, a mould change also needs output
        /// number, requested mould status 3 and empty scrap fields, and an end step needs the
        /// fields for fitting a new mould, with "new" as its remark.
        /// </summary>
        private const string RepairColumns = ", d.MouldID, d.MouldCode";
        private const string ChangeColumns = RepairColumns + ", d.MouldOutputNo, 3 AS mouldstatus, '' AS ScrapReason, '' AS ScrapResponsibility";
        private const string EndColumns = RepairColumns + ", d.MouldSource, d.GroutingCount, d.GroutingMouldCode, d.GoodsID, d.MouldOutputNo, d.StandardGroutingCount, 'new' AS RreasonRemarks";

        /// <summary>The positions as the line screen sends them to the batch methods: the columns they read.</summary>
        private static DataTable Batch(string columns, params int[] ids)
        {
            // Every batch table starts with the position's line id, the line's stamp as
            // LineOPTimeStamp, the position's id and stamp, and RecordRemarks "rec". At least one
            // id is needed, or the IN list is empty. Rows are ordered by position id.
            return Db.Query("SELECT d.GroutingLineID, l.OPTimeStamp AS LineOPTimeStamp, d.GroutingLineDetailID, d.OPTimeStamp, 'rec' AS RecordRemarks" + columns
                + " FROM TP_PC_GroutingLineDetail d JOIN TP_PC_GroutingLine l ON l.GroutingLineID = d.GroutingLineID WHERE d.GroutingLineDetailID IN ("
                + string.Join(",", ids) + ") ORDER BY d.GroutingLineDetailID");
        }

        /// <summary>
        /// StopDetail sets status 0 and the entity's remarks, keeps BeginUsedDate, and opens a type
        /// 0 record carrying the reason, mould code and line. ChangeDetailEnd with a date then sets
        /// status 1, joins the record's reason to the new remark, and closes the record with that
        /// date and remark.
        /// </summary>
        [Fact]
        public void StopDetailOpensARecordThatChangeDetailEndCloses()
        {
            SUserInfo user = Db.NewUser();
            int p = NewLine(user, 1, out int line)[0];
            GroutingLineDetailEntity d = Entity(p, 0);
            d.REMARKS = "stopped";

            Assert.Equal(1, PCModuleLogicDAL.StopDetail(d, Record(d, 0, new DateTime(2026, 3, 1)), user));

            DataRow pos = Pos(p);
            Assert.Equal(0, Int(pos["GMouldStatus"]));
            Assert.Equal("stopped", pos["Remarks"]);
            Assert.Equal(new DateTime(2026, 1, 5), pos["BeginUsedDate"]);
            DataRow r = One(Records(p));
            Assert.Equal(new object[] { 0, new DateTime(2026, 3, 1), DBNull.Value, "why0", "M" + p, line },
                new object[] { Int(r["GMouldRecordType"]), r["BeginDate"], r["EndDate"], r["Rreason"], r["MouldCode"], Int(r["GroutingLineID"]) });

            // The entity is read again, because the stop moved the position's stamp, and
            // ChangeDetailEnd would otherwise see it as stale.
            d = Entity(p, 1);
            d.REMARKS = "running";
            Assert.Equal(1, PCModuleLogicDAL.ChangeDetailEnd(d, new DateTime(2026, 3, 2), "done", user));

            pos = Pos(p);
            Assert.Equal(1, Int(pos["GMouldStatus"]));
            Assert.Equal("why0->running", pos["Remarks"]);
            r = Records(p).Rows[0];
            Assert.Equal(new DateTime(2026, 3, 2), r["EndDate"]);
            Assert.Equal("done", r["Remarks"]);
        }

        /// <summary>
        /// StartDetail needs only the position id, and puts a stopped position back to status 1.
        /// </summary>
        [Fact]
        public void StartDetailPutsAStoppedPositionBackToNormal()
        {
            SUserInfo user = Db.NewUser();
            int p = NewLine(user, 1, out _)[0];
            Db.Exec("UPDATE TP_PC_GroutingLineDetail SET GMouldStatus = 0 WHERE GroutingLineDetailID = " + p);

            Assert.Equal(1, PCModuleLogicDAL.StartDetail(p, user));

            Assert.Equal(1, Int(Pos(p)["GMouldStatus"]));
        }

        /// <summary>
        /// RepAirDetail sets status 2 and opens a type 1 record. RepAirDetailEnd with a null date
        /// closes the record with today's date.
        /// </summary>
        [Fact]
        public void RepAirDetailOpensARepairRecordThatRepAirDetailEndClosesToday()
        {
            SUserInfo user = Db.NewUser();
            int p = NewLine(user, 1, out _)[0];
            GroutingLineDetailEntity d = Entity(p, 2);

            Assert.Equal(1, PCModuleLogicDAL.RepAirDetail(d, Record(d, 1, new DateTime(2026, 3, 1)), user));

            Assert.Equal(2, Int(Pos(p)["GMouldStatus"]));
            DataRow r = One(Records(p));
            Assert.Equal(new object[] { 1, new DateTime(2026, 3, 1), DBNull.Value, "why1" }, new object[] { Int(r["GMouldRecordType"]), r["BeginDate"], r["EndDate"], r["Rreason"] });

            Assert.Equal(1, PCModuleLogicDAL.RepAirDetailEnd(Entity(p, 1), null, "fixed", user));

            Assert.Equal(1, Int(Pos(p)["GMouldStatus"]));
            r = Records(p).Rows[0];
            Assert.Equal(Today, r["EndDate"]);
            Assert.Equal("fixed", r["Remarks"]);
        }

        /// <summary>
        /// ChangeDetail closes the repair record that is still open, using the new record's begin
        /// date, sets status 3, and opens a type 3 record. The ChangeDetailEnd overload that takes
        /// a history then fits the new mould code with groutings 0, closes the type 3 record with
        /// the history's end date, and stores the old mould in the history.
        /// </summary>
        [Fact]
        public void ChangeDetailClosesTheOpenRecordAndChangeDetailEndFitsTheNewMould()
        {
            SUserInfo user = Db.NewUser();
            int p = NewLine(user, 1, out int line)[0];
            GroutingLineDetailEntity d = Entity(p, 2);
            PCModuleLogicDAL.RepAirDetail(d, Record(d, 1, new DateTime(2026, 3, 1)), user);
            d = Entity(p, 3);

            Assert.Equal(1, PCModuleLogicDAL.ChangeDetail(d, Record(d, (int)Constant.GMouldRecordType.MouldChange, new DateTime(2026, 3, 5)), user));

            Assert.Equal(3, Int(Pos(p)["GMouldStatus"]));
            DataTable records = Records(p);
            Assert.Equal(2, records.Rows.Count);
            Assert.Equal(new DateTime(2026, 3, 5), records.Rows[0]["EndDate"]);
            Assert.Equal(new object[] { 3, new DateTime(2026, 3, 5), DBNull.Value }, new object[] { Int(records.Rows[1]["GMouldRecordType"]), records.Rows[1]["BeginDate"], records.Rows[1]["EndDate"] });

            d = Entity(p, 1);
            // The history is taken before the mould code, groutings and begin date are replaced,
            // so it keeps code "M"+p, 7 groutings and the seeded begin date.
            GMouldHistoryEntity history = History(d, new DateTime(2026, 3, 6));
            d.MOULDCODE = "NEW" + p;
            d.GROUTINGCOUNT = 0;
            d.BEGINUSEDDATE = new DateTime(2026, 3, 6);
            Assert.Equal(1, PCModuleLogicDAL.ChangeDetailEnd(d, history, user));

            DataRow pos = Pos(p);
            Assert.Equal(new object[] { 1, "NEW" + p, 0, new DateTime(2026, 3, 6) }, new object[] { Int(pos["GMouldStatus"]), pos["MouldCode"], Int(pos["GroutingCount"]), pos["BeginUsedDate"] });
            Assert.Equal(new DateTime(2026, 3, 6), Records(p).Rows[1]["EndDate"]);
            // Looks up the history by line and position with no date window, and expects exactly
            // the one row written above.
            DataRow h = One(PCModuleLogic.GetMouldHistoryByMainId(line, p, null, null, user).Tables[0]);
            Assert.Equal(new object[] { "M" + p, 7, new DateTime(2026, 1, 5), new DateTime(2026, 3, 6), "off" },
                new object[] { h["MouldCode"], Int(h["GroutingCount"]), h["BeginUsedDate"], h["EndUsedDate"], h["Remarks"] });
        }

        /// <summary>
        /// The overload that takes both a record and a history does the whole change in one call.
        /// It closes the stop record with the record's begin date, opens the type 3 record, writes
        /// the history and updates the position, including its remarks.
        /// </summary>
        [Fact]
        public void ChangeDetailWithHistoryFitsTheMouldInOneStep()
        {
            SUserInfo user = Db.NewUser();
            int p = NewLine(user, 1, out int line)[0];
            GroutingLineDetailEntity d = Entity(p, 0);
            PCModuleLogicDAL.StopDetail(d, Record(d, 0, new DateTime(2026, 3, 1)), user);
            d = Entity(p, 1);
            GMouldHistoryEntity history = History(d, new DateTime(2026, 4, 1));
            GMouldRecordEntity record = Record(d, (int)Constant.GMouldRecordType.MouldChange, new DateTime(2026, 4, 1));
            d.MOULDCODE = "NEW" + p;
            d.GROUTINGCOUNT = 0;
            d.BEGINUSEDDATE = new DateTime(2026, 4, 1);
            d.REMARKS = "changed";

            Assert.Equal(1, PCModuleLogicDAL.ChangeDetail(d, record, history, user));

            DataRow pos = Pos(p);
            Assert.Equal(new object[] { 1, "NEW" + p, 0, new DateTime(2026, 4, 1), "changed" },
                new object[] { Int(pos["GMouldStatus"]), pos["MouldCode"], Int(pos["GroutingCount"]), pos["BeginUsedDate"], pos["Remarks"] });
            DataTable records = Records(p);
            Assert.Equal(new DateTime(2026, 4, 1), records.Rows[0]["EndDate"]);
            Assert.Equal(3, Int(records.Rows[1]["GMouldRecordType"]));
            // A window that starts a day before the change and ends a day after finds the history.
            // A window that starts after the change finds nothing.
            DataTable h = PCModuleLogic.GetMouldHistoryByMainId(line, null, new DateTime(2026, 3, 31), new DateTime(2026, 4, 2), user).Tables[0];
            Assert.Equal("M" + p, One(h)["MouldCode"]);
            Assert.Empty(PCModuleLogic.GetMouldHistoryByMainId(line, null, new DateTime(2026, 4, 2), null, user).Tables[0].Rows);
        }

        [Fact]
        public void BatchStopThenStartClosesTheRecordEachStopOpened()
        {
            SUserInfo user = Db.NewUser();
            int[] p = NewLine(user, 2, out _);

            // The batch returns 4 for two positions. Each position gets status 0, EndUsedDate
            // today, and a pointer to its own new type 0 record, which opens today with the
            // table's RecordRemarks "rec".
            Assert.Equal(4, PCModuleLogicDAL.StopGroutingLineDetail(Batch("", p), user));

            foreach (int id in p)
            {
                DataRow pos = Pos(id), r = One(Records(id));
                Assert.Equal(new object[] { 0, Today, Int(r["GMouldRecordID"]) }, new object[] { Int(pos["GMouldStatus"]), pos["EndUsedDate"], Int(pos["LastGMouldRecordID"]) });
                Assert.Equal(new object[] { 0, Today, DBNull.Value, "rec", "M" + id }, new object[] { Int(r["GMouldRecordType"]), r["BeginDate"], r["EndDate"], r["Remarks"], r["MouldCode"] });
            }

            // StartGroutingLineDetail also returns 4. It clears EndUsedDate and closes with
            // today's date the record that each stop opened.
            Assert.Equal(4, PCModuleLogicDAL.StartGroutingLineDetail(Batch("", p), user));

            foreach (int id in p)
            {
                DataRow pos = Pos(id), r = One(Records(id));
                Assert.Equal(new object[] { 1, DBNull.Value }, new object[] { Int(pos["GMouldStatus"]), pos["EndUsedDate"] });
                Assert.Equal(Today, r["EndDate"]);
            }
        }

        [Fact]
        public void BatchRepairMarksTheMouldAndItsEndClosesTheRecord()
        {
            SUserInfo user = Db.NewUser();
            int p = NewLine(user, 1, out _)[0];
            // The mould is placed on the position, so the Batch query's MouldID and MouldCode
            // columns carry it.
            int m = NewMould(user, 2, p);

            // A repair start returns 4 for one position. The record carries the placed mould's
            // code, and the mould gets RepairFlag "1" with a change history of operation -3.
            Assert.Equal(4, PCModuleLogicDAL.RepairStartGroutingLineDetail(Batch(RepairColumns, p), user));

            DataRow r = One(Records(p));
            Assert.Equal(new object[] { 2, Int(r["GMouldRecordID"]) }, new object[] { Int(Pos(p)["GMouldStatus"]), Int(Pos(p)["LastGMouldRecordID"]) });
            Assert.Equal(new object[] { 1, Today, DBNull.Value, "MC" + m }, new object[] { Int(r["GMouldRecordType"]), r["BeginDate"], r["EndDate"], r["MouldCode"] });
            DataRow mould = Mould(m);
            Assert.Equal("1", mould["RepairFlag"]);
            Assert.Equal(-3, Int(Row("TP_PC_MouldChangeHistory", "ChangeID", Int(mould["LastChangeHistoryID"]))["OperationType"]));

            // The repair end clears RepairFlag and writes operation -4 with mould status 2 before
            // and after, tied to the position.
            Assert.Equal(4, PCModuleLogicDAL.RepairEndGroutingLineDetail(Batch(RepairColumns, p), user));

            Assert.Equal(1, Int(Pos(p)["GMouldStatus"]));
            Assert.Equal(Today, Records(p).Rows[0]["EndDate"]);
            mould = Mould(m);
            Assert.Equal("0", mould["RepairFlag"]);
            DataRow change = Row("TP_PC_MouldChangeHistory", "ChangeID", Int(mould["LastChangeHistoryID"]));
            Assert.Equal(new object[] { -4, 2, 2, p }, new object[] { Int(change["OperationType"]), Int(change["MouldStatus"]), Int(change["MouldStatusAfter"]), Int(change["GroutingLineDetailID"]) });
        }

        [Fact]
        public void BatchMouldChangeTakesTheMouldOffAndItsEndFitsANewPosition()
        {
            SUserInfo user = Db.NewUser();
            int p = NewLine(user, 1, out int line)[0];
            int m = NewMould(user, 2, p), m2 = NewMould(user, 1);

            // A mould-change start returns 5. It strips the position of its mould and output
            // number, closes its use today, and opens a type 3 record. The mould takes the table's
            // requested status 3, keeps 2 as PreMouldStatus, leaves the position with no scrap
            // date, and is logged as operation 8 with ChangeFlag "0". Its output row no longer
            // names the position.
            Assert.Equal(5, PCModuleLogicDAL.ChangeGMouldStartGroutingLineDetail(Batch(ChangeColumns, p), user));

            DataRow pos = Pos(p), r = One(Records(p)), mould = Mould(m);
            Assert.Equal(new object[] { 3, DBNull.Value, DBNull.Value, Today, Int(r["GMouldRecordID"]) },
                new object[] { Int(pos["GMouldStatus"]), pos["MouldID"], pos["MouldOutputNo"], pos["EndUsedDate"], Int(pos["LastGMouldRecordID"]) });
            Assert.Equal(new object[] { 3, Today, DBNull.Value }, new object[] { Int(r["GMouldRecordType"]), r["BeginDate"], r["EndDate"] });
            Assert.Equal(new object[] { 3, 2, DBNull.Value, DBNull.Value }, new object[] { Int(mould["MouldStatus"]), Int(mould["PreMouldStatus"]), mould["GroutingLineDetailID"], mould["ScrapDate"] });
            DataRow change = Row("TP_PC_MouldChangeHistory", "ChangeID", Int(mould["LastChangeHistoryID"]));
            Assert.Equal(new object[] { 8, 2, 3, "0" }, new object[] { Int(change["OperationType"]), Int(change["MouldStatus"]), Int(change["MouldStatusAfter"]), change["ChangeFlag"] });
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT GroutingLineDetailID FROM TP_PC_MouldOutput WHERE MouldID = " + m));

            // The end table is read after the start call, so its stamps are current. Its mould
            // columns, emptied by the start, are filled with the stock mould m2.
            DataTable dt = Batch(EndColumns, p);
            dt.Rows[0]["MouldID"] = m2;
            dt.Rows[0]["MouldCode"] = "MC" + m2;
            dt.Rows[0]["MouldSource"] = "1";
            // The end call retires the old position and creates a new current one with the same
            // position code, m2 and remark "new", still pointing to the change record. It closes
            // that record with ChangedMouldCode and ChangedDetailID, moves m2 from status 1 to 2
            // onto the new position, and logs operation 6 with ChangeFlag "2".
            ServiceResultEntity result = PCModuleLogicDAL.ChangeGMouldEndGroutingLineDetail(dt, user);

            Assert.Equal(Constant.ServiceResultStatus.Success, result.Status);
            Assert.Equal(0, Int(Pos(p)["ValueFlag"]));
            int n = Int(Db.Scalar("SELECT GroutingLineDetailID FROM TP_PC_GroutingLineDetail WHERE ValueFlag = 1 AND GroutingLineID = " + line));
            pos = Pos(n);
            Assert.Equal(new object[] { 1, m2, "MC" + m2, "P" + p, Today, Int(r["GMouldRecordID"]), "new" },
                new object[] { Int(pos["GMouldStatus"]), Int(pos["MouldID"]), pos["MouldCode"], pos["GroutingMouldCode"], pos["BeginUsedDate"], Int(pos["LastGMouldRecordID"]), pos["Remarks"] });
            r = Records(p).Rows[0];
            Assert.Equal(new object[] { Today, "MC" + m2, n }, new object[] { r["EndDate"], r["ChangedMouldCode"], Int(r["ChangedDetailID"]) });
            mould = Mould(m2);
            Assert.Equal(new object[] { 2, 1, n }, new object[] { Int(mould["MouldStatus"]), Int(mould["PreMouldStatus"]), Int(mould["GroutingLineDetailID"]) });
            change = Row("TP_PC_MouldChangeHistory", "ChangeID", Int(mould["LastChangeHistoryID"]));
            Assert.Equal(new object[] { 6, 1, 2, "2", n }, new object[] { Int(change["OperationType"]), Int(change["MouldStatus"]), Int(change["MouldStatusAfter"]), change["ChangeFlag"], Int(change["GroutingLineDetailID"]) });
        }

        [Fact]
        public void MouldScrappedOnAMouldChangeGetsItsScrapFields()
        {
            SUserInfo user = Db.NewUser();
            int p = NewLine(user, 1, out _)[0];
            int m = NewMould(user, 2, p);
            DataTable dt = Batch(ChangeColumns, p);
            // Asking for mould status 4 with scrap fields, instead of 3, scraps the mould.
            dt.Rows[0]["mouldstatus"] = 4;
            dt.Rows[0]["ScrapReason"] = "5";
            dt.Rows[0]["ScrapResponsibility"] = "operator";

            PCModuleLogicDAL.ChangeGMouldStartGroutingLineDetail(dt, user);

            DataRow mould = Mould(m);
            // ScrapDate is compared by date only, since it may carry a time. The scrapping user's
            // id and code come from the caller.
            Assert.Equal(new object[] { 4, Today, user.UserID, user.UserCode, "5", "operator" },
                new object[] { Int(mould["MouldStatus"]), ((DateTime)mould["ScrapDate"]).Date, Int(mould["ScrapUserID"]), mould["ScrapUserCode"], mould["ScrapReason"], mould["ScrapResponsibility"] });
            DataRow change = Row("TP_PC_MouldChangeHistory", "ChangeID", Int(mould["LastChangeHistoryID"]));
            // A scrap is logged as operation 9 with ChangeFlag "0" and copies the scrap reason and
            // responsibility.
            Assert.Equal(new object[] { 9, 4, "0", "5", "operator" }, new object[] { Int(change["OperationType"]), Int(change["MouldStatusAfter"]), change["ChangeFlag"], change["ScrapReason"], change["ScrapResponsibility"] });
        }

        [Fact]
        public void UnloadTakesThePositionsOffTheLineAndTheMouldBackToStock()
        {
            SUserInfo user = Db.NewUser();
            int[] p = NewLine(user, 2, out int line);
            int m = NewMould(user, 2, p[0]);
            DataTable dt = Batch(ChangeColumns, p);
            // Only the first position holds a mould. Its row asks for status 1, so the mould
            // returns to stock. The second row's mould columns stay empty.
            dt.Rows[0]["mouldstatus"] = 1;

            // Unloading two positions returns 8. Each position, with or without a mould, gets
            // status 6 and ValueFlag 0, has its mould cleared, and a type 7 record that begins and
            // ends today. The line's MouldQuantity drops from 2 to 0.
            Assert.Equal(8, PCModuleLogicDAL.UnloadGroutingLineDetail(dt, user));

            foreach (int id in p)
            {
                DataRow pos = Pos(id), r = One(Records(id));
                Assert.Equal(new object[] { 6, 0, DBNull.Value, Today, Int(r["GMouldRecordID"]) },
                    new object[] { Int(pos["GMouldStatus"]), Int(pos["ValueFlag"]), pos["MouldID"], pos["EndUsedDate"], Int(pos["LastGMouldRecordID"]) });
                Assert.Equal(new object[] { 7, Today, Today }, new object[] { Int(r["GMouldRecordType"]), r["BeginDate"], r["EndDate"] });
            }
            Assert.Equal(0, Int(Row("TP_PC_GroutingLine", "GroutingLineID", line)["MouldQuantity"]));
            DataRow mould = Mould(m);
            Assert.Equal(new object[] { 1, DBNull.Value }, new object[] { Int(mould["MouldStatus"]), mould["GroutingLineDetailID"] });
            DataRow change = Row("TP_PC_MouldChangeHistory", "ChangeID", Int(mould["LastChangeHistoryID"]));
            // The mould going back to stock is logged as operation 7 with ChangeFlag "1".
            Assert.Equal(new object[] { 7, "1" }, new object[] { Int(change["OperationType"]), change["ChangeFlag"] });
        }

        [Fact]
        public void PositionRecordAndHistoryAreWrittenInTheCallersTransactionAndTheRecordEndedInItsOwn()
        {
            SUserInfo user = Db.NewUser();
            int p = NewLine(user, 1, out int line)[0];
            GroutingLineDetailEntity d = Entity(p, 2);
            // The history is built before the mould code and begin date are changed, so the
            // history row keeps "M"+p while the position and the record get "U"+p.
            GMouldHistoryEntity history = History(d, new DateTime(2026, 2, 1));
            d.MOULDCODE = "U" + p;
            d.BEGINUSEDDATE = new DateTime(2026, 2, 1);
            // All three writes share this transaction and become visible only through the Commit
            // below, so each returning 1 is checked before anything is read back.
            IDBTransaction tr = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            tr.Connect();

            Assert.Equal(1, PCModuleLogicDAL.UpdateGroutingLineDetail(d, tr, user));
            Assert.Equal(1, PCModuleLogicDAL.AddMouldRecord(Record(d, 1, Today), tr, user));
            Assert.Equal(1, PCModuleLogicDAL.AddMouldHistory(history, tr, user));
            tr.Commit();
            tr.Disconnect();

            DataRow pos = Pos(p);
            Assert.Equal(new object[] { 2, "U" + p, new DateTime(2026, 2, 1), user.UserID }, new object[] { Int(pos["GMouldStatus"]), pos["MouldCode"], pos["BeginUsedDate"], Int(pos["UpdateUserID"]) });
            DataRow r = One(Records(p));
            Assert.Equal(new object[] { 1, "U" + p, Today, DBNull.Value }, new object[] { Int(r["GMouldRecordType"]), r["MouldCode"], ((DateTime)r["BeginDate"]).Date, r["EndDate"] });
            Assert.Equal("M" + p, Row("TP_PC_GMouldHistory", "GroutingLineDetailID", p)["MouldCode"]);

            // Only the line and position ids are given. The record still open on that position is
            // closed with today's date, which is compared by date only because it may carry a
            // time.
            Assert.Equal(1, PCModuleLogicDAL.UpdateMouldRecordEndTime(new GMouldRecordEntity { GROUTINGLINEID = line, GROUTINGLINEDETAILID = p }, user));

            Assert.Equal(Today, ((DateTime)Records(p).Rows[0]["EndDate"]).Date);
        }

        [Fact]
        public void RecordQueriesFilterByPositionAndWindowAndNameTheRecordType()
        {
            SUserInfo user = Db.NewUser();
            int[] p = NewLine(user, 2, out int line);
            GroutingLineDetailEntity d = Entity(p[0], 0);
            // The first position's stop record is opened and closed before the window checked
            // below. The second position's repair record opens after that window and stays open.
            PCModuleLogicDAL.StopDetail(d, Record(d, 0, new DateTime(2026, 2, 1)), user);
            PCModuleLogicDAL.ChangeDetailEnd(Entity(p[0], 1), new DateTime(2026, 2, 10), "", user);
            d = Entity(p[1], 2);
            PCModuleLogicDAL.RepAirDetail(d, Record(d, 1, new DateTime(2026, 5, 1)), user);

            Assert.Equal(2, PCModuleLogic.GetMouldRecordByMainId(line, null, null, null, user).Tables[0].Rows.Count);
            // A window lying between the two records finds neither of them.
            Assert.Empty(PCModuleLogic.GetMouldRecordByMainId(line, null, new DateTime(2026, 3, 1), new DateTime(2026, 4, 1), user).Tables[0].Rows);
            // A window lying inside the stop record's span finds that record, together with the
            // line's code.
            DataRow r = One(PCModuleLogic.GetMouldRecordByMainId(line, null, new DateTime(2026, 2, 5), new DateTime(2026, 2, 6), user).Tables[0]);
            Assert.Equal(new object[] { p[0], 0, "L" + line }, new object[] { Int(r["GroutingLineDetailID"]), Int(r["GMouldRecordType"]), r["GroutingLineCode"] });
            Assert.Equal(p[1], Int(One(PCModuleLogic.GetMouldRecordByMainId(line, p[1], null, null, user).Tables[0])["GroutingLineDetailID"]));
            // A different user sees none of this line's records.
            Assert.Empty(PCModuleLogic.GetMouldRecordByMainId(line, null, null, null, Db.NewUser()).Tables[0].Rows);

            // The info query gives the record type as text, and is expected to list the repair
            // record first and then the stop record.
            DataTable info = PCModuleLogic.GetGMouldRecordInfoByMainId(new GMouldRecordEntity { GROUTINGLINEID = line }).Tables[0];
            Assert.Equal(new object[] { "维修", "停用" }, new object[] { info.Rows[0]["GMouldRecordType"], info.Rows[1]["GMouldRecordType"] });
            Assert.Equal("L" + line, info.Rows[0]["GroutingLineCode"]);
            // Filtering on type 0 keeps only the stop record, with its position code and end date.
            r = One(PCModuleLogic.GetGMouldRecordInfoByMainId(new GMouldRecordEntity { GROUTINGLINEID = line, GMouldRecordType = 0 }).Tables[0]);
            Assert.Equal(new object[] { "P" + p[0], new DateTime(2026, 2, 10) }, new object[] { r["GroutingMouldCode"], r["EndDate"] });
        }

        [Fact]
        public void StaleTimestampOrLineNotNormalGivesMinus500AndWritesNothing()
        {
            SUserInfo user = Db.NewUser();
            int[] p = NewLine(user, 3, out int line);
            // The entity is read before its position's remarks are changed, so StopDetail sees a
            // stale stamp.
            GroutingLineDetailEntity d = Entity(p[0], 0);
            Db.Exec("UPDATE TP_PC_GroutingLineDetail SET Remarks = 'other' WHERE GroutingLineDetailID = " + p[0]);
            Assert.Equal(-500, PCModuleLogicDAL.StopDetail(d, Record(d, 0, Today), user));

            // The table holds the line's stamp from before the line's remarks are changed, so the
            // repair start sees the line as stale.
            DataTable dt = Batch(RepairColumns, p[1]);
            Db.Exec("UPDATE TP_PC_GroutingLine SET Remarks = 'other' WHERE GroutingLineID = " + line);
            Assert.Equal(-500, PCModuleLogicDAL.RepairStartGroutingLineDetail(dt, user));

            Db.Exec("UPDATE TP_PC_GroutingLine SET GMouldStatus = 0 WHERE GroutingLineID = " + line);
            // This table is built after the status change, so its stamps are current, and the -500
            // comes from the line being at status 0.
            Assert.Equal(-500, PCModuleLogicDAL.StopGroutingLineDetail(Batch("", p[2]), user));

            foreach (int id in p)
            {
                Assert.Equal(1, Int(Pos(id)["GMouldStatus"]));
                Assert.Empty(Records(id).Rows);
            }
        }

        [Fact]
        public void BatchWhereOnePositionFailsRollsEveryPositionBack()
        {
            SUserInfo user = Db.NewUser();
            int[] p = NewLine(user, 2, out int line);
            // The table is read before the second position is touched, so the first row is current
            // and the second is stale.
            DataTable dt = Batch("", p);
            Db.Exec("UPDATE TP_PC_GroutingLineDetail SET Remarks = 'other' WHERE GroutingLineDetailID = " + p[1]);

            Assert.Equal(-500, PCModuleLogicDAL.StopGroutingLineDetail(dt, user));
            // The first position's stop is not kept, although its own row was current.
            Assert.Equal(1, Int(Pos(p[0])["GMouldStatus"]));

            // Sets both positions to status 3, like a mould change in progress, before reading the
            // end table. Only the later touch of the second position makes the table stale.
            Db.Exec("UPDATE TP_PC_GroutingLineDetail SET GMouldStatus = 3 WHERE GroutingLineID = " + line);
            dt = Batch(EndColumns, p);
            Db.Exec("UPDATE TP_PC_GroutingLineDetail SET Remarks = 'other' WHERE GroutingLineDetailID = " + p[1]);

            ServiceResultEntity result = PCModuleLogicDAL.ChangeGMouldEndGroutingLineDetail(dt, user);

            Assert.Equal(new object[] { Constant.ServiceResultStatus.Fail, -500 }, new object[] { result.Status, result.OtherStatus });
            // Still exactly the two original current positions: the failed end kept no new
            // position and retired no old one.
            Assert.Equal(2, Int(Db.Scalar("SELECT COUNT(*) FROM TP_PC_GroutingLineDetail WHERE ValueFlag = 1 AND GroutingLineID = " + line)));
            foreach (int id in p)
                Assert.Empty(Records(id).Rows);
            // The line's UpdateUserID, never set during seeding, is still empty, so the line was
            // not updated either.
            Assert.Equal(DBNull.Value, Row("TP_PC_GroutingLine", "GroutingLineID", line)["UpdateUserID"]);
        }
    }
}
