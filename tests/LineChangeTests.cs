/*
 * Exercises whole-line mould changes, whole-line and per-position product changes, and the line
 * change report against the database through the Db helper. Line seeds a line with two positions,
 * each holding its own mould, and LineRow, Positions, Records, MouldStatus and Count read the
 * results back. StartTable and EndTable build the DataTables that the batch start and end methods
 * read. They copy the line's and positions' current OPTimeStamp values, so a table has to be built
 * after any write that moves those stamps, and an end table only after its start call has run.
 * Counts filtered by AccountID assume that the user from Db.NewUser owns no other rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PCModuleLogic;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic.Tests
{
    /// <summary>整线换模、整线变产、模位变产与换线情况记录</summary>
    public class LineChangeTests
    {
        /// <summary>A mould of the goods in the given status; its barcode is "M" + id.</summary>
        private static int Mould(SUserInfo u, int goods, int status)
        {
            // One id serves as MouldID and as the suffix of both code and barcode, so "M" + id is
            // the barcode that the -100 message is expected to end with.
            int id = Db.NextId();
            Db.Exec("INSERT INTO TP_PC_Mould (MouldID, MouldCode, MouldBarcode, GoodsID, GoodsCode, MouldStatus, AccountID) VALUES ("
                + id + ", 'M" + id + "', 'M" + id + "', " + goods + ", 'G" + goods + "', " + status + ", " + u.AccountID + ")");
            return id;
        }

        /// <summary>A line in the given status with two positions of the goods, each on a mould in production.</summary>
        private static int Line(SUserInfo u, int goods, int status = 1)
        {
            // The line gets MouldQuantity 2 and position codes "L{line}-1" and "L{line}-2". The
            // clone test checks that the new line keeps these codes.
            int id = Db.NextId();
            Db.Exec("INSERT INTO TP_PC_GroutingLine (GroutingLineID, BuildingNo, FloorNo, GroutingLineNo, GroutingLineCode, GroutingLineName, MouldQuantity, GMouldStatus, BeginUsedDate, AccountID) VALUES ("
                + id + ", 'B1', 'F1', 'N" + id + "', 'L" + id + "', 'Line" + id + "', 2, " + status + ", date '2026-01-01', " + u.AccountID + ")");
            for (int p = 1; p <= 2; p++)
            {
                // Each position gets a fresh mould of the same goods at status 2, so no two
                // positions share a mould.
                int m = Mould(u, goods, 2), d = Db.NextId();
                Db.Exec("INSERT INTO TP_PC_GroutingLineDetail (GroutingLineDetailID, GroutingLineID, GroutingMouldCode, GoodsID, GroutingCount, GMouldStatus, BeginUsedDate, MouldSource, MouldID, MouldCode, AccountID) VALUES ("
                    + d + ", " + id + ", 'L" + id + "-" + p + "', " + goods + ", 5, " + status + ", date '2026-01-01', '1', " + m + ", 'M" + m + "', " + u.AccountID + ")");
                // Links the mould back to its position, matching the link that the end methods are
                // later checked to set on replacement moulds.
                Db.Exec("UPDATE TP_PC_Mould SET GroutingLineDetailID = " + d + " WHERE MouldID = " + m);
            }
            return id;
        }

        /// <summary>
        /// Rows[0] throws IndexOutOfRangeException when no line has that id. After UpdateLineEnd
        /// the old row still exists, with ValueFlag 0.
        /// </summary>
        private static DataRow LineRow(int line) => Db.Query("SELECT * FROM TP_PC_GroutingLine WHERE GroutingLineID = " + line).Rows[0];

        /// <summary>
        /// The default ValueFlag 1 returns the current positions, and 0 returns those retired by an
        /// end step. Ordering by detail id keeps position i aligned with moulds[i] in EndTable and
        /// with the order of creation.
        /// </summary>
        private static DataRow[] Positions(int line, int valueFlag = 1) =>
            Db.Query("SELECT * FROM TP_PC_GroutingLineDetail WHERE GroutingLineID = " + line + " AND ValueFlag = " + valueFlag + " ORDER BY GroutingLineDetailID").Select();

        /// <summary>
        /// Records come back in sequence order, so the first element is the earliest record on the
        /// line.
        /// </summary>
        private static DataRow[] Records(int line) =>
            Db.Query("SELECT * FROM TP_PC_GMouldRecord WHERE GroutingLineID = " + line + " ORDER BY GMouldRecordID").Select();

        private static int MouldStatus(object mould) => Convert.ToInt32(Db.Scalar("SELECT MouldStatus FROM TP_PC_Mould WHERE MouldID = " + mould));

        /// <summary>
        /// The argument is everything after FROM, including its WHERE clause.
        /// </summary>
        private static int Count(string sql) => Convert.ToInt32(Db.Scalar("SELECT count(*) FROM " + sql));

        /// <summary>
        /// Columns named ...OPTimeStamp (OPTimeStamp and LineOPTimeStamp) are typed DateTime and
        /// the rest object. Each row's values must follow the comma-separated names in order. Names
        /// are not trimmed, so the lists must contain no spaces.
        /// </summary>
        private static DataTable Table(string columns, IEnumerable<object[]> rows)
        {
            DataTable dt = new DataTable();
            foreach (string c in columns.Split(','))
                dt.Columns.Add(c, c.EndsWith("OPTimeStamp") ? typeof(DateTime) : typeof(object));
            foreach (object[] r in rows)
                dt.Rows.Add(r);
            return dt;
        }

        /// <summary>
        /// Builds the positions as a client sends them to the entity-based methods. Remarks goes
        /// through ToString, so a DBNull remark becomes an empty string.
        /// </summary>
        private static List<GroutingLineDetailEntity> Entities(int line) =>
            Positions(line).Select(p => new GroutingLineDetailEntity
            {
                GROUTINGLINEDETAILID = Convert.ToInt32(p["GroutingLineDetailID"]),
                GROUTINGLINEID = line,
                GROUTINGMOULDCODE = p["GroutingMouldCode"].ToString(),
                MOULDCODE = p["MouldCode"].ToString(),
                GOODSID = Convert.ToInt32(p["GoodsID"]),
                GROUTINGCOUNT = Convert.ToInt32(p["GroutingCount"]),
                MOULDSTATUS = Convert.ToInt32(p["GMouldStatus"]),
                BEGINUSEDDATE = Convert.ToDateTime(p["BeginUsedDate"]),
                REMARKS = p["Remarks"].ToString()
            }).ToList();

        /// <summary>
        /// The whole-line start method takes the line id and line timestamp as parameters. The
        /// per-position start method reads them from the two leading columns of every row, which
        /// StartColumns adds.
        /// </summary>
        private const string AllStartColumns = "GroutingLineDetailID,OPTimeStamp,MouldID,MouldOutputNo,mouldstatus,ScrapReason,ScrapResponsibility,MOULDCODE,RecordRemarks";
        private const string StartColumns = "GroutingLineID,LineOPTimeStamp," + AllStartColumns;

        /// <summary>Rows that take the positions' moulds off back to stock (mouldstatus 1).</summary>
        private static DataTable StartTable(int line, string columns)
        {
            // The line's stamp is read once, when the table is built. Touching the line afterwards
            // leaves the table stale, and the -500 test depends on that.
            object lineTs = LineRow(line)["OPTimeStamp"];
            return Table(columns, Positions(line).Select(p =>
            {
                // Values follow AllStartColumns: the position's id and stamp, its mould, no output
                // number, requested mould status 1, empty scrap fields, the mould code, and record
                // remarks "start".
                object[] r = { p["GroutingLineDetailID"], p["OPTimeStamp"], p["MouldID"], null, 1, null, null, p["MouldCode"], "start" };
                // The comparison is string equality with the constant, so only StartColumns gets
                // the line id and line stamp prefix.
                return columns == StartColumns ? new object[] { line, lineTs }.Concat(r).ToArray() : r;
            }));
        }

        /// <summary>
        /// Both end layouts carry the same values. The remark "new" sits under Remarks in one
        /// layout and RREASONRemarks in the other, and is expected to end up in the new positions'
        /// Remarks.
        /// </summary>
        private const string AllEndColumns = "MouldID,MouldCode,GroutingMouldCode,MouldSource,MouldOutputNo,GoodsID,StandardGroutingCount,GroutingCount,Remarks,RecordRemarks";
        private const string EndColumns = "GroutingLineID,LineOPTimeStamp,GroutingLineDetailID,OPTimeStamp,MouldID,MouldCode,GroutingMouldCode,MouldSource,MouldOutputNo,GoodsID,StandardGroutingCount,GroutingCount,RREASONRemarks,RecordRemarks";

        /// <summary>Rows that put the given moulds of the new goods on the (taken off) positions.</summary>
        private static DataTable EndTable(int line, string columns, int goods, params int[] moulds)
        {
            // Position i gets moulds[i], so at least as many moulds as current positions must be
            // passed, or the index throws. The same id may repeat, as in the per-position end
            // test, which puts one mould on both positions.
            object lineTs = LineRow(line)["OPTimeStamp"];
            DataRow[] ps = Positions(line);
            // Each row asks for MouldSource "1", standard count 100, groutings 0, the new goods,
            // and record remarks "end".
            return Table(columns, ps.Select((p, i) => columns == EndColumns
                ? new object[] { line, lineTs, p["GroutingLineDetailID"], p["OPTimeStamp"], moulds[i], "M" + moulds[i], p["GroutingMouldCode"], "1", null, goods, 100, 0, "new", "end" }
                : new object[] { moulds[i], "M" + moulds[i], p["GroutingMouldCode"], "1", null, goods, 100, 0, "new", "end" }));
        }

        /// <summary>
        /// ChangeAllLine with an end date closes the repair record that is still open, sets the
        /// line and every position to status 3 with groutings reset to 0, and opens one type 4
        /// record per position, including the one under repair.
        /// </summary>
        [Fact]
        public void ChangeAllLineOpensWholeLineRecordsAndClosesThePreviousOne()
        {
            SUserInfo u = Db.NewUser();
            int line = Line(u, Db.NewGoods(u));
            DataRow[] ps = Positions(line);
            // the second position is under repair, with its repair record open
            Db.Exec("UPDATE TP_PC_GroutingLineDetail SET GMouldStatus = 2 WHERE GroutingLineDetailID = " + ps[1]["GroutingLineDetailID"]);
            // The record id comes from the same sequence the method uses, so this record sorts
            // first in Records and rs[0] is it.
            Db.Exec("INSERT INTO TP_PC_GMouldRecord (GMouldRecordID, GroutingLineID, GroutingLineDetailID, GMouldRecordType, BeginDate, AccountID) VALUES ("
                + Db.Scalar("SELECT SEQ_PC_GMouldRecord_ID.nextval FROM dual") + ", " + line + ", " + ps[1]["GroutingLineDetailID"] + ", 1, date '2026-02-01', " + u.AccountID + ")");

            // The reason argument is empty, yet the new records carry 整线换模, while the next test
            // shows that a reason that is given is stored as it stands.
            PCModuleLogicDAL.ChangeAllLine(new GroutingLineEntity { GROUTINGLINEID = line }, Entities(line), new DateTime(2026, 3, 1), "", u);

            Assert.Equal(3, Convert.ToInt32(LineRow(line)["GMouldStatus"]));
            Assert.All(Positions(line), p => { Assert.Equal(3, Convert.ToInt32(p["GMouldStatus"])); Assert.Equal(0, Convert.ToInt32(p["GroutingCount"])); });
            DataRow[] rs = Records(line);
            Assert.Equal(new DateTime(2026, 3, 1), rs[0]["EndDate"]);
            // Two records after the first: one per position, both still open.
            Assert.Equal(new[] { 4, 4 }, rs.Skip(1).Select(r => Convert.ToInt32(r["GMouldRecordType"])));
            Assert.All(rs.Skip(1), r => { Assert.Equal(DBNull.Value, r["EndDate"]); Assert.Equal("整线换模", r["Rreason"]); });
            // only the position that was not under repair gets a history row
            Assert.Equal(1, Count("TP_PC_GMouldHistory WHERE GroutingLineID = " + line + " AND GroutingLineDetailID = " + ps[0]["GroutingLineDetailID"]));
            Assert.Equal(1, Count("TP_PC_GMouldHistory WHERE GroutingLineID = " + line));
        }

        /// <summary>
        /// ChangeAllLine is given no date and the reason "worn". ChangeAllLineEnd then returns the
        /// line and positions to status 1, joins the reason and the end remark into "worn-&gt;done"
        /// on each position, and closes every record with the end date and remark.
        /// </summary>
        [Fact]
        public void ChangeAllLineEndPutsTheLineBackAndClosesTheRecords()
        {
            SUserInfo u = Db.NewUser();
            int line = Line(u, Db.NewGoods(u));
            PCModuleLogicDAL.ChangeAllLine(new GroutingLineEntity { GROUTINGLINEID = line }, Entities(line), null, "worn", u);

            PCModuleLogicDAL.ChangeAllLineEnd(new GroutingLineEntity { GROUTINGLINEID = line }, Entities(line), new DateTime(2026, 3, 2), "done", u);

            Assert.Equal(1, Convert.ToInt32(LineRow(line)["GMouldStatus"]));
            Assert.All(Positions(line), p => { Assert.Equal(1, Convert.ToInt32(p["GMouldStatus"])); Assert.Equal("worn->done", p["Remarks"]); });
            Assert.All(Records(line), r => { Assert.Equal(new DateTime(2026, 3, 2), r["EndDate"]); Assert.Equal("done", r["Remarks"]); Assert.Equal("worn", r["Rreason"]); });
        }

        /// <summary>
        /// UpdateAllLineStartGroutingLineDetail sets the line and positions to status 4 under a
        /// single type 6 record that has no position id. Every position points to that record and
        /// loses its mould. Each mould takes the status its row asked for, 1, and gets one type 7
        /// change history row, two in all.
        /// </summary>
        [Fact]
        public void UpdateAllLineStartTakesEveryPositionOffUnderOneRecord()
        {
            SUserInfo u = Db.NewUser();
            int line = Line(u, Db.NewGoods(u));
            DataRow[] ps = Positions(line);

            // The stamp passed is the line's current one, so the call is not rejected as stale.
            int n = PCModuleLogicDAL.UpdateAllLineStartGroutingLineDetail(StartTable(line, AllStartColumns), line, (DateTime)LineRow(line)["OPTimeStamp"], u);

            Assert.True(n > 0);
            Assert.Equal(4, Convert.ToInt32(LineRow(line)["GMouldStatus"]));
            DataRow rec = Assert.Single(Records(line));
            Assert.Equal(6, Convert.ToInt32(rec["GMouldRecordType"]));
            Assert.Equal(DBNull.Value, rec["GroutingLineDetailID"]);
            Assert.Equal("start", rec["Remarks"]);
            Assert.All(Positions(line), p =>
            {
                Assert.Equal(4, Convert.ToInt32(p["GMouldStatus"]));
                Assert.Equal(rec["GMouldRecordID"], p["LastGMouldRecordID"]);
                Assert.Equal(DBNull.Value, p["MouldID"]);
            });
            Assert.All(ps, p => Assert.Equal(1, MouldStatus(p["MouldID"])));
            Assert.Equal(2, Count("TP_PC_MouldChangeHistory WHERE OperationType = 7 AND AccountID = " + u.AccountID));
        }

        /// <summary>
        /// After a whole-line start, UpdateAllLineEndGroutingLineDetail retires both positions
        /// (ValueFlag 0) and creates two new ones carrying the given moulds in order. The line
        /// returns to status 1 with no EndUsedDate, and the line record is closed with today's
        /// date.
        /// </summary>
        [Fact]
        public void UpdateAllLineEndPutsNewPositionsOnTheLine()
        {
            SUserInfo u = Db.NewUser();
            int line = Line(u, Db.NewGoods(u)), goods = Db.NewGoods(u);
            // m2 starts at status 3 and is still accepted, while the -100 test shows that a mould
            // at status 2 is refused.
            PCModuleLogicDAL.UpdateAllLineStartGroutingLineDetail(StartTable(line, AllStartColumns), line, (DateTime)LineRow(line)["OPTimeStamp"], u);
            int m1 = Mould(u, goods, 1), m2 = Mould(u, goods, 3);

            // The line row is read again after the start call, so the end call gets the line's
            // current stamp.
            ServiceResultEntity res = PCModuleLogicDAL.UpdateAllLineEndGroutingLineDetail(EndTable(line, AllEndColumns, goods, m1, m2), null, line, (DateTime)LineRow(line)["OPTimeStamp"], u);

            Assert.Equal(0, res.OtherStatus);
            DataRow gl = LineRow(line);
            Assert.Equal(1, Convert.ToInt32(gl["GMouldStatus"]));
            Assert.Equal(DBNull.Value, gl["EndUsedDate"]);
            Assert.Equal(2, Positions(line, 0).Length);
            DataRow[] ps = Positions(line);
            Assert.Equal(new[] { m1, m2 }, ps.Select(p => Convert.ToInt32(p["MouldID"])));
            Assert.All(ps, p => { Assert.Equal(goods, Convert.ToInt32(p["GoodsID"])); Assert.Equal(1, Convert.ToInt32(p["GMouldStatus"])); });
            Assert.Equal(DateTime.Today, Records(line)[0]["EndDate"]);
            Assert.Equal(2, MouldStatus(m1));
            // The replacement mould points to the new position's id, not to the retired one.
            Assert.Equal(ps[1]["GroutingLineDetailID"], Db.Scalar("SELECT GroutingLineDetailID FROM TP_PC_Mould WHERE MouldID = " + m2));
        }

        /// <summary>
        /// With the second row removed, only the first position is taken off. It gets status 4 and
        /// its own type 5 record, while the line and the other position stay at 1 and only the
        /// first row's mould returns to status 1.
        /// </summary>
        [Fact]
        public void UpdateLineStartTakesTheChosenPositionsOff()
        {
            SUserInfo u = Db.NewUser();
            int line = Line(u, Db.NewGoods(u));
            DataTable dt = StartTable(line, StartColumns);
            dt.Rows.RemoveAt(1);

            int n = PCModuleLogicDAL.UpdateLineStartGroutingLineDetail(dt, u);

            Assert.True(n > 0);
            Assert.Equal(1, Convert.ToInt32(LineRow(line)["GMouldStatus"]));
            DataRow rec = Assert.Single(Records(line));
            Assert.Equal(5, Convert.ToInt32(rec["GMouldRecordType"]));
            DataRow[] ps = Positions(line);
            Assert.Equal(rec["GroutingLineDetailID"], ps[0]["GroutingLineDetailID"]);
            Assert.Equal(new[] { 4, 1 }, ps.Select(p => Convert.ToInt32(p["GMouldStatus"])));
            Assert.Equal(rec["GMouldRecordID"], ps[0]["LastGMouldRecordID"]);
            Assert.Equal(1, MouldStatus(dt.Rows[0]["MouldID"]));
        }

        /// <summary>
        /// Both positions are taken off and then both replaced with the same mould. Each record
        /// closes today with the new goods and remark "end", and ChangedDetailID links it to its
        /// replacement.
        /// </summary>
        [Fact]
        public void UpdateLineEndReplacesTheTakenOffPositions()
        {
            SUserInfo u = Db.NewUser();
            int line = Line(u, Db.NewGoods(u)), goods = Db.NewGoods(u);
            PCModuleLogicDAL.UpdateLineStartGroutingLineDetail(StartTable(line, StartColumns), u);
            int m = Mould(u, goods, 1);

            // Passing goods separately from the table is how ChangedGoodsID gets filled, as
            // checked on each record below.
            ServiceResultEntity res = PCModuleLogicDAL.UpdateLineEndGroutingLineDetail(EndTable(line, EndColumns, goods, m, m), goods, u);

            Assert.Equal(0, res.OtherStatus);
            Assert.Equal(2, Positions(line, 0).Length);
            DataRow[] ps = Positions(line);
            Assert.All(ps, p => { Assert.Equal(m, Convert.ToInt32(p["MouldID"])); Assert.Equal(1, Convert.ToInt32(p["GMouldStatus"])); Assert.Equal("new", p["Remarks"]); });
            DataRow[] rs = Records(line);
            Assert.All(rs, r => { Assert.Equal(DateTime.Today, r["EndDate"]); Assert.Equal(goods, Convert.ToInt32(r["ChangedGoodsID"])); Assert.Equal("end", r["Remarks"]); });
            // Records in id order pair with new positions in id order, so each record links to the
            // replacement of the position it was opened for.
            Assert.Equal(ps.Select(p => p["GroutingLineDetailID"]), rs.Select(r => r["ChangedDetailID"]));
            Assert.Equal(2, MouldStatus(m));
            // The mould went onto two positions but gets only one change history row.
            Assert.Equal(1, Count("TP_PC_MouldChangeHistory WHERE MouldID = " + m));
        }

        /// <summary>
        /// UpdateLine sets the line and each position to status 4, copies the line entity's remarks
        /// onto the positions, and opens one type 6 record per position. UpdateAllLineStart, by
        /// contrast, opens a single line-level record.
        /// </summary>
        [Fact]
        public void UpdateLineMarksTheLineForAWholeLineProductChange()
        {
            SUserInfo u = Db.NewUser();
            int line = Line(u, Db.NewGoods(u));

            PCModuleLogicDAL.UpdateLine(new GroutingLineEntity { GROUTINGLINEID = line, REMARKS = "to G2" }, Entities(line), u);

            Assert.Equal(4, Convert.ToInt32(LineRow(line)["GMouldStatus"]));
            Assert.All(Positions(line), p => { Assert.Equal(4, Convert.ToInt32(p["GMouldStatus"])); Assert.Equal("to G2", p["Remarks"]); });
            DataRow[] rs = Records(line);
            Assert.Equal(2, rs.Length);
            Assert.All(rs, r => { Assert.Equal(6, Convert.ToInt32(r["GMouldRecordType"])); Assert.Equal(DBNull.Value, r["EndDate"]); });
        }

        /// <summary>
        /// UpdateLineEnd returns a new line id. The old line and its positions are retired, and the
        /// clone keeps the line code and position codes under new ids, with the new goods and
        /// joined remarks. The old records close today with ChangedGoodsID, two history rows go to
        /// the old line, and the purview rows are copied to the new line.
        /// </summary>
        [Fact]
        public void UpdateLineEndClonesTheLineUnderANewIdAndInvalidatesTheOld()
        {
            SUserInfo u = Db.NewUser();
            int line = Line(u, Db.NewGoods(u)), goods = Db.NewGoods(u);
            // Two purview rows of types 5 and 6 on the old line. Afterwards the new line is
            // expected to have two and the old line one.
            Db.Exec("INSERT INTO TP_MST_UserPurview (UserID, PurviewID, PurviewType) VALUES (" + u.UserID + ", " + line + ", 5)");
            Db.Exec("INSERT INTO TP_MST_UserPurview (UserID, PurviewID, PurviewType) VALUES (" + u.UserID + ", " + line + ", 6)");
            PCModuleLogicDAL.UpdateLine(new GroutingLineEntity { GROUTINGLINEID = line, REMARKS = "to G2" }, Entities(line), u);

            int newLine = PCModuleLogicDAL.UpdateLineEnd(new GroutingLineEntity { GROUTINGLINEID = line, REMARKS = "done" }, Entities(line), goods, u);

            Assert.NotEqual(line, newLine);
            Assert.Equal(0, Convert.ToInt32(LineRow(line)["ValueFlag"]));
            Assert.Empty(Positions(line));
            DataRow gl = LineRow(newLine);
            Assert.Equal(1, Convert.ToInt32(gl["ValueFlag"]));
            Assert.Equal(1, Convert.ToInt32(gl["GMouldStatus"]));
            Assert.Equal("L" + line, gl["GroutingLineCode"]);
            DataRow[] ps = Positions(newLine);
            Assert.Equal(new[] { "L" + line + "-1", "L" + line + "-2" }, ps.Select(p => p["GroutingMouldCode"]));
            Assert.All(ps, p => { Assert.Equal(goods, Convert.ToInt32(p["GoodsID"])); Assert.Equal("to G2->done", p["Remarks"]); });
            Assert.All(Records(line), r => { Assert.Equal(DateTime.Today, r["EndDate"]); Assert.Equal(goods, Convert.ToInt32(r["ChangedGoodsID"])); });
            Assert.Equal(2, Count("TP_PC_GMouldHistory WHERE GroutingLineID = " + line));
            Assert.Equal(2, Count("TP_MST_UserPurview WHERE PurviewID = " + newLine));
            Assert.Equal(1, Count("TP_MST_UserPurview WHERE PurviewID = " + line));
        }

        /// <summary>
        /// Builds one whole-line change and one single-position change, both from goods g1 to g2,
        /// and checks that GetLineChange gives one row per change with GoodsCodeB as the goods
        /// before and GoodsCodeA as the goods after. It also checks that the line code, goods and
        /// date filters narrow the rows.
        /// </summary>
        [Fact]
        public void GetLineChangeListsProductChangesWithGoodsBeforeAndAfter()
        {
            SUserInfo u = Db.NewUser();
            int g1 = Db.NewGoods(u), g2 = Db.NewGoods(u);
            int whole = Line(u, g1), one = Line(u, g1);
            // Runs a full whole-line start and end to goods `to`, reading the line stamp again
            // before each call. The two Mould calls in the argument list create fresh status 1
            // moulds of that goods.
            void WholeLineChange(int to)
            {
                PCModuleLogicDAL.UpdateAllLineStartGroutingLineDetail(StartTable(whole, AllStartColumns), whole, (DateTime)LineRow(whole)["OPTimeStamp"], u);
                PCModuleLogicDAL.UpdateAllLineEndGroutingLineDetail(EndTable(whole, AllEndColumns, to, Mould(u, to, 1), Mould(u, to, 1)), null, whole, (DateTime)LineRow(whole)["OPTimeStamp"], u);
            }
            WholeLineChange(g2);
            // Only the first position of `one` is taken off, because its second start row is
            // dropped.
            DataTable dt = StartTable(one, StartColumns);
            dt.Rows.RemoveAt(1);
            PCModuleLogicDAL.UpdateLineStartGroutingLineDetail(dt, u);
            int m = Mould(u, g2, 1);
            // The end table is built from the current positions after the start call. The second
            // row is dropped so that only the first position is replaced.
            DataTable end = EndTable(one, EndColumns, g2, m, m);
            end.Rows.RemoveAt(1);
            PCModuleLogicDAL.UpdateLineEndGroutingLineDetail(end, g2, u);

            // The records closed today, so a window of today alone holds both changes. The
            // whole-line change yields a single row, from its single line-level record.
            DataTable all = PCModuleLogic.GetLineChange(new GetLineChangeEntity { BeginDate = DateTime.Today, EndDate = DateTime.Today }, u).Tables[0];

            Assert.Equal(new[] { "L" + whole, "L" + one }, all.Select().Select(r => r["GroutingLineCode"]));
            Assert.All(all.Select(), r => { Assert.Equal("G" + g1, r["GoodsCodeB"]); Assert.Equal("G" + g2, r["GoodsCodeA"]); });
            // The single-position row carries its position code, as the second row in this
            // listing.
            Assert.Equal("L" + one + "-1", all.Rows[1]["GroutingMouldCode"]);
            // GoodSCodeA is the property's own spelling. Line code plus before and after goods
            // select the single-position change alone.
            Assert.Single(PCModuleLogic.GetLineChange(new GetLineChangeEntity { GroutingLineCode = "L" + one, GoodsCodeB = "G" + g1, GoodSCodeA = "G" + g2 }, u).Tables[0].Rows);
            // No change here started from g2, so filtering on before-goods g2 finds nothing.
            Assert.Empty(PCModuleLogic.GetLineChange(new GetLineChangeEntity { GoodsCodeB = "G" + g2 }, u).Tables[0].Rows);
            Assert.Empty(PCModuleLogic.GetLineChange(new GetLineChangeEntity { BeginDate = DateTime.Today.AddDays(1) }, u).Tables[0].Rows);

            // a second whole-line change takes off the positions that the first one put on: the first keeps its goods
            int g3 = Db.NewGoods(u);
            // The second change retires the positions created by the first. The report still shows
            // g1 as the first change's before-goods and g2 as the second's.
            WholeLineChange(g3);
            DataRow[] twice = PCModuleLogic.GetLineChange(new GetLineChangeEntity { GroutingLineCode = "L" + whole }, u).Tables[0].Select();
            Assert.Equal(new object[] { "G" + g1, "G" + g2 }, twice.Select(r => r["GoodsCodeB"]));
            Assert.Equal(new object[] { "G" + g2, "G" + g3 }, twice.Select(r => r["GoodsCodeA"]));
            // Filtering on after-goods g2 returns the first change, whose before-goods remains g1.
            Assert.Equal("G" + g1, PCModuleLogic.GetLineChange(new GetLineChangeEntity { GroutingLineCode = "L" + whole, GoodSCodeA = "G" + g2 }, u).Tables[0].Rows[0]["GoodsCodeB"]);
        }

        /// <summary>
        /// A line at status 0 and a line whose stamp no longer matches both make the two start
        /// methods return -500 without writing anything: no records for the account, no position at
        /// status 4, and every mould still at 2.
        /// </summary>
        [Fact]
        public void StartingAChangeOnALineNotNormalOrStaleGivesMinus500AndWritesNothing()
        {
            SUserInfo u = Db.NewUser();
            int stopped = Line(u, Db.NewGoods(u), 0), stale = Line(u, Db.NewGoods(u));
            // `old` and staleRows are read before the line is touched. The stale-case -500 rests
            // on that order.
            DateTime old = (DateTime)LineRow(stale)["OPTimeStamp"];
            DataTable staleRows = StartTable(stale, StartColumns);
            Db.Exec("UPDATE TP_PC_GroutingLine SET Remarks = 'touched' WHERE GroutingLineID = " + stale);

            Assert.Equal(-500, PCModuleLogicDAL.UpdateAllLineStartGroutingLineDetail(StartTable(stopped, AllStartColumns), stopped, (DateTime)LineRow(stopped)["OPTimeStamp"], u));
            Assert.Equal(-500, PCModuleLogicDAL.UpdateAllLineStartGroutingLineDetail(StartTable(stale, AllStartColumns), stale, old, u));
            // For the stopped line the table is current, so its -500 comes from the line's status
            // alone.
            Assert.Equal(-500, PCModuleLogicDAL.UpdateLineStartGroutingLineDetail(StartTable(stopped, StartColumns), u));
            Assert.Equal(-500, PCModuleLogicDAL.UpdateLineStartGroutingLineDetail(staleRows, u));

            Assert.Equal(0, Convert.ToInt32(LineRow(stopped)["GMouldStatus"]));
            Assert.Equal(1, Convert.ToInt32(LineRow(stale)["GMouldStatus"]));
            Assert.Equal(0, Count("TP_PC_GMouldRecord WHERE AccountID = " + u.AccountID));
            Assert.Equal(0, Count("TP_PC_GroutingLineDetail WHERE AccountID = " + u.AccountID + " AND GMouldStatus = 4"));
            Assert.Equal(0, Count("TP_PC_Mould WHERE AccountID = " + u.AccountID + " AND MouldStatus <> 2"));
        }

        /// <summary>
        /// Each end method is given one mould at status 1 and one at status 2, in opposite orders,
        /// so the refusal is checked whichever position holds the bad mould. Both return
        /// OtherStatus -100 with the bad mould's barcode as the last message line, and leave the
        /// line, positions, ok mould and open records as they were.
        /// </summary>
        [Fact]
        public void EndingAChangeWithAMouldNotInStockOrWaitingGivesMinus100NamingItsBarcode()
        {
            SUserInfo u = Db.NewUser();
            int goods = Db.NewGoods(u), whole = Line(u, Db.NewGoods(u)), one = Line(u, Db.NewGoods(u));
            PCModuleLogicDAL.UpdateAllLineStartGroutingLineDetail(StartTable(whole, AllStartColumns), whole, (DateTime)LineRow(whole)["OPTimeStamp"], u);
            PCModuleLogicDAL.UpdateLineStartGroutingLineDetail(StartTable(one, StartColumns), u);
            int ok = Mould(u, goods, 1), busy = Mould(u, goods, 2);

            ServiceResultEntity r1 = PCModuleLogicDAL.UpdateAllLineEndGroutingLineDetail(EndTable(whole, AllEndColumns, goods, ok, busy), null, whole, (DateTime)LineRow(whole)["OPTimeStamp"], u);
            ServiceResultEntity r2 = PCModuleLogicDAL.UpdateLineEndGroutingLineDetail(EndTable(one, EndColumns, goods, busy, ok), goods, u);

            foreach (ServiceResultEntity r in new[] { r1, r2 })
            {
                Assert.Equal(-100, r.OtherStatus);
                // The barcode follows a newline at the end of the message, so several refused
                // barcodes could be listed one per line.
                Assert.EndsWith(Environment.NewLine + "M" + busy, r.Message);
            }
            Assert.Equal(4, Convert.ToInt32(LineRow(whole)["GMouldStatus"]));
            Assert.Empty(Positions(whole).Concat(Positions(one)).Where(p => Convert.ToInt32(p["GMouldStatus"]) != 4));
            Assert.Equal(1, MouldStatus(ok));
            Assert.All(Records(whole).Concat(Records(one)), rec => Assert.Equal(DBNull.Value, rec["EndDate"]));
        }
    }
}
