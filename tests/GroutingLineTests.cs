/*
 * Exercises the grouting-line code in PCModuleLogic and PCModuleLogicDAL against the database,
 * covering lines, their mould positions, their operators and the physical moulds placed on them.
 * Helpers seed rows straight into tables through Db and build the entities or DataTables that the
 * DAL methods take. Results are read back through GetGroutingLine and
 * GetGroutingLineDetailByMainId, the same queries the screens use. Each test makes its own user,
 * goods and line code from Db.NextId, so tests share no rows. Failures come back as status codes:
 * -50 for a taken line code, -2 for a position code in use, -500 for a stale timestamp and -100
 * for a mould that cannot be placed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PCModuleLogic;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic.Tests
{
    /// <summary>成型线维护(成型线、模位、成型工、模具)</summary>
    public class GroutingLineTests
    {
        /// <summary>A physical mould (status 1 in stock, 2 in production, 3 waiting); its barcode is "B" + id.</summary>
        private static int NewMould(SUserInfo user, int goodsId, int status)
        {
            // The id from Db.NextId also builds the codes, so MouldCode is "M"+id and MouldBarcode
            // is "B"+id. Tests look for a mould's barcode in error messages by that rule.
            // GroutingNum is fixed at 7 so the history row written when the mould goes into
            // production can be checked for that value.
            int id = Db.NextId();
            Db.Exec("INSERT INTO TP_PC_Mould (MouldID, MouldCode, MouldBarcode, GoodsID, GoodsCode, MouldStatus, GroutingNum, AccountID) VALUES ("
                + id + ", 'M" + id + "', 'B" + id + "', " + goodsId + ", 'G" + goodsId + "', " + status + ", 7, " + user.AccountID + ")");
            return id;
        }

        /// <summary>An operator of the user's account, with one staff member.</summary>
        private static int NewOperator(SUserInfo user)
        {
            // One id serves as both UserID and StaffID, so the user code is "O"+id and the staff
            // name is "张"+id. The operator-list test relies on this to predict the joined staff
            // names.
            int id = Db.NextId();
            Db.Exec("INSERT INTO TP_MST_User (UserID, UserCode, UserName, AccountID) VALUES (" + id + ", 'O" + id + "', 'Op" + id + "', " + user.AccountID + ")");
            Db.Exec("INSERT INTO TP_HR_Staff (StaffID, StaffCode, StaffName, AccountID) VALUES (" + id + ", 'S" + id + "', '张" + id + "', " + user.AccountID + ")");
            Db.Exec("INSERT INTO TP_MST_UserStaff (UserID, StaffID) VALUES (" + id + ", " + id + ")");
            return id;
        }

        /// <summary>
        /// Every line gets MOULDQUANTITY 2 and status 1, so a loaded line starts with a quantity of
        /// 2 whatever its number of positions. REMARKS "new" is the value tests check to show that
        /// a failed update wrote nothing.
        /// </summary>
        private static GroutingLineEntity NewLine(string code)
        {
            return new GroutingLineEntity { BUILDINGNO = "B1", FLOORNO = "F1", GROUTINGLINENO = "01", GROUTINGLINECODE = code, GROUTINGLINENAME = "Line " + code, MOULDQUANTITY = 2, MouldStatus = 1, VALUEFLAG = 1, HIGHPRESSUREFLAG = "0", REMARKS = "new" };
        }

        /// <summary>
        /// Builds position entities for the list-based DAL methods; the mould code is "MC" plus the
        /// position code. GROUTINGLINEDETAILID is left unset, and the operator-replacement test
        /// sets it by hand to mark a position that already exists.
        /// </summary>
        private static GroutingLineDetailEntity Position(string code, int goodsId)
        {
            return new GroutingLineDetailEntity { GROUTINGMOULDCODE = code, MOULDCODE = "MC" + code, GOODSID = goodsId, MOULDSTATUS = 1, VALUEFLAG = 1, REMARKS = "p" + code };
        }

        /// <summary>
        /// Each user id becomes one operator entity with REMARK "op"+id, which later appears in the
        /// Remarks column of TP_PC_GroutingUser.
        /// </summary>
        private static List<GroutingLineUserEntity> Operators(params int[] userIds)
        {
            List<GroutingLineUserEntity> list = new List<GroutingLineUserEntity>();
            foreach (int id in userIds) list.Add(new GroutingLineUserEntity { USERID = id, REMARK = "op" + id });
            return list;
        }

        /// <summary>
        /// Defines the columns for positions passed to AddGroutingLine_NewLine,
        /// UpdateGroutingLine_NewLine and UpdateGroutingLine_AddMould. Rows are added only through
        /// Pos, so every column is filled in the same order.
        /// </summary>
        private static DataTable PositionTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("GroutingLineDetailID", typeof(int));
            dt.Columns.Add("GROUTINGMOULDCODE");
            dt.Columns.Add("GOODSID", typeof(int));
            dt.Columns.Add("GROUTINGCOUNT", typeof(int));
            dt.Columns.Add("StandardGroutingCount", typeof(int));
            dt.Columns.Add("MOULDSTATUS", typeof(int));
            dt.Columns.Add("REMARKS");
            dt.Columns.Add("MouldSource");
            dt.Columns.Add("MouldID", typeof(int));
            dt.Columns.Add("MouldCode");
            dt.Columns.Add("MouldOutputNo", typeof(int));
            return dt;
        }

        /// <summary>Adds a position row: a new one (detailId 0) or an existing one; with a physical mould when mouldId is given.</summary>
        private static DataTable Pos(DataTable dt, string code, int goodsId, int? mouldId = null, int? outputNo = null, int detailId = 0)
        {
            // Values follow PositionTable's column order, with GROUTINGCOUNT 0,
            // StandardGroutingCount 100 and MOULDSTATUS 1 on every row. When a mould is given,
            // MouldSource is "1" and the code is the mould's "M"+id; otherwise MouldSource is "0"
            // and the code is "MC"+code. For example, Pos(dt, "L5-1", 9, 12) adds source "1",
            // MouldID 12 and MouldCode "M12". Missing mould ids and output numbers become DBNull.
            // Returning dt lets calls nest, as in Pos(Pos(PositionTable(), ...), ...).
            dt.Rows.Add(detailId, code, goodsId, 0, 100, 1, "p" + code, mouldId == null ? "0" : "1",
                (object)mouldId ?? DBNull.Value, mouldId == null ? "MC" + code : "M" + mouldId, (object)outputNo ?? DBNull.Value);
            return dt;
        }

        /// <summary>
        /// Builds the operator table for the DataTable-based methods; with no ids it is an empty
        /// table that still has both columns.
        /// </summary>
        private static DataTable OperatorTable(params int[] userIds)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("USERID", typeof(int));
            dt.Columns.Add("REMARK");
            foreach (int id in userIds) dt.Rows.Add(id, "op" + id);
            return dt;
        }

        /// <summary>
        /// Returns only the first table of the DataSet, which holds the line rows. Search fields
        /// set on the entity act as filters, as the purview test shows.
        /// </summary>
        private static DataTable Lines(SUserInfo user, GroutingLineEntity search)
        {
            return PCModuleLogic.GetGroutingLine(search, user).Tables[0];
        }

        /// <summary>
        /// Fails the test unless the search by code returns exactly one line.
        /// </summary>
        private static DataRow LineRow(SUserInfo user, string code)
        {
            DataTable dt = Lines(user, new GroutingLineEntity { GROUTINGLINECODE = code });
            Assert.Single(dt.Rows);
            return dt.Rows[0];
        }

        /// <summary>The line as the screen loads it before an edit (from GetGroutingLine).</summary>
        private static GroutingLineEntity Loaded(SUserInfo user, string code)
        {
            // Copies the stored values, OPTimeStamp included, so an update built from this entity
            // passes the timestamp check. Moving OPTIMESTAMP afterwards is how the stale-timestamp
            // test gets -500. ValueFlag2 "1" is set here, unlike in NewLine.
            DataRow r = LineRow(user, code);
            return new GroutingLineEntity
            {
                GROUTINGLINEID = Convert.ToInt32(r["GroutingLineID"]), ACCOUNTID = user.AccountID, BUILDINGNO = r["BuildingNo"].ToString(),
                FLOORNO = r["FloorNo"].ToString(), GROUTINGLINENO = r["GroutingLineNo"].ToString(), GROUTINGLINECODE = code,
                GROUTINGLINENAME = r["GroutingLineName"].ToString(), MOULDQUANTITY = Convert.ToDecimal(r["MouldQuantity"]),
                MouldStatus = Convert.ToInt32(r["GMouldStatus"]), BEGINUSEDDATE = (DateTime)r["BeginUsedDate"], VALUEFLAG = 1, ValueFlag2 = "1",
                HIGHPRESSUREFLAG = r["HighPressureFlag"].ToString(), REMARKS = r["Remarks"].ToString(), OPTIMESTAMP = (DateTime)r["OPTimeStamp"]
            };
        }

        private static DataTable Positions(SUserInfo user, int lineId)
        {
            DataTable dt = PCModuleLogic.GetGroutingLineDetailByMainId(lineId, null, 0, user).Tables[0];
            // Sorting by GroutingMouldCode puts "-1" before "-2", so tests can index positions by
            // row. The sorted view is copied with ToTable because a DefaultView sort does not
            // reorder Rows.
            dt.DefaultView.Sort = "GroutingMouldCode";
            return dt.DefaultView.ToTable();
        }

        private static DataRow MouldRow(int mouldId)
        {
            // Reads the mould row straight from TP_PC_Mould; Rows[0] throws if the id is unknown.
            return Db.Query("SELECT * FROM TP_PC_Mould WHERE MouldID = " + mouldId).Rows[0];
        }

        private static int AddNewLine(SUserInfo user, string code, DataTable positions, params int[] operators)
        {
            // Uses the DataTable-based add and treats OtherStatus 0 as success. It then reads the
            // new line's id back through GetGroutingLine by its code.
            ServiceResultEntity r = PCModuleLogicDAL.AddGroutingLine_NewLine(NewLine(code), positions, OperatorTable(operators), user);
            Assert.Equal(0, r.OtherStatus);
            return Convert.ToInt32(LineRow(user, code)["GroutingLineID"]);
        }

        /// <summary>
        /// The list-based add returns 1 on success. It fills BeginUsedDate with today's date and
        /// CreateUserID with the caller. The position query joins in the goods code, "G" plus the
        /// goods id here.
        /// </summary>
        [Fact]
        public void AddGroutingLineWritesTheLineAndItsPositions()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user);
            string code = "L" + Db.NextId();

            int n = PCModuleLogicDAL.AddGroutingLine(NewLine(code), new List<GroutingLineDetailEntity> { Position(code + "-1", goods), Position(code + "-2", goods) }, user);

            Assert.Equal(1, n);
            DataRow line = LineRow(user, code);
            Assert.Equal("Line " + code, line["GroutingLineName"]);
            Assert.Equal(DateTime.Today, line["BeginUsedDate"]);
            Assert.Equal(user.UserID, Convert.ToInt32(line["CreateUserID"]));
            DataTable pos = Positions(user, Convert.ToInt32(line["GroutingLineID"]));
            Assert.Equal(2, pos.Rows.Count);
            Assert.Equal(code + "-1", pos.Rows[0]["GroutingMouldCode"]);
            Assert.Equal("MC" + code + "-2", pos.Rows[1]["MouldCode"]);
            Assert.Equal("G" + goods, pos.Rows[0]["GoodsCode"]);
            // "正常" is the status name shown for a new line and position, both created here with
            // status 1.
            Assert.Equal("正常", pos.Rows[0]["GMouldStatusName"]);
        }

        /// <summary>
        /// AddGroutingLine_New also writes one TP_PC_GroutingUser row per operator and stores their
        /// number in the line's UserCount. The entity's REMARK lands in the Remarks column.
        /// </summary>
        [Fact]
        public void AddGroutingLineNewWritesTheOperatorsAndTheirCount()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user), op = NewOperator(user);
            string code = "L" + Db.NextId();

            int n = PCModuleLogicDAL.AddGroutingLine_New(NewLine(code), new List<GroutingLineDetailEntity> { Position(code + "-1", goods), Position(code + "-2", goods) }, Operators(op), user);

            Assert.Equal(1, n);
            DataRow line = LineRow(user, code);
            Assert.Equal(1, Convert.ToInt32(line["UserCount"]));
            int lineId = Convert.ToInt32(line["GroutingLineID"]);
            Assert.Equal(2, Positions(user, lineId).Rows.Count);
            DataTable ops = Db.Query("SELECT * FROM TP_PC_GroutingUser WHERE GroutingLineID = " + lineId);
            Assert.Single(ops.Rows);
            Assert.Equal("op" + op, ops.Rows[0]["Remarks"]);
        }

        [Fact]
        public void AddGroutingLineNewLinePutsTheMouldsInProduction()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user), op = NewOperator(user);
            int m1 = NewMould(user, goods, 1), m2 = NewMould(user, goods, 1);
            // Only m1 gets a TP_PC_MouldOutput row, with OutputNo 1, so the add has to link that
            // output row to m1's new position; m2 has no output row.
            Db.Exec("INSERT INTO TP_PC_MouldOutput (MouldID, OutputNo) VALUES (" + m1 + ", 1)");
            string code = "L" + Db.NextId();

            int lineId = AddNewLine(user, code, Pos(Pos(PositionTable(), code + "-1", goods, m1, 1), code + "-2", goods, m2), op);

            DataRow line = LineRow(user, code);
            Assert.Equal(1, Convert.ToInt32(line["UserCount"]));
            Assert.Equal(1, Convert.ToInt32(line["ValueFlag"]));
            DataTable pos = Positions(user, lineId);
            Assert.Equal(m1, Convert.ToInt32(pos.Rows[0]["MouldID"]));
            Assert.Equal(1, Convert.ToInt32(pos.Rows[0]["MouldOutputNo"]));
            Assert.Equal(100, Convert.ToInt32(pos.Rows[1]["StandardGroutingCount"]));
            // The new detail id ties three rows together: the position itself, the output row and
            // the mould's GroutingLineDetailID.
            int detail1 = Convert.ToInt32(pos.Rows[0]["GroutingLineDetailID"]);
            Assert.Equal(detail1, Convert.ToInt32(Db.Scalar("SELECT GroutingLineDetailID FROM TP_PC_MouldOutput WHERE MouldID = " + m1)));
            DataRow mould = MouldRow(m1);
            // Placing a mould moves it from status 1 to 2 and keeps the old status in
            // PreMouldStatus. LastChangeHistoryID points to the history row for that move.
            Assert.Equal(2, Convert.ToInt32(mould["MouldStatus"]));
            Assert.Equal(1, Convert.ToInt32(mould["PreMouldStatus"]));
            Assert.Equal(detail1, Convert.ToInt32(mould["GroutingLineDetailID"]));
            DataRow history = Db.Query("SELECT * FROM TP_PC_MouldChangeHistory WHERE ChangeID = " + mould["LastChangeHistoryID"]).Rows[0];
            // For a mould placed by the add, the history row records operation type 6 with change
            // flag "2". It also copies barcode "B"+m1 and GroutingNum 7 from the mould row.
            Assert.Equal(6, Convert.ToInt32(history["OperationType"]));
            Assert.Equal("2", history["ChangeFlag"]);
            Assert.Equal("B" + m1, history["MouldBarcode"]);
            Assert.Equal(7, Convert.ToInt32(history["GroutingNum"]));
            Assert.Equal(2, Convert.ToInt32(MouldRow(m2)["MouldStatus"]));
        }

        [Fact]
        public void UpdateGroutingLineChangesTheLineAndAddsPositions()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user);
            string code = "L" + Db.NextId();
            PCModuleLogicDAL.AddGroutingLine(NewLine(code), new List<GroutingLineDetailEntity> { Position(code + "-1", goods) }, user);
            GroutingLineEntity line = Loaded(user, code);
            line.GROUTINGLINENAME = "renamed";

            // The list holds only new positions: the existing "-1" stays and "-2" is added, giving
            // 2.
            int n = PCModuleLogicDAL.UpdateGroutingLine(line, new List<GroutingLineDetailEntity> { Position(code + "-2", goods) }, user);

            Assert.Equal(1, n);
            Assert.Equal("renamed", LineRow(user, code)["GroutingLineName"]);
            Assert.Equal(2, Positions(user, line.GROUTINGLINEID.Value).Rows.Count);
        }

        [Fact]
        public void UpdateGroutingLineNewReplacesTheOperators()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user), op1 = NewOperator(user), op2 = NewOperator(user);
            string code = "L" + Db.NextId();
            PCModuleLogicDAL.AddGroutingLine_New(NewLine(code), new List<GroutingLineDetailEntity> { Position(code + "-1", goods) }, Operators(op1), user);
            GroutingLineEntity line = Loaded(user, code);
            // "kept" carries the existing detail id and goes in the last list, which holds edits
            // to existing positions. Its new remark is read back on row 0.
            GroutingLineDetailEntity kept = Position(code + "-1", goods);
            kept.GROUTINGLINEDETAILID = Convert.ToInt32(Positions(user, line.GROUTINGLINEID.Value).Rows[0]["GroutingLineDetailID"]);
            kept.REMARKS = "edited";

            int n = PCModuleLogicDAL.UpdateGroutingLine_New(line, new List<GroutingLineDetailEntity> { Position(code + "-2", goods) }, Operators(op1, op2), new List<GroutingLineDetailEntity> { kept }, user);

            Assert.Equal(1, n);
            // Operators are replaced, not appended: op1 was already on the line, and passing op1
            // and op2 leaves 2 rows rather than 3.
            Assert.Equal(2, Convert.ToInt32(LineRow(user, code)["UserCount"]));
            DataTable pos = Positions(user, line.GROUTINGLINEID.Value);
            Assert.Equal(2, pos.Rows.Count);
            Assert.Equal("edited", pos.Rows[0]["Remarks"]);
            Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM TP_PC_GroutingUser WHERE GroutingLineID = " + line.GROUTINGLINEID)));
        }

        [Fact]
        public void UpdateGroutingLineNewLineAddsAWaitingMouldAndEditsPositions()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user), op1 = NewOperator(user), op2 = NewOperator(user);
            // m2 starts in status 3, which the update accepts just as it accepts status 1.
            int m1 = NewMould(user, goods, 1), m2 = NewMould(user, goods, 3);
            string code = "L" + Db.NextId();
            int lineId = AddNewLine(user, code, Pos(PositionTable(), code + "-1", goods, m1), op1);
            GroutingLineEntity line = Loaded(user, code);
            // The edit table repeats the existing position with its detail id, and
            // StandardGroutingCount is raised from 100 to 120.
            DataTable updated = Pos(PositionTable(), code + "-1", goods, m1, null, Convert.ToInt32(Positions(user, lineId).Rows[0]["GroutingLineDetailID"]));
            updated.Rows[0]["StandardGroutingCount"] = 120;

            ServiceResultEntity r = PCModuleLogicDAL.UpdateGroutingLine_NewLine(line, Pos(PositionTable(), code + "-2", goods, m2), OperatorTable(op2), updated, user);

            Assert.Equal(0, r.OtherStatus);
            DataRow row = LineRow(user, code);
            // The quantity stays 2, which matches both the loaded value and the two positions now
            // on the line.
            Assert.Equal(2, Convert.ToInt32(row["MouldQuantity"]));
            Assert.Equal(1, Convert.ToInt32(row["UserCount"]));
            // Passing only op2 removes op1, so one operator row remains and UserCount follows it.
            Assert.Equal(op2, Convert.ToInt32(Db.Scalar("SELECT UserID FROM TP_PC_GroutingUser WHERE GroutingLineID = " + lineId)));
            DataTable pos = Positions(user, lineId);
            Assert.Equal(120, Convert.ToInt32(pos.Rows[0]["StandardGroutingCount"]));
            Assert.Equal(m2, Convert.ToInt32(pos.Rows[1]["MouldID"]));
            DataRow mould = MouldRow(m2);
            Assert.Equal(2, Convert.ToInt32(mould["MouldStatus"]));
            DataRow history = Db.Query("SELECT * FROM TP_PC_MouldChangeHistory WHERE ChangeID = " + mould["LastChangeHistoryID"]).Rows[0];
            // Adding a mould during an update writes operation type 10 with change flag "0",
            // unlike the 6 and "2" written by a new line.
            Assert.Equal(10, Convert.ToInt32(history["OperationType"]));
            Assert.Equal("0", history["ChangeFlag"]);
        }

        [Fact]
        public void UpdateGroutingLineAddMouldAddsToTheMouldQuantity()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user);
            int m1 = NewMould(user, goods, 1), m2 = NewMould(user, goods, 1);
            string code = "L" + Db.NextId();
            int lineId = AddNewLine(user, code, Pos(PositionTable(), code + "-1", goods, m1));
            GroutingLineEntity line = Loaded(user, code);
            // Three rows go in. The first is the existing position, with a non-zero detail id and
            // an edited remark. The second is a new position carrying m2, and the third is a new
            // position with no mould and its MouldCode cleared.
            DataTable rows = Pos(PositionTable(), code + "-1", goods, m1, null, Convert.ToInt32(Positions(user, lineId).Rows[0]["GroutingLineDetailID"]));
            rows.Rows[0]["REMARKS"] = "edited";
            Pos(rows, code + "-2", goods, m2);
            Pos(rows, code + "-3", goods);
            rows.Rows[2]["MouldCode"] = DBNull.Value;

            ServiceResultEntity r = PCModuleLogicDAL.UpdateGroutingLine_AddMould(lineId, code, line.OPTIMESTAMP, rows, user);

            Assert.Equal(0, r.OtherStatus);
            // The quantity grows by the number of new rows only: the loaded 2 plus 2 new rows
            // gives 4, while the edited row adds nothing.
            Assert.Equal(line.MOULDQUANTITY + 2, Convert.ToDecimal(LineRow(user, code)["MouldQuantity"]));
            DataTable pos = Positions(user, lineId);
            Assert.Equal(3, pos.Rows.Count);
            Assert.Equal("edited", pos.Rows[0]["Remarks"]);
            // A position given with no mould code gets a generated code 36 characters long.
            Assert.Equal(36, pos.Rows[2]["MouldCode"].ToString().Length);
            Assert.Equal(2, Convert.ToInt32(MouldRow(m2)["MouldStatus"]));
        }

        [Fact]
        public void StoppingOnlyFromNormalAndResumingOnlyFromStopped()
        {
            SUserInfo user = Db.NewUser();
            string code = "L" + Db.NextId();
            int lineId = AddNewLine(user, code, Pos(PositionTable(), code + "-1", Db.NewGoods(user)));

            // Stopping sets status 0 and EndUsedDate to today and returns 1. Repeating the call on
            // the stopped line returns 0.
            Assert.Equal(1, PCModuleLogicDAL.SaveGroutingLineValueFlag(lineId, 0, user));
            Assert.Equal(0, Convert.ToInt32(LineRow(user, code)["GMouldStatus"]));
            Assert.Equal(DateTime.Today, LineRow(user, code)["EndUsedDate"]);
            Assert.Equal(0, PCModuleLogicDAL.SaveGroutingLineValueFlag(lineId, 0, user));

            // Resuming from 0 sets status 1 and clears EndUsedDate; repeating it also returns 0.
            Assert.Equal(1, PCModuleLogicDAL.SaveGroutingLineValueFlag(lineId, 1, user));
            Assert.Equal(1, Convert.ToInt32(LineRow(user, code)["GMouldStatus"]));
            Assert.Equal(DBNull.Value, LineRow(user, code)["EndUsedDate"]);
            Assert.Equal(0, PCModuleLogicDAL.SaveGroutingLineValueFlag(lineId, 1, user));
        }

        [Fact]
        public void ATakenLineCodeGivesMinus50()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user);
            string code = "L" + Db.NextId();
            // GroutingLineCodeIsRepeat returns true while the code is unused for this user and
            // false once a line holds it. A second user from Db.NewUser still gets true.
            Assert.True(PCModuleLogicDAL.GroutingLineCodeIsRepeat(code, user));
            AddNewLine(user, code, Pos(PositionTable(), code + "-1", goods));

            Assert.False(PCModuleLogicDAL.GroutingLineCodeIsRepeat(code, user));
            Assert.True(PCModuleLogicDAL.GroutingLineCodeIsRepeat(code, Db.NewUser()));
            // All three add variants return -50 without writing a line; the DataTable variant
            // reports it in OtherStatus.
            Assert.Equal(-50, PCModuleLogicDAL.AddGroutingLine(NewLine(code), new List<GroutingLineDetailEntity> { Position(code + "-9", goods) }, user));
            Assert.Equal(-50, PCModuleLogicDAL.AddGroutingLine_New(NewLine(code), new List<GroutingLineDetailEntity> { Position(code + "-9", goods) }, Operators(), user));
            Assert.Equal(-50, PCModuleLogicDAL.AddGroutingLine_NewLine(NewLine(code), Pos(PositionTable(), code + "-9", goods), OperatorTable(), user).OtherStatus);
            Assert.Single(Lines(user, new GroutingLineEntity()).Rows);
        }

        [Fact]
        public void ALineWithNothingBelowItIsRolledBackAndNotReportedAsSaved()
        {
            SUserInfo user = Db.NewUser();
            string code = "L" + Db.NextId();

            // With no positions the line insert is undone. The list methods return 0, the
            // DataTable method sets Status to Fail, and no line with the code remains.
            Assert.Equal(0, PCModuleLogicDAL.AddGroutingLine(NewLine(code), new List<GroutingLineDetailEntity>(), user));
            Assert.Equal(0, PCModuleLogicDAL.AddGroutingLine_New(NewLine(code), new List<GroutingLineDetailEntity>(), Operators(), user));
            Assert.Equal(Constant.ServiceResultStatus.Fail, PCModuleLogicDAL.AddGroutingLine_NewLine(NewLine(code), PositionTable(), OperatorTable(), user).Status);
            Assert.Empty(Lines(user, new GroutingLineEntity { GROUTINGLINECODE = code }).Rows);
        }

        [Fact]
        public void APositionCodeInUseGivesMinus2AndNothingIsWritten()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user);
            string code = "L" + Db.NextId(), taken = code + "-1";
            int lineId = AddNewLine(user, code, Pos(PositionTable(), taken, goods));
            GroutingLineEntity line = Loaded(user, code);
            List<GroutingLineDetailEntity> again = new List<GroutingLineDetailEntity> { Position(taken, goods) };

            // Each new line gets a fresh code (suffix a, b or c), so only the taken position code
            // can cause -2.
            Assert.Equal(-2, PCModuleLogicDAL.AddGroutingLine(NewLine(code + "a"), again, user));
            Assert.Equal(-2, PCModuleLogicDAL.AddGroutingLine_New(NewLine(code + "b"), again, Operators(), user));
            Assert.Equal(-2, PCModuleLogicDAL.AddGroutingLine_NewLine(NewLine(code + "c"), Pos(PositionTable(), taken, goods), OperatorTable(), user).OtherStatus);
            Assert.Single(Lines(user, new GroutingLineEntity()).Rows);

            Assert.Equal(-2, PCModuleLogicDAL.UpdateGroutingLine(line, again, user));
            Assert.Equal(-2, PCModuleLogicDAL.UpdateGroutingLine_New(line, again, Operators(), new List<GroutingLineDetailEntity>(), user));
            Assert.Equal(-2, PCModuleLogicDAL.UpdateGroutingLine_NewLine(line, Pos(PositionTable(), taken, goods), OperatorTable(), null, user).OtherStatus);
            ServiceResultEntity r = PCModuleLogicDAL.UpdateGroutingLine_AddMould(lineId, code, line.OPTIMESTAMP, Pos(PositionTable(), taken, goods), user);
            Assert.Equal(-2, r.OtherStatus);
            // UpdateGroutingLine_AddMould also names the clashing position code in Message.
            Assert.Contains(taken, r.Message);
            Assert.Single(Positions(user, lineId).Rows);
            // The unchanged OPTimeStamp shows that none of the failed updates touched the line
            // row.
            Assert.Equal(line.OPTIMESTAMP, LineRow(user, code)["OPTimeStamp"]);
        }

        [Fact]
        public void AStaleTimeStampGivesMinus500()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user);
            string code = "L" + Db.NextId();
            int lineId = AddNewLine(user, code, Pos(PositionTable(), code + "-1", goods));
            GroutingLineEntity line = Loaded(user, code);
            // Ten ticks earlier is enough to differ from the stored OPTimeStamp, so every update
            // variant returns -500 and the name stays as first written.
            line.OPTIMESTAMP = line.OPTIMESTAMP.AddTicks(-10);
            List<GroutingLineDetailEntity> none = new List<GroutingLineDetailEntity>();

            Assert.Equal(-500, PCModuleLogicDAL.UpdateGroutingLine(line, none, user));
            Assert.Equal(-500, PCModuleLogicDAL.UpdateGroutingLine_New(line, none, Operators(), none, user));
            Assert.Equal(-500, PCModuleLogicDAL.UpdateGroutingLine_NewLine(line, PositionTable(), OperatorTable(), null, user).OtherStatus);
            Assert.Equal(-500, PCModuleLogicDAL.UpdateGroutingLine_AddMould(lineId, code, line.OPTIMESTAMP, PositionTable(), user).OtherStatus);
            Assert.Equal("Line " + code, LineRow(user, code)["GroutingLineName"]);
        }

        [Fact]
        public void AMouldNotInStockOrWaitingGivesMinus100WithItsBarcodeAndChangesNothing()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user);
            int inUse = NewMould(user, goods, 2), free = NewMould(user, goods, 1);
            string code = "L" + Db.NextId();
            // The free mould (status 1) would be accepted, but the in-use mould (status 2) is not.
            // The whole add fails with -100 and that mould's barcode, and no line is left.
            ServiceResultEntity r = PCModuleLogicDAL.AddGroutingLine_NewLine(NewLine(code), Pos(Pos(PositionTable(), code + "-1", goods, free), code + "-2", goods, inUse), OperatorTable(), user);
            Assert.Equal(-100, r.OtherStatus);
            Assert.Contains("B" + inUse, r.Message);
            Assert.Empty(Lines(user, new GroutingLineEntity()).Rows);

            int lineId = AddNewLine(user, code, Pos(PositionTable(), code + "-0", goods));
            GroutingLineEntity line = Loaded(user, code);
            line.REMARKS = "changed";
            // The update variant rejects the same batch, and REMARKS "changed" is not saved, as
            // the later check for "new" shows.
            r = PCModuleLogicDAL.UpdateGroutingLine_NewLine(line, Pos(Pos(PositionTable(), code + "-1", goods, free), code + "-2", goods, inUse), OperatorTable(), null, user);
            Assert.Equal(-100, r.OtherStatus);
            Assert.Contains("B" + inUse, r.Message);
            // the moulds' FOR UPDATE locks went with the closed connection
            Assert.Equal(2, Db.Query("SELECT MouldID FROM TP_PC_Mould WHERE MouldID IN (" + free + "," + inUse + ") FOR UPDATE NOWAIT").Rows.Count);

            r = PCModuleLogicDAL.UpdateGroutingLine_AddMould(lineId, code, line.OPTIMESTAMP, Pos(PositionTable(), code + "-2", goods, inUse), user);
            Assert.Equal(-100, r.OtherStatus);
            Assert.Contains("B" + inUse, r.Message);
            Assert.Equal("new", LineRow(user, code)["Remarks"]);
            Assert.Single(Positions(user, lineId).Rows);
            // The acceptable mould in the failed batches stays in status 1.
            Assert.Equal(1, Convert.ToInt32(MouldRow(free)["MouldStatus"]));
        }

        [Fact]
        public void GetGroutingLineFiltersByPartsAndAppliesThePurview()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user);
            string code = "L" + Db.NextId();
            int a = AddNewLine(user, code + "A", Pos(PositionTable(), code + "A1", goods));
            int b = AddNewLine(user, code + "B", Pos(PositionTable(), code + "B1", goods));
            // The third line belongs to another new user and must not appear in this user's
            // searches.
            AddNewLine(Db.NewUser(), code + "C", Pos(PositionTable(), code + "C1", goods));
            // The TP_MST_UserPurview row of type 6 for line b is what Purview = 6 filters by.
            Db.Exec("INSERT INTO TP_MST_UserPurview (UserID, PurviewID, PurviewType) VALUES (" + user.UserID + ", " + b + ", 6)");

            // The code search is not exact: code matches both code+"A" and code+"B".
            Assert.Equal(2, Lines(user, new GroutingLineEntity { GROUTINGLINECODE = code }).Rows.Count);
            DataTable own = Lines(user, new GroutingLineEntity { Purview = 6 });
            Assert.Single(own.Rows);
            Assert.Equal(b, Convert.ToInt32(own.Rows[0]["GroutingLineID"]));
            // GROUTINGLINEIDS takes a comma list; 0 matches no line, so "a,0" gives one row.
            Assert.Single(Lines(user, new GroutingLineEntity { GROUTINGLINEIDS = a + ",0" }).Rows);
            // ValueFlag2 "0" returns nothing here because no line has been stopped.
            Assert.Empty(Lines(user, new GroutingLineEntity { ValueFlag2 = "0" }).Rows);
        }

        [Fact]
        public void GetGroutingLineDetailByMainIdReadsOneLineOrAListWithTheLineStatus()
        {
            SUserInfo user = Db.NewUser();
            int goods = Db.NewGoods(user);
            string code = "L" + Db.NextId();
            int a = AddNewLine(user, code + "A", Pos(Pos(PositionTable(), code + "A1", goods), code + "A2", goods));
            int b = AddNewLine(user, code + "B", Pos(PositionTable(), code + "B1", goods));
            // Setting ValueFlag 0 on A2 hides it, so line a lists only one position.
            Db.Exec("UPDATE TP_PC_GroutingLineDetail SET ValueFlag = 0 WHERE GroutingMouldCode = '" + code + "A2'");
            Db.Exec("INSERT INTO TP_MST_UserPurview (UserID, PurviewID, PurviewType) VALUES (" + user.UserID + ", " + b + ", 6)");

            DataSet one = PCModuleLogic.GetGroutingLineDetailByMainId(a, null, 0, user);
            Assert.Single(one.Tables[0].Rows);
            // Reading by one line id adds a table named TP_PC_GroutingLine holding the line. Each
            // position row repeats the line's OPTimeStamp as LineOPTimeStamp.
            Assert.Equal(one.Tables["TP_PC_GroutingLine"].Rows[0]["OPTimeStamp"], one.Tables[0].Rows[0]["LineOPTimeStamp"]);
            Assert.Equal("正常", one.Tables["TP_PC_GroutingLine"].Rows[0]["GMouldStatusName"]);
            // With id 0 the comma list is used instead: a's one visible position plus b's one
            // gives 2.
            Assert.Equal(2, PCModuleLogic.GetGroutingLineDetailByMainId(0, a + "," + b, 0, user).Tables[0].Rows.Count);
            // Purview 6 limits the positions to lines in the user's purview rows, here only b.
            DataTable mine = PCModuleLogic.GetGroutingLineDetailByMainId(0, null, 6, user).Tables[0];
            Assert.Single(mine.Rows);
            Assert.Equal(code + "B1", mine.Rows[0]["GroutingMouldCode"]);
        }

        [Fact]
        public void GetGroutingLineUserDetailByMainIdListsTheOperatorsWithTheirStaff()
        {
            SUserInfo user = Db.NewUser();
            int op = NewOperator(user);
            // A second staff id, op+100000, is linked to the same user, so the operator has two
            // staff names.
            Db.Exec("INSERT INTO TP_HR_Staff (StaffID, StaffCode, StaffName, AccountID) VALUES (" + (op + 100000) + ", 'T" + op + "', '李" + op + "', " + user.AccountID + ")");
            Db.Exec("INSERT INTO TP_MST_UserStaff (UserID, StaffID) VALUES (" + op + ", " + (op + 100000) + ")");
            string code = "L" + Db.NextId();
            int lineId = AddNewLine(user, code, Pos(PositionTable(), code + "-1", Db.NewGoods(user)), op);

            DataTable ops = PCModuleLogic.GetGroutingLineUserDetailByMainId(lineId).Tables[0];

            Assert.Single(ops.Rows);
            Assert.Equal("O" + op, ops.Rows[0]["usercode"]);
            Assert.Equal("op" + op, ops.Rows[0]["REMARK"]);
            // Staff names are joined with a comma in the order shown, 张 before 李.
            Assert.Equal("张" + op + ",李" + op, ops.Rows[0]["staffnames"]);
            // An id with no line gives null rather than an empty DataSet.
            Assert.Null(PCModuleLogic.GetGroutingLineUserDetailByMainId(lineId + 1000));
        }
    }
}
