/*
 * Saves a production line together with its procedures and each procedure's child records, and
 * switches a line and its procedures between active and inactive. Each method runs all its
 * statements in one Oracle transaction created through ClsDbFactory, and on any exception rolls
 * back and rethrows. SaveProductionLine either inserts a new line or updates an existing one. The
 * update path first checks a timestamp and that the line code is unique, then clears and rewrites
 * the flow, goods, user, defect and defect-job rows from the entity. StopProductionLine sets
 * valueflag on the line and its procedures and keeps each procedure's previous flag in
 * valueflagback so the reverse call can restore it. Both methods return a summed affected-row
 * count, and SaveProductionLine can instead return -3, -7 or 0 for rejected input.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using OracleDataAccessClient = Oracle.DataAccess.Client;

using Brisalin.LANLEVO.PRD.Basics.DataAccess;

using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;


namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// 保存ProductionLine
        /// </summary>
        /// <param name="productionLine"></param>
        /// <returns></returns>
        public static int SaveProductionLine(ProductionLineEntity productionLine, SUserInfo sUserInfo)
        {
            // Running total of the rows reported by each ExecuteNonQuery in this call. For
            // example, a new line with two procedures and no child rows ends at 1 + 2 = 3.
            int retVal = 0;

            // One transaction covers every statement below, so a failure anywhere rolls back the
            // line, its procedures and their child rows together.
            IDBTransaction db = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

            string cmdText;
            OracleDataAccessClient.OracleParameter[] parameters;
            string tmpStr;
            try
            {
                // A ProductionLineID of 0 marks an entity that is not yet stored. Any other value
                // is taken as the key of an existing row to update.
                if (productionLine.ProductionLineID == 0)
                {
                    // Line codes are unique per account: any existing row with this code under the
                    // caller's AccountID blocks the insert.
                    cmdText = @" SELECT ProductionLineID  FROM TP_PC_ProductionLine  WHERE  AccountID=:accountID  AND ProductionLineCode=:productionLineCode";
                    parameters = new OracleDataAccessClient.OracleParameter[] { 
                       new OracleDataAccessClient.OracleParameter(":accountID", sUserInfo.AccountID) ,
                       new OracleDataAccessClient.OracleParameter(":productionLineCode", productionLine.ProductionLineCode)
                    };
                    tmpStr = db.GetSqlResultToStr(cmdText, parameters);
                    // A null or empty result string is treated as no match. Any returned ID means
                    // the code is taken.
                    if (!string.IsNullOrEmpty(tmpStr))
                    {
                        // -3 tells the caller the code is already used in this account. Only a
                        // SELECT has run at this point.
                        return -3;
                    }

                    // The new key is drawn from the sequence before the insert and written back
                    // onto the entity, because the procedure inserts and every child insert below
                    // read productionLine.ProductionLineID.
                    cmdText = "SELECT SEQ_PC_PRODUCTIONLINE_ID.nextval FROM dual";
                    // int.Parse throws if the sequence result is not a number, and the catch below
                    // then rolls back.
                    productionLine.ProductionLineID = int.Parse(db.GetSqlResultToStr(cmdText, null));

                    // FlowXML is stored as its UTF-8 bytes, so it must not be null.
                    // Encoding.GetBytes throws on a null string, which sends the whole save to the
                    // rollback.
                    cmdText = "INSERT INTO TP_PC_ProductionLine (ProductionLineID,ProductionLineCode,ProductionLineName,FlowXML,Remarks,AccountID,CreateUserID,UpdateUserID) VALUES(:ProductionLineID,:productionLineCode,:productionLineName,:flowXML,:remarks,:accountID,:createUserID,:updateUserID)";
                    parameters = new OracleDataAccessClient.OracleParameter[] { 
                        new OracleDataAccessClient.OracleParameter(":ProductionLineID", productionLine.ProductionLineID),
                        new OracleDataAccessClient.OracleParameter(":productionLineCode", productionLine.ProductionLineCode),
                        new OracleDataAccessClient.OracleParameter(":productionLineName", productionLine.ProductionLineName),
                        new OracleDataAccessClient.OracleParameter(":flowXML", System.Text.Encoding.UTF8.GetBytes(productionLine.FlowXML)),
                        new OracleDataAccessClient.OracleParameter(":remarks", productionLine.Remarks),
                        new OracleDataAccessClient.OracleParameter(":accountID", sUserInfo.AccountID),
                        new OracleDataAccessClient.OracleParameter(":createUserID", sUserInfo.UserID),
                        new OracleDataAccessClient.OracleParameter(":updateUserID", sUserInfo.UserID)
                    };
                    // The same conversion runs before each insert or update of a procedure, so
                    // blank text fields on the entities are written as NULL.
                    foreach (OracleDataAccessClient.OracleParameter p in parameters)
                    {
                        // A null value or an empty string becomes DBNull. A numeric 0 formats as
                        // "0" and is kept, so Remarks "" is stored as NULL while a zero flag is
                        // stored as 0.
                        if (p.Value + "" == "") p.Value = DBNull.Value;
                    }
                    // Inserting the line row adds 1 to retVal.
                    retVal += db.ExecuteNonQuery(cmdText, parameters);

                    //*** 保存工序信息begin
                    foreach (ProcedureEntity procedure in productionLine.ProcedureList)
                    {
                        // Every procedure of a new line is inserted, each with a fresh ID from its
                        // own sequence. The ID is written back onto the entity because the flow,
                        // goods, user and defect inserts after this branch read
                        // procedure.ProcedureID.
                        cmdText = "SELECT SEQ_PC_PROCEDURE_PROCEDUREID.Nextval FROM dual";
                        procedure.ProcedureID = int.Parse(db.GetSqlResultToStr(cmdText, null));

                        // The procedure row carries both its own ID and the line's new ID, plus
                        // the account and the current user as creator and updater.
                        cmdText = "INSERT INTO TP_PC_Procedure (ProcedureID,NodeNo,ProductionLineID,ProcedureCode,ProcedureName,ProcedureModel,ModelType,NodeType,MustFlag,CollectType,PieceType,IsSpecialRework,IsSemireWork,OrganizationID,Remarks,AccountID,CreateUserID,UpdateUserID) VALUES(:procedureID,:nodeNo,:productionLineID,:procedureCode,:procedureName,:procedureModel,:ModelType,:NodeType,:mustFlag,:collectType,:pieceType,:isSpecialRework,:IsSemireWork,:organizationID,:remarks,:accountID,:createUserID,:updateUserID)";
                        parameters = new OracleDataAccessClient.OracleParameter[] { 
                            new OracleDataAccessClient.OracleParameter(":procedureID", procedure.ProcedureID),
                            new OracleDataAccessClient.OracleParameter(":nodeNo", procedure.NodeNo),
                            new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID),
                            new OracleDataAccessClient.OracleParameter(":procedureCode", procedure.ProcedureCode),
                            new OracleDataAccessClient.OracleParameter(":procedureName", procedure.ProcedureName),
                            new OracleDataAccessClient.OracleParameter(":procedureModel", procedure.ProcedureModel),
                            new OracleDataAccessClient.OracleParameter(":ModelType", procedure.ModelType),
                            new OracleDataAccessClient.OracleParameter(":NodeType", procedure.NodeType),
                            new OracleDataAccessClient.OracleParameter(":mustFlag", procedure.MustFlag),
                            new OracleDataAccessClient.OracleParameter(":collectType", procedure.CollectType),
                            new OracleDataAccessClient.OracleParameter(":pieceType", procedure.PieceType),
                            new OracleDataAccessClient.OracleParameter(":isSpecialRework", procedure.IsSpecialRework),
                            new OracleDataAccessClient.OracleParameter(":IsSemireWork", procedure.IsSemireWork),
                            new OracleDataAccessClient.OracleParameter(":organizationID", procedure.OrganizationID),
                            new OracleDataAccessClient.OracleParameter(":remarks", procedure.Remarks),
                            new OracleDataAccessClient.OracleParameter(":accountID", sUserInfo.AccountID),
                            new OracleDataAccessClient.OracleParameter(":createUserID", sUserInfo.UserID),
                            new OracleDataAccessClient.OracleParameter(":updateUserID", sUserInfo.UserID)
                        };
                        foreach (OracleDataAccessClient.OracleParameter p in parameters)
                        {
                            if (p.Value + "" == "") p.Value = DBNull.Value;
                        }
                        // Adds 1 per inserted procedure to retVal.
                        retVal += db.ExecuteNonQuery(cmdText, parameters);
                    }
                    //*** 保存工序信息end
                }
                else
                {
                    // This is an optimistic concurrency check. The row is found only if its
                    // OPTimeStamp still equals the value the caller loaded, bound here as an
                    // Oracle TIMESTAMP.
                    cmdText = @"SELECT OPTimeStamp FROM TP_PC_ProductionLine WHERE ProductionLineID = " + productionLine.ProductionLineID + " and OPTimeStamp = :OPTimeStamp";
                    parameters = new OracleDataAccessClient.OracleParameter[] { 
                       new OracleDataAccessClient.OracleParameter(":OPTimeStamp", OracleDataAccessClient.OracleDbType.TimeStamp, productionLine.OPTimeStamp, ParameterDirection.Input)
                    };
                    // The result is read as a DataSet so that a zero row count can be told apart
                    // from a match.
                    DataSet vDs = db.GetSqlResultToDs(cmdText, parameters);

                    // An empty table means the line was changed since the caller read it, or no
                    // longer exists. In that case -7 is returned after the connection is committed
                    // and closed, and nothing has been written.
                    if (vDs != null && vDs.Tables[0].Rows.Count == 0)
                    {
                        db.Commit();
                        db.Disconnect();
                        return -7;
                    }

                    // This applies the same per-account code rule as for a new line, but excludes
                    // the line's own row so that keeping the current code is allowed.
                    cmdText = @" SELECT ProductionLineID  FROM TP_PC_ProductionLine  WHERE  AccountID=:accountID  AND ProductionLineCode=:productionLineCode AND ProductionLineID <> :productionLineID";
                    parameters = new OracleDataAccessClient.OracleParameter[] { 
                       new OracleDataAccessClient.OracleParameter(":accountID", sUserInfo.AccountID) ,
                       new OracleDataAccessClient.OracleParameter(":productionLineCode", productionLine.ProductionLineCode),
                       new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID)
                    };
                    tmpStr = db.GetSqlResultToStr(cmdText, parameters);
                    // -3 again means another line of the same account already uses this code.
                    if (!string.IsNullOrEmpty(tmpStr))
                    {
                        return -3;
                    }

                    //*** 更新生产线信息begin
                    cmdText = @"UPDATE TP_PC_ProductionLine SET ProductionLineName=:productionLineName,FlowXML=:flowXML,Remarks=:remarks,UpdateTime=sysdate, UpdateUserID=:updateUserID  WHERE ProductionLineID=:productionLineID";
                    // Only the name, flow XML, remarks and update audit fields change.
                    // ProductionLineCode, AccountID and the creator stay as first saved, and
                    // UpdateTime is taken from the database clock.
                    parameters = new OracleDataAccessClient.OracleParameter[] { 
                       new OracleDataAccessClient.OracleParameter(":productionLineName", productionLine.ProductionLineName),
                       new OracleDataAccessClient.OracleParameter(":flowXML", OracleDataAccessClient.OracleDbType.Blob,System.Text.Encoding.UTF8.GetBytes( productionLine.FlowXML),ParameterDirection.Input),
                       new OracleDataAccessClient.OracleParameter(":remarks", productionLine.Remarks),
                       new OracleDataAccessClient.OracleParameter(":updateUserID", OracleDataAccessClient.OracleDbType.Int32, sUserInfo.UserID, ParameterDirection.Input),
                       new OracleDataAccessClient.OracleParameter(":productionLineID", OracleDataAccessClient.OracleDbType.Int32, productionLine.ProductionLineID, ParameterDirection.Input)
                    };
                    // Adds the number of line rows updated, 1 when the ID exists.
                    retVal += db.ExecuteNonQuery(cmdText, parameters);
                    //*** 更新生产线信息end

                    //*** 更新工序信息begin
                    foreach (ProcedureEntity procedure in productionLine.ProcedureList)
                    {
                        // EditingAddFlag separates procedures added during this edit, which get a
                        // new sequence ID and an insert, from existing ones, which are updated in
                        // place.
                        if (procedure.EditingAddFlag)
                        {
                            // New procedures get their ID written back onto the entity for the
                            // same reason as in the insert branch: the child inserts after this
                            // branch read it.
                            cmdText = "SELECT SEQ_PC_PROCEDURE_PROCEDUREID.Nextval FROM dual";
                            procedure.ProcedureID = int.Parse(db.GetSqlResultToStr(cmdText, null));

                            cmdText = "INSERT INTO TP_PC_Procedure (ProcedureID,NodeNo,ProductionLineID,ProcedureCode,ProcedureName,ProcedureModel,ModelType,NodeType,MustFlag,CollectType,PieceType,IsSpecialRework,IsSemireWork,OrganizationID,Remarks,AccountID,CreateUserID,UpdateUserID) VALUES(:procedureID,:nodeNo,:productionLineID,:procedureCode,:procedureName,:procedureModel,:ModelType,:NodeType,:mustFlag,:collectType,:pieceType,:isSpecialRework,:isSemireWork,:organizationID,:remarks,:accountID,:createUserID,:updateUserID)";
                            parameters = new OracleDataAccessClient.OracleParameter[] { 
                                new OracleDataAccessClient.OracleParameter(":procedureID", procedure.ProcedureID),
                                new OracleDataAccessClient.OracleParameter(":nodeNo", procedure.NodeNo),
                                new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID),
                                new OracleDataAccessClient.OracleParameter(":procedureCode", procedure.ProcedureCode),
                                new OracleDataAccessClient.OracleParameter(":procedureName", procedure.ProcedureName),
                                new OracleDataAccessClient.OracleParameter(":procedureModel", procedure.ProcedureModel),
                                new OracleDataAccessClient.OracleParameter(":ModelType", procedure.ModelType),
                                new OracleDataAccessClient.OracleParameter(":NodeType", procedure.NodeType),
                                new OracleDataAccessClient.OracleParameter(":mustFlag", procedure.MustFlag),
                                new OracleDataAccessClient.OracleParameter(":collectType", procedure.CollectType),
                                new OracleDataAccessClient.OracleParameter(":pieceType", procedure.PieceType),
                                new OracleDataAccessClient.OracleParameter(":isSpecialRework", procedure.IsSpecialRework),
                                new OracleDataAccessClient.OracleParameter(":isSemireWork", procedure.IsSemireWork),
                                new OracleDataAccessClient.OracleParameter(":organizationID", procedure.OrganizationID),
                                new OracleDataAccessClient.OracleParameter(":remarks", procedure.Remarks),
                                new OracleDataAccessClient.OracleParameter(":accountID", sUserInfo.AccountID),
                                new OracleDataAccessClient.OracleParameter(":createUserID", sUserInfo.UserID),
                                new OracleDataAccessClient.OracleParameter(":updateUserID", sUserInfo.UserID)
                            };
                        }
                        else
                        {
                            //------2012-07-12 凌晨 修复 ：修改工序的时候 会报错 ORA-00001: 违反唯一约束条件 因为原来是ProcedureID 现在改成NodeNo
                            cmdText = @"UPDATE TP_PC_Procedure SET  ProcedureName=:procedureName, ProcedureCode=:ProcedureCode, ModelType=:modelType, MustFlag=:mustFlag, CollectType=:collectType, OrganizationID=:organizationID, NodeType=:nodeType, PieceType=:pieceType, IsSpecialRework=:isSpecialRework, IsSemireWork=:isSemireWork, NodeNo=:nodeNo, Remarks=:remarks, updateUserID=:updateUserID, UpdateTime=sysdate WHERE NodeNo=:nodeNo  AND ProductionLineID=:productionLineID";
                            // Existing procedures are matched by NodeNo within this line, not by
                            // ProcedureID, so NodeNo must be unique inside a line. ProcedureID is
                            // not changed by the update, and the entity must already carry the
                            // stored ID, since the child inserts below use it.
                            parameters = new OracleDataAccessClient.OracleParameter[] { 
                                
                                new OracleDataAccessClient.OracleParameter(":nodeNo", procedure.NodeNo),
                                new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID),
                                new OracleDataAccessClient.OracleParameter(":procedureName", procedure.ProcedureName),
                                new OracleDataAccessClient.OracleParameter(":ProcedureCode", procedure.ProcedureCode),
                                new OracleDataAccessClient.OracleParameter(":modelType", procedure.ModelType),
                                new OracleDataAccessClient.OracleParameter(":mustFlag", procedure.MustFlag),
                                new OracleDataAccessClient.OracleParameter(":collectType", procedure.CollectType),
                                new OracleDataAccessClient.OracleParameter(":organizationID", procedure.OrganizationID),
                                new OracleDataAccessClient.OracleParameter(":nodeType", procedure.NodeType),
                                new OracleDataAccessClient.OracleParameter(":pieceType", procedure.PieceType),
                                new OracleDataAccessClient.OracleParameter(":isSpecialRework", procedure.IsSpecialRework),
                                new OracleDataAccessClient.OracleParameter(":isSemireWork", procedure.IsSemireWork),
                                new OracleDataAccessClient.OracleParameter(":nodeNo", procedure.NodeNo),
                                new OracleDataAccessClient.OracleParameter(":remarks", procedure.Remarks),
                                new OracleDataAccessClient.OracleParameter(":updateUserID", sUserInfo.UserID)
                            };
                        }
                        // Both branches share this NULL conversion and the execution, whichever
                        // statement and parameters were chosen above.
                        foreach (OracleDataAccessClient.OracleParameter p in parameters)
                        {
                            if (p.Value + "" == "") p.Value = DBNull.Value;
                        }
                        // Each insert or update adds its affected rows. An update whose NodeNo
                        // matches nothing adds 0 and raises no error.
                        retVal += db.ExecuteNonQuery(cmdText, parameters);
                    }

                    // All child records of the line are cleared so that the loop after this branch
                    // can rewrite them from the entity. Without this step, re-saving would
                    // duplicate every flow, goods, user, defect and defect-job row. Procedure rows
                    // themselves are only inserted or updated here, never deleted.
                    cmdText = "DELETE TP_PC_ProcedureFlow WHERE ProductionLineID=:productionLineID";
                    parameters = new OracleDataAccessClient.OracleParameter[] { 
                        new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID)
                    };
                    retVal += db.ExecuteNonQuery(cmdText, parameters);
                    cmdText = "DELETE TP_PC_ProcedureGoods WHERE ProductionLineID=:productionLineID";
                    // The same one-parameter array serves all five deletes, since each statement
                    // filters only on :productionLineID.
                    retVal += db.ExecuteNonQuery(cmdText, parameters);
                    cmdText = "DELETE TP_PC_ProcedureUser WHERE ProductionLineID=:productionLineID";
                    retVal += db.ExecuteNonQuery(cmdText, parameters);
                    cmdText = "DELETE TP_PC_ProcedureDefect WHERE ProductionLineID=:productionLineID";
                    retVal += db.ExecuteNonQuery(cmdText, parameters);
                    cmdText = "DELETE TP_PC_DefectProcedureJobs WHERE ProductionLineID=:productionLineID";
                    retVal += db.ExecuteNonQuery(cmdText, parameters);

                    //*** 更新工序信息end
                }


                //*** 更新关于生产线 工序内容

                foreach (ProcedureEntity procedure in productionLine.ProcedureList)
                {

                    //*** 保存工序工艺顺序关系begin
                    if (procedure.ProcedureFlowDetailList != null)
                    {
                        // This loop runs for both new and edited lines, and only after every
                        // procedure has its ProcedureID, because a flow can point to a procedure
                        // that appears later in the list.
                        foreach (ProcedureFlowEntity flowDetail in procedure.ProcedureFlowDetailList)
                        {
                            // The target procedure is looked up by NodeNo among the entity's own
                            // procedures. SingleOrDefault throws if two procedures share that
                            // NodeNo, which rolls the save back. For example, a flow with
                            // ArriveNodeNo 3 takes the ProcedureID of the procedure whose NodeNo
                            // is 3.
                            ProcedureEntity arrProcedure = productionLine.ProcedureList.Where(p => p.NodeNo == flowDetail.ArriveNodeNo).SingleOrDefault();
                            if (arrProcedure == null)
                            {
                                // A flow pointing at a NodeNo that has no procedure makes the
                                // method return 0 instead of a row count.
                                return 0;
                            }
                            // The resolved ID is also written back onto the flow entity, so the
                            // caller sees it after the call.
                            flowDetail.ArriveProcedureID = arrProcedure.ProcedureID;

                            cmdText = "INSERT INTO TP_PC_ProcedureFlow (ProductionLineID,ProcedureID,NodeNo,FlowFlag,ArriveProcedureID,ArriveNodeNo) VALUES(:productionLineID,:procedureID,:nodeNo,:flowFlag,:arriveProcedureID,:arriveNodeNo)";
                            parameters = new OracleDataAccessClient.OracleParameter[] { 
                                new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID),
                                new OracleDataAccessClient.OracleParameter(":procedureID", procedure.ProcedureID),
                                new OracleDataAccessClient.OracleParameter(":nodeNo", procedure.NodeNo),
                                new OracleDataAccessClient.OracleParameter(":flowFlag", flowDetail.FlowFlag),
                                new OracleDataAccessClient.OracleParameter(":arriveProcedureID", flowDetail.ArriveProcedureID),
                                new OracleDataAccessClient.OracleParameter(":arriveNodeNo", flowDetail.ArriveNodeNo)
                            };
                            // Each flow row stores both ID and NodeNo for its source and its
                            // target procedure.
                            retVal += db.ExecuteNonQuery(cmdText, parameters);
                        }
                    }
                    //*** 保存工序工艺顺序关系end

                    //*** 保存工序物料信息begin
                    foreach (DataRow goodsRow in procedure.ProcedureGoodsTable.Rows)
                    {
                        // Adds one TP_PC_ProcedureGoods row for each row of ProcedureGoodsTable,
                        // taking the goodsID column of that row and binding it as Int32.
                        cmdText = "INSERT INTO TP_PC_ProcedureGoods (ProductionLineID,ProcedureID,NodeNo,GOODSID,CreateUserID) VALUES(:productionLineID,:procedureID,:nodeNo,:goodsID,:createUserID)";
                        parameters = new OracleDataAccessClient.OracleParameter[] { 
                            new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID),
                            new OracleDataAccessClient.OracleParameter(":procedureID", procedure.ProcedureID),
                            new OracleDataAccessClient.OracleParameter(":nodeNo", procedure.NodeNo),
                            new OracleDataAccessClient.OracleParameter(":goodsID", OracleDataAccessClient.OracleDbType.Int32, goodsRow["goodsID"], ParameterDirection.Input),
                            new OracleDataAccessClient.OracleParameter(":createUserID", sUserInfo.UserID)
                        };

                        // Adds 1 per goods row inserted.
                        retVal += db.ExecuteNonQuery(cmdText, parameters);
                    }
                    //*** 保存工序物料信息end

                    //*** 保存工序人员信息begin
                    foreach (DataRow userRow in procedure.ProcedureUserTable.Rows)
                    {
                        // Adds one TP_PC_ProcedureUser row for each row of ProcedureUserTable,
                        // using its userID column bound as Int32.
                        cmdText = "INSERT INTO TP_PC_ProcedureUser (ProductionLineID,ProcedureID,NodeNo,UserID,CreateUserID) VALUES(:productionLineID,:procedureID,:nodeNo,:userID,:createUserID)";
                        parameters = new OracleDataAccessClient.OracleParameter[] { 
                            new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID),
                            new OracleDataAccessClient.OracleParameter(":procedureID", procedure.ProcedureID),
                            new OracleDataAccessClient.OracleParameter(":nodeNo", procedure.NodeNo),
                            new OracleDataAccessClient.OracleParameter(":userID", OracleDataAccessClient.OracleDbType.Int32, userRow["userID"], ParameterDirection.Input),
                            new OracleDataAccessClient.OracleParameter(":createUserID", sUserInfo.UserID)
                        };

                        // Adds 1 per user row inserted.
                        retVal += db.ExecuteNonQuery(cmdText, parameters);
                    }
                    //*** 保存工序人员信息end

                    //*** 保存工序不良信息begin
                    foreach (DataRow defectRow in procedure.ProcedureDefectTable.Rows)
                    {
                        // Rows whose DefectID is DBNull are skipped rather than inserted.
                        if ((defectRow["DefectID"] == DBNull.Value)) continue;
                        cmdText = "INSERT INTO TP_PC_ProcedureDefect (ProductionLineID,ProcedureID,NodeNo,DefectID,CreateUserID) VALUES(:productionLineID,:procedureID,:nodeNo,:defectID,:createUserID)";
                        parameters = new OracleDataAccessClient.OracleParameter[] { 
                            new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID),
                            new OracleDataAccessClient.OracleParameter(":procedureID", procedure.ProcedureID),
                            new OracleDataAccessClient.OracleParameter(":nodeNo", procedure.NodeNo),
                            new OracleDataAccessClient.OracleParameter(":defectID", OracleDataAccessClient.OracleDbType.Int32, defectRow["DefectID"], ParameterDirection.Input),
                            new OracleDataAccessClient.OracleParameter(":createUserID", sUserInfo.UserID)
                        };

                        // Adds 1 per defect row inserted.
                        retVal += db.ExecuteNonQuery(cmdText, parameters);
                    }
                    //*** 保存工序不良信息end

                    //*** 保存不良处理工序信息begin
                    //**********这里逻辑又多类判断   添加：如果没有defect是不添加defectjob信息

                    foreach (DataRow defectJobRow in procedure.DefectProcedureJobsTable.Rows)
                    {
                        // A defect-job pair is written only when both DefectID and jobsID are
                        // present. A row missing either one is skipped.
                        if (defectJobRow["DefectID"] == DBNull.Value || defectJobRow["jobsID"] == DBNull.Value) continue;
                        cmdText = "INSERT INTO TP_PC_DefectProcedureJobs (ProductionLineID,ProcedureID,NodeNo,DefectID,JobsID,CreateUserID) VALUES(:productionLineID,:procedureID,:nodeNo,:DefectID,:jobsID,:createUserID)";
                        parameters = new OracleDataAccessClient.OracleParameter[] { 
                            new OracleDataAccessClient.OracleParameter(":productionLineID", productionLine.ProductionLineID),
                            new OracleDataAccessClient.OracleParameter(":procedureID", procedure.ProcedureID),
                            new OracleDataAccessClient.OracleParameter(":nodeNo", procedure.NodeNo),
                            new OracleDataAccessClient.OracleParameter(":DefectID", OracleDataAccessClient.OracleDbType.Int32, defectJobRow["DefectID"], ParameterDirection.Input),
                            new OracleDataAccessClient.OracleParameter(":jobsID", OracleDataAccessClient.OracleDbType.Int32, defectJobRow["jobsID"], ParameterDirection.Input),
                            new OracleDataAccessClient.OracleParameter(":createUserID", sUserInfo.UserID)
                        };

                        // Adds 1 per defect-job row inserted.
                        retVal += db.ExecuteNonQuery(cmdText, parameters);
                    }
                    //*** 保存不良处理工序信息end

                }


                // Reached only when no early return occurred, so the line, every procedure and all
                // child rows are committed together.
                db.Commit();
            }
            catch (Exception ex)
            {
                // Any exception, including parse errors, the SingleOrDefault failure or a
                // constraint violation, undoes every statement of this call before it is passed on
                // to the caller.
                db.Rollback();


                throw ex;
            }
            finally
            {
                // A finally block runs on every exit, including the early returns, and closes the
                // connection if it is still open.
                if (db.ConnState == ConnectionState.Open) db.Disconnect();
            }
            // On a successful save the result is the total of affected rows, never the new ID.
            // Callers read the ID from productionLine.ProductionLineID, which this method sets for
            // new lines.
            return retVal;
        }

        /// <summary>
        /// Deactivates (flag 0) or reactivates (any other flag) a line and all of its procedures in
        /// one transaction, and returns the number of rows updated by both statements.
        /// </summary>
        public static int StopProductionLine(int lineID, int flag, SUserInfo sUserInfo)
        {
            int retVal = 0;
            IDBTransaction db = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                string cmdText = null;
                OracleDataAccessClient.OracleParameter[] parameters = null;
                // Only 0 stops the line. A flag of 1, 2 or -1 takes the restore branch.
                if (flag == 0)
                {
                    //线和工站失效
                    cmdText = "UPDATE tp_pc_productionline SET valueflag=0,UpdateUserID=:updateUserID WHERE productionlineid=:productionLineID";
                    parameters = new OracleDataAccessClient.OracleParameter[] { 
                        new OracleDataAccessClient.OracleParameter(":updateUserID", sUserInfo.UserID),
                        new OracleDataAccessClient.OracleParameter(":productionLineID", lineID)
                    };
                    retVal += db.ExecuteNonQuery(cmdText, parameters);

                    // Each procedure's current valueflag is copied to valueflagback before it is
                    // zeroed. SQL evaluates every right-hand side with the pre-update values, so
                    // the order inside SET does not matter. For example, flags 1 and 0 become 0
                    // and 0, with backups 1 and 0. Stopping an already stopped line copies the
                    // zeros over those backups.
                    cmdText = "UPDATE TP_PC_Procedure SET valueflagback=valueflag, valueflag=0,UpdateUserID=:updateUserID WHERE productionlineid=:productionLineID";
                    // The parameter array from the line update is reused because this statement
                    // uses the same two names.
                    retVal += db.ExecuteNonQuery(cmdText, parameters);
                }
                else
                {
                    //线和工站生效
                    cmdText = "UPDATE tp_pc_productionline SET valueflag=1,UpdateUserID=:updateUserID WHERE productionlineid=:productionLineID";
                    parameters = new OracleDataAccessClient.OracleParameter[] { 
                        new OracleDataAccessClient.OracleParameter(":updateUserID", sUserInfo.UserID),
                        new OracleDataAccessClient.OracleParameter(":productionLineID", lineID)
                    };
                    retVal += db.ExecuteNonQuery(cmdText, parameters);

                    // Procedures get back the flag they had before the last stop, so backups 1 and
                    // 0 restore flags 1 and 0. The line itself is set to 1 whatever its previous
                    // flag.
                    cmdText = "UPDATE TP_PC_Procedure SET valueflag=valueflagback, UpdateUserID=:updateUserID WHERE productionlineid=:productionLineID";
                    retVal += db.ExecuteNonQuery(cmdText, parameters);
                }
                // Both updates are committed together, so the line and its procedures never end up
                // in different states.
                db.Commit();
            }
            catch (Exception ex)
            {
                // On failure both updates are undone before the exception is passed on to the
                // caller.
                db.Rollback();
                throw ex;
            }
            finally
            {
                // Closes the connection on every exit if it is still open.
                if (db.ConnState == ConnectionState.Open) db.Disconnect();
            }
            // The result is the sum of rows updated by the two statements. For example, 1 for the
            // line plus 4 for a line with four procedures gives 5.
            return retVal;
        }
    }
}
