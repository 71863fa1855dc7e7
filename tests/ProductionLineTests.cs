/*
 * Integration tests that save production lines through PCModuleLogicDAL against a live database
 * and read them back with PCModuleLogic.GetProductionLineDetail. The helpers build a two-procedure
 * line whose ProcedureList entities receive their ProductionLineID and ProcedureID on save, so
 * later lookups can use those IDs. Tests that save the same line again first copy OPTimeStamp from
 * the stored row. The tests check the return codes: -3 for a line code already used in the
 * account, -7 for a stale timestamp and -10 when the licence count is exceeded. One test sets the
 * static DataManager.LicDataSet and clears it again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic.Tests
{
    /// <summary>产线配置</summary>
    public class ProductionLineTests
    {
        /// <summary>
        /// Builds a table with one int column under the given name; with no ids it is empty but
        /// still has that column, which the save paths receive as an empty list.
        /// </summary>
        private static DataTable Ids(string column, params int[] ids)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(column, typeof(int));
            foreach (int id in ids) dt.Rows.Add(id);
            return dt;
        }

        /// <summary>A procedure at nodeNo with flows to the given nodes, goods and users.</summary>
        private static ProcedureEntity Procedure(int nodeNo, int[] goods, int[] users, params int[] arriveNodes)
        {
            // Both tables start with a DefectID column, and the jobs table gets a second column,
            // so job rows are (defect, job) pairs, as in Rows.Add(5, 9) below.
            DataTable defects = Ids("DefectID"), jobs = Ids("DefectID");
            jobs.Columns.Add("jobsID", typeof(int));
            // NodeType is set to the node number and ModelType to 1; each arrive node becomes one
            // flow with FlowFlag 1, and the kiln table starts empty.
            return new ProcedureEntity
            {
                NodeNo = nodeNo, ProcedureCode = "P" + nodeNo, ProcedureName = "Proc" + nodeNo, ModelType = 1, NodeType = nodeNo,
                ProcedureFlowDetailList = arriveNodes.Select(n => new ProcedureFlowEntity { FlowFlag = 1, ArriveNodeNo = n }).ToList(),
                ProcedureGoodsTable = Ids("goodsID", goods), ProcedureUserTable = Ids("userID", users),
                ProcedureDefectTable = defects, DefectProcedureJobsTable = jobs, ProcedureKilnTable = Ids("kilnID")
            };
        }

        /// <summary>A new line of two procedures, node 1 flowing to node 2, goods and users on node 1.</summary>
        private static ProductionLineEntity NewLine(SUserInfo user, string code)
        {
            // Node 1 gets two freshly created goods, the given user as its worker and a flow to
            // node 2; node 2 has no goods, users or flows. Tests compare against this layout, e.g.
            // 2 goods rows and a single flow.
            return new ProductionLineEntity
            {
                ProductionLineCode = code, ProductionLineName = "Line " + code, FlowXML = "<flow>" + code + "</flow>", Remarks = "r",
                ProcedureList = new List<ProcedureEntity> { Procedure(1, new[] { Db.NewGoods(user), Db.NewGoods(user) }, new[] { user.UserID }, 2), Procedure(2, new int[0], new int[0]) }
            };
        }

        private static DataSet Detail(ProductionLineEntity line)
        {
            // Relies on the ProductionLineID that a save writes back into the entity, so the line
            // must have been saved first.
            return PCModuleLogic.GetProductionLineDetail(line.ProductionLineID);
        }

        private static DataRow LineRow(ProductionLineEntity line)
        {
            // Each call runs a fresh detail query, so the row reflects the database after the
            // latest save.
            return Detail(line).Tables["lineTable"].Rows[0];
        }

        private static int[] Flags(ProductionLineEntity line)
        {
            // Returns ValueFlag in procedureTable row order, which the tests expect to follow node
            // order, e.g. {1, 0, 1} for nodes 1 to 3.
            return Detail(line).Tables["procedureTable"].Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["ValueFlag"])).ToArray();
        }

        [Fact]
        public void SavedLineComesBackWholeFromTheDetail()
        {
            SUserInfo user = Db.NewUser();
            ProductionLineEntity line = NewLine(user, "L" + Db.NextId());
            // Procedure 2 gets defect 5 and job 9 for that defect, to check that the defect and
            // job tables are saved for a procedure with no flows.
            line.ProcedureList[1].ProcedureDefectTable.Rows.Add(5);
            line.ProcedureList[1].DefectProcedureJobsTable.Rows.Add(5, 9);

            Assert.True(PCModuleLogicDAL.SaveProductionLine(line, user) > 0);

            DataSet ds = Detail(line);
            Assert.Equal(line.ProductionLineCode, ds.Tables["lineTable"].Rows[0]["ProductionLineCode"]);
            // FlowXML comes back as a byte array and is decoded as UTF-8 to compare with the
            // string that was saved.
            Assert.Equal(line.FlowXML, Encoding.UTF8.GetString((byte[])ds.Tables["lineTable"].Rows[0]["FlowXML"]));
            DataTable procedures = ds.Tables["procedureTable"];
            Assert.Equal(new object[] { "P1", "P2" }, procedures.Rows.Cast<DataRow>().Select(r => r["ProcedureCode"]).ToArray());
            DataRow flow = ds.Tables["procedureFlowTable"].Rows.Cast<DataRow>().Single();
            // The flow was given as node numbers (1 to 2) but is stored by procedure ID, so both
            // ends must match the IDs written back into the entities.
            Assert.Equal(line.ProcedureList[1].ProcedureID, Convert.ToInt32(flow["ArriveProcedureID"]));
            Assert.Equal(line.ProcedureList[0].ProcedureID, Convert.ToInt32(flow["ProcedureID"]));
            Assert.Equal(2, ds.Tables["procedureGoodsTable"].Rows.Count);
            Assert.Equal(user.UserCode, ds.Tables["procedureUserTable"].Rows[0]["UserCode"]);
            Assert.Equal(5, Convert.ToInt32(ds.Tables["procedureDefectTable"].Rows[0]["DefectID"]));
            Assert.Equal(9, Convert.ToInt32(ds.Tables["defectProcedureJobsTable"].Rows[0]["JobsID"]));
            // The detail set has eight tables: line, procedures, flows, goods, users, defects,
            // defect jobs and kilns.
            Assert.Equal(8, ds.Tables.Count);
        }

        [Fact]
        public void SavingAgainUpdatesTheLineAddsTheNewProcedureAndReplacesTheFlows()
        {
            SUserInfo user = Db.NewUser();
            ProductionLineEntity line = NewLine(user, "L" + Db.NextId());
            PCModuleLogicDAL.SaveProductionLine(line, user);
            // The second save is an update, and it is only accepted with the stored timestamp; the
            // stale-timestamp test below shows that -7 comes back otherwise.
            line.OPTimeStamp = (DateTime)LineRow(line)["OPTimeStamp"];
            line.ProductionLineName = "renamed";
            line.ProcedureList[1].ProcedureFlowDetailList.Add(new ProcedureFlowEntity { FlowFlag = 1, ArriveNodeNo = 3 });
            ProcedureEntity added = Procedure(3, new int[0], new int[0]);
            // The flag marks node 3 as a procedure to insert, while nodes 1 and 2 are updated in
            // place.
            added.EditingAddFlag = true;
            line.ProcedureList.Add(added);

            Assert.True(PCModuleLogicDAL.SaveProductionLine(line, user) > 0);

            DataSet ds = Detail(line);
            Assert.Equal("renamed", ds.Tables["lineTable"].Rows[0]["ProductionLineName"]);
            Assert.Equal(3, ds.Tables["procedureTable"].Rows.Count);
            // Flows are replaced by the list now in the entities: the original 1>2 plus the new
            // 2>3, with no duplicate of 1>2.
            Assert.Equal(new[] { "1>2", "2>3" }, ds.Tables["procedureFlowTable"].Rows.Cast<DataRow>().Select(r => r["NodeNo"] + ">" + r["ArriveNodeNo"]).ToArray());
            // Node 1's goods were not changed, so the update still leaves exactly two goods rows.
            Assert.Equal(2, ds.Tables["procedureGoodsTable"].Rows.Count);
        }

        [Fact]
        public void SaveProductionLine2SavesKilnsAndMarksADeletedProcedure()
        {
            SUserInfo user = Db.NewUser();
            ProductionLineEntity line = NewLine(user, "L" + Db.NextId());
            // One kiln (7) and two barcode copies on procedure 2, which SaveProductionLine2 stores
            // and the detail returns.
            line.ProcedureList[1].ProcedureKilnTable = Ids("kilnID", 7);
            line.ProcedureList[1].BarCodePrintCopies = 2;
            Assert.True(PCModuleLogicDAL.SaveProductionLine2(line, user) > 0);
            DataSet ds = Detail(line);
            Assert.Equal(7, Convert.ToInt32(ds.Tables["procedureKilnTable"].Rows[0]["KilnID"]));
            Assert.Equal(2, Convert.ToInt32(ds.Tables["procedureTable"].Rows[1]["BarCodePrintCopies"]));

            line.OPTimeStamp = (DateTime)ds.Tables["lineTable"].Rows[0]["OPTimeStamp"];
            // ProcedureState 2 makes the save set that procedure's ValueFlag to 0, so Flags gives
            // {1, 0}. Clearing node 1's flows leaves the line with no flow rows.
            line.ProcedureList[1].ProcedureState = 2;
            line.ProcedureList[0].ProcedureFlowDetailList.Clear();
            Assert.True(PCModuleLogicDAL.SaveProductionLine2(line, user) > 0);

            Assert.Equal(new[] { 1, 0 }, Flags(line));
            Assert.Empty(Detail(line).Tables["procedureFlowTable"].Rows);
        }

        [Fact]
        public void SaveProductionLine2KeepsToTheLicencedNumberOfProcedures()
        {
            SUserInfo user = Db.NewUser();
            ProductionLineEntity line = NewLine(user, "L" + Db.NextId());
            // Counts procedures now in force (ValueFlag 1) across the whole table, not only this
            // user's, because the licence limit below is compared against that total.
            int inForce = Convert.ToInt32(Db.Scalar("select count(*) from tp_pc_procedure where valueflag = 1"));
            DataSet lic = new DataSet();
            lic.Tables.Add("Info").Columns.Add("PFNum");
            // The new line adds two procedures, so PFNum = inForce + 1 is too small. For example,
            // with 40 in force, a limit of 41 gives -10 and a limit of 42 lets the save through.
            lic.Tables["Info"].Rows.Add(inForce + 1);
            DataManager.LicDataSet = lic;
            try
            {
                Assert.Equal(-10, PCModuleLogicDAL.SaveProductionLine2(line, user));
                // A rejected save must write nothing, not even the line row.
                Assert.Equal(0, Convert.ToInt32(Db.Scalar("select count(*) from tp_pc_productionline where productionlinecode = '" + line.ProductionLineCode + "'")));
                lic.Tables["Info"].Rows[0]["PFNum"] = inForce + 2;
                Assert.True(PCModuleLogicDAL.SaveProductionLine2(line, user) > 0);
            }
            finally
            {
                // Clears the static licence set so the limit does not carry into other tests.
                DataManager.LicDataSet = null;
            }
        }

        [Fact]
        public void UpdateProductionLineChangesCodeNameAndFlag()
        {
            SUserInfo user = Db.NewUser();
            ProductionLineEntity line = NewLine(user, "L" + Db.NextId());
            PCModuleLogicDAL.SaveProductionLine(line, user);
            line.ProductionLineCode += "b";
            line.ProductionLineName = "other";
            // The first ValueFlags element becomes the line's ValueFlag; 0 here, read back below.
            line.ValueFlags = new object[] { 0 };

            Assert.Equal(1, PCModuleLogicDAL.UpdateProductionLine(line, user));

            DataRow row = LineRow(line);
            Assert.Equal(line.ProductionLineCode, row["ProductionLineCode"]);
            Assert.Equal("other", row["ProductionLineName"]);
            Assert.Equal(0, Convert.ToInt32(row["ValueFlag"]));
        }

        [Fact]
        public void ADuplicateLineCodeInTheAccountGivesMinus3()
        {
            // A second user is used to show that the duplicate check is per account: the same code
            // is accepted for another user.
            SUserInfo user = Db.NewUser(), other = Db.NewUser();
            string code = "L" + Db.NextId();
            ProductionLineEntity first = NewLine(user, code), second = NewLine(user, code + "b");
            PCModuleLogicDAL.SaveProductionLine(first, user);
            PCModuleLogicDAL.SaveProductionLine(second, user);

            Assert.Equal(-3, PCModuleLogicDAL.SaveProductionLine(NewLine(user, code), user));
            Assert.Equal(-3, PCModuleLogicDAL.SaveProductionLine2(NewLine(user, code), user));
            second.ProductionLineCode = code;
            second.ValueFlags = new object[] { 1 };
            // Renaming an existing line to a code that another line of the same account already
            // uses is also refused with -3.
            Assert.Equal(-3, PCModuleLogicDAL.UpdateProductionLine(second, user));
            // The timestamp is refreshed, so the next -3 comes from the code check and not the -7
            // timestamp check.
            second.OPTimeStamp = (DateTime)LineRow(second)["OPTimeStamp"];
            Assert.Equal(-3, PCModuleLogicDAL.SaveProductionLine(second, user));
            Assert.True(PCModuleLogicDAL.SaveProductionLine(NewLine(other, code), other) > 0);
        }

        [Fact]
        public void AStaleTimeStampGivesMinus7()
        {
            SUserInfo user = Db.NewUser();
            ProductionLineEntity line = NewLine(user, "L" + Db.NextId());
            PCModuleLogicDAL.SaveProductionLine(line, user);
            DataSet ds = Detail(line);
            line.OPTimeStamp = (DateTime)ds.Tables["lineTable"].Rows[0]["OPTimeStamp"];
            ProcedureEntity procedure = line.ProcedureList[0];
            procedure.ProductionLineID = line.ProductionLineID;
            procedure.OPTimeStamp = (DateTime)ds.Tables["procedureTable"].Rows[0]["OPTimeStamp"];
            Assert.True(PCModuleLogicDAL.SaveProcedureInfo(procedure, user) > 0);
            // After these two successful saves, the timestamps held in line and procedure no
            // longer match the stored rows.
            Assert.True(PCModuleLogicDAL.SaveProductionLine(line, user) > 0);

            line.ProductionLineName = "late";
            procedure.ProcedureName = "late";
            Assert.Equal(-7, PCModuleLogicDAL.SaveProductionLine(line, user));
            Assert.Equal(-7, PCModuleLogicDAL.SaveProductionLine2(line, user));
            Assert.Equal(-7, PCModuleLogicDAL.SaveProcedureInfo(procedure, user));
            // None of the three rejected saves may have written the name "late" to a procedure or
            // a line.
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("select count(*) from tp_pc_procedure where procedurename = 'late' or productionlineid in (select productionlineid from tp_pc_productionline where productionlinename = 'late')")));
        }

        [Fact]
        public void StoppingThenEnablingALineRestoresEachProceduresOwnFlag()
        {
            SUserInfo user = Db.NewUser();
            ProductionLineEntity line = NewLine(user, "L" + Db.NextId());
            line.ProcedureList.Add(Procedure(3, new int[0], new int[0]));
            PCModuleLogicDAL.SaveProductionLine(line, user);
            // Direct SQL takes procedure 2 out of force without going through the DAL, so its own
            // flag differs from the line's.
            Db.Exec("UPDATE TP_PC_Procedure SET ValueFlag = 0 WHERE ProcedureID = " + line.ProcedureList[1].ProcedureID);

            // Stopping (flag 0) returns 4 here and turns the line and all three procedures off,
            // including the one that was already 0.
            Assert.Equal(4, PCModuleLogicDAL.StopProductionLine(line.ProductionLineID, 0, user));
            Assert.Equal(0, Convert.ToInt32(LineRow(line)["ValueFlag"]));
            Assert.Equal(new[] { 0, 0, 0 }, Flags(line));

            PCModuleLogicDAL.StopProductionLine(line.ProductionLineID, 1, user);
            Assert.Equal(1, Convert.ToInt32(LineRow(line)["ValueFlag"]));
            // Enabling brings back each procedure's earlier flag, so procedure 2 stays at 0
            // instead of being turned on with the rest.
            Assert.Equal(new[] { 1, 0, 1 }, Flags(line));
        }

        [Fact]
        public void SaveProcedureInfoUpdatesTheProcedureAndReplacesItsGoodsAndUsers()
        {
            SUserInfo user = Db.NewUser(), worker = Db.NewUser();
            ProductionLineEntity line = NewLine(user, "L" + Db.NextId());
            PCModuleLogicDAL.SaveProductionLine(line, user);
            ProcedureEntity procedure = line.ProcedureList[0];
            procedure.ProductionLineID = line.ProductionLineID;
            // SaveProcedureInfo checks this timestamp, so it is read from the stored procedure row
            // first.
            procedure.OPTimeStamp = (DateTime)Detail(line).Tables["procedureTable"].Rows[0]["OPTimeStamp"];
            int goods = Db.NewGoods(user);
            procedure.ProcedureName = "glazing";
            procedure.ProcedureGoodsTable = Ids("goodsID", goods);
            procedure.ProcedureUserTable = Ids("userID", worker.UserID, user.UserID);

            // Returns 7 for this case, with one goods row and two user rows replacing the old two
            // goods and one user.
            Assert.Equal(7, PCModuleLogicDAL.SaveProcedureInfo(procedure, user));

            DataSet ds = Detail(line);
            Assert.Equal("glazing", ds.Tables["procedureTable"].Rows[0]["ProcedureName"]);
            Assert.Equal(goods, Convert.ToInt32(ds.Tables["procedureGoodsTable"].Rows.Cast<DataRow>().Single()["GoodsID"]));
            Assert.Equal(2, ds.Tables["procedureUserTable"].Rows.Count);
            // Only goods and users are replaced; the procedure's existing flow to node 2 is left
            // as it was.
            Assert.Single(ds.Tables["procedureFlowTable"].Rows);
        }

        [Fact]
        public void SearchFindsTheAccountsLinesByCodeAndFlagWithTheirProcedures()
        {
            SUserInfo user = Db.NewUser(), other = Db.NewUser();
            ProductionLineEntity a = NewLine(user, "A" + Db.NextId()), b = NewLine(user, "B" + Db.NextId());
            PCModuleLogicDAL.SaveProductionLine(a, user);
            PCModuleLogicDAL.SaveProductionLine(b, user);
            // A line with the same code under another user must not show up in this user's
            // searches.
            PCModuleLogicDAL.SaveProductionLine(NewLine(other, a.ProductionLineCode), other);
            PCModuleLogicDAL.StopProductionLine(b.ProductionLineID, 0, user);

            DataSet all = PCModuleLogic.SearchProductionLine(new ProductionLineEntity(), user);
            // An empty filter returns both of the user's lines, stopped or not, and table 1 holds
            // their procedures, 2 per line, making 4.
            Assert.Equal(2, all.Tables[0].Rows.Count);
            Assert.Equal(4, all.Tables[1].Rows.Count);

            // ValueFlags {1} keeps only lines in force, so the stopped line b and its procedures
            // drop out.
            DataSet inForce = PCModuleLogic.SearchProductionLine(new ProductionLineEntity { ValueFlags = new object[] { 1 } }, user);
            Assert.Equal(a.ProductionLineCode, inForce.Tables[0].Rows.Cast<DataRow>().Single()["ProductionLineCode"]);
            Assert.Equal(a.ProductionLineID, Convert.ToInt32(inForce.Tables[1].Rows[0]["ProductionLineID"]));
            Assert.Equal(2, inForce.Tables[1].Rows.Count);

            // The code filter narrows to b, and flags {0, 1} let the stopped line through.
            DataSet byCode = PCModuleLogic.SearchProductionLine(new ProductionLineEntity { ProductionLineCode = b.ProductionLineCode, ValueFlags = new object[] { 0, 1 } }, user);
            Assert.Equal(b.ProductionLineID, Convert.ToInt32(byCode.Tables[0].Rows.Cast<DataRow>().Single()["ProductionLineID"]));
        }

        [Fact]
        public void GetAllowDeleteIsTrueOnlyForAProcedureInProduction()
        {
            SUserInfo user = Db.NewUser();
            ProductionLineEntity line = NewLine(user, "L" + Db.NextId());
            PCModuleLogicDAL.SaveProductionLine(line, user);
            // A TP_PM_InProduction row whose FlowProcedureID is procedure 1 makes GetAllowDelete
            // true for that procedure; procedure 2 has no such row and gives false.
            Db.Exec("INSERT INTO TP_PM_InProduction (FlowProcedureID) VALUES (" + line.ProcedureList[0].ProcedureID + ")");

            Assert.True(PCModuleLogic.GetAllowDelete(line.ProcedureList[0].ProcedureID));
            Assert.False(PCModuleLogic.GetAllowDelete(line.ProcedureList[1].ProcedureID));
        }
    }
}
