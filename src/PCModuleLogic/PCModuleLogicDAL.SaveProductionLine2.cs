/*
 * Saves a production line and its procedures to Oracle inside one transaction. A line with ID 0 is
 * inserted and any other line is updated; afterwards each procedure's flow links, goods, workers,
 * defects, defect jobs and kilns are written again. SaveProductionLine2 first enforces a licensed
 * limit on active procedures and then checks that the line code is unique within the account; the
 * update path also checks an optimistic timestamp. New IDs come from Oracle sequences and are
 * written back into the passed entities, and the later child-row inserts and flow lookups depend
 * on those IDs. The result is the summed row count of all statements, or -10, -3, -7 or 0 for
 * rejected input, and any exception rolls the transaction back before it is rethrown.
 */
using System;
using System.Data;
using System.Linq;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using System.Data.SqlClient;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    /// <summary>
    /// 生产中心模块逻辑处理类
    /// </summary>
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// Return values: -10 when the procedure licence limit would be exceeded, -3 when another
        /// line in the same account already uses ProductionLineCode, -7 when the stored OPTimeStamp
        /// no longer matches, 0 when a flow points at a NodeNo not present in ProcedureList,
        /// otherwise the total rows affected. The passed productionLine is modified:
        /// ProductionLineID, each ProcedureID and each flow's ArriveProcedureID may be overwritten
        /// with database values.
        /// </summary>
        public static int SaveProductionLine2(ProductionLineEntity productionLine, SUserInfo sUserInfo)
        {
            // Accumulates the ExecuteNonQuery result of every insert, update and delete. For
            // example, a new line with two procedures, each with one flow and two goods rows,
            // gives 1 + 2 + 2 + 4 = 9.
            int count = 0;
            // One transaction carries every statement below, so the line, its procedures and all
            // child tables are committed together at the end or rolled back together by the catch.
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {

                // The licence check runs only when a licence data set has been loaded; with
                // LicDataSet null no procedure limit is applied.
                if (DataManager.LicDataSet != null)
                {
                    // PFNum, read from the first row of the licence table "Info", is the maximum
                    // number of active procedures across all production lines.
                    int procedureLimit = Convert.ToInt32(DataManager.LicDataSet.Tables["Info"].Rows[0]["PFNum"]);
                    if (procedureLimit > -1)
                    {//-1无限制
                        // Counts active procedures (valueflag '1') on every other line. This
                        // line's stored rows are excluded because its procedures are counted from
                        // the incoming list instead. For a new line the ID is 0, so all existing
                        // active procedures are counted.
                        int procedureCount = Convert.ToInt32(dbTransaction.GetSqlResultToObj("select count(*) from tp_pc_procedure p where p.valueflag = '1' and p.productionlineid <> " + productionLine.ProductionLineID, null));

                        // Adds each incoming procedure not marked for deletion (state 2). Example:
                        // with a limit of 50, 45 active elsewhere and six incoming with one marked
                        // 2, the total is 50 and passes; seven non-deleted would give 52 and
                        // return -10.
                        foreach (ProcedureEntity procedures in productionLine.ProcedureList)
                        {
                            if (procedures.ProcedureState != 2)
                            {
                                procedureCount++;
                            }
                        }
                        if (procedureCount > procedureLimit)
                        {
                            // Nothing has been written yet at this point, so the rollback only
                            // ends the transaction before the early return.
                            dbTransaction.Rollback();
                            return -10;
                        }
                    }
                }
                string sqlStr;
                OracleParameter[] dbParams;
                string result;
                // ProductionLineID 0 marks a line not yet stored; any other value is treated as an
                // existing row to update.
                if (productionLine.ProductionLineID == 0)
                {  //新增
                    // Line codes must be unique within an account; any row found means the code is
                    // taken.
                    sqlStr = " SELECT ProductionLineID  FROM TP_PC_ProductionLine  WHERE  AccountID=:accountID  AND ProductionLineCode=:productionLineCode";
                    dbParams = new OracleParameter[]{
                                   new OracleParameter(":accountID",sUserInfo.AccountID),
                                   new OracleParameter(":productionLineCode",productionLine.ProductionLineCode)
                                   
										};
                    result = dbTransaction.GetSqlResultToStr(sqlStr, dbParams);
                    if (!string.IsNullOrEmpty(result))
                    {
                        // Returns before any write, without reaching Commit; the finally block
                        // still disconnects an open connection.
                        return -3;
                    }

                    sqlStr = "SELECT SEQ_PC_PRODUCTIONLINE_ID.nextval FROM dual";
                    // The new ID is drawn from the sequence and written back into the entity,
                    // because the procedure and child-row inserts below all reuse
                    // productionLine.ProductionLineID.
                    productionLine.ProductionLineID = int.Parse(dbTransaction.GetSqlResultToStr(sqlStr, null));

                    // FlowXML is stored as UTF-8 bytes. Encoding.GetBytes throws on a null string,
                    // so FlowXML must be set, otherwise the exception reaches the catch and rolls
                    // back.
                    sqlStr = "INSERT INTO TP_PC_ProductionLine (ProductionLineID,ProductionLineCode,ProductionLineName,FlowXML,Remarks,AccountID,CreateUserID,UpdateUserID) VALUES(:ProductionLineID,:productionLineCode,:productionLineName,:flowXML,:remarks,:accountID,:createUserID,:updateUserID)";
                    dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":ProductionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":productionLineCode",productionLine.ProductionLineCode),
                                        new OracleParameter(":productionLineName",productionLine.ProductionLineName),
                                        new OracleParameter(":flowXML",System.Text.Encoding.UTF8.GetBytes(productionLine.FlowXML)),
                                        new OracleParameter(":remarks",productionLine.Remarks),
                                        new OracleParameter(":accountID",sUserInfo.AccountID),
                                        new OracleParameter(":createUserID",sUserInfo.UserID),
                                        new OracleParameter(":updateUserID",sUserInfo.UserID)
                                    };
                    //20100515,解决系统日志生成时,Value为"",而数据库字段类型为number未定义null导致Oracle Err-01722
                    foreach (OracleParameter para in dbParams)
                    {
                        // Any parameter whose value is null or formats to an empty string is sent
                        // as DBNull. An empty Remarks or an unset value therefore becomes SQL NULL
                        // instead of an empty string.
                        if (para.Value + "" == "")
                        {
                            para.Value = DBNull.Value;
                        }
                    }
                    // Adds the one row inserted for the line itself.
                    count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);

                    // For a new line every procedure in the list is inserted, whatever its
                    // ProcedureState. Each gets a fresh sequence ID stored back on the entity,
                    // which the flow and child inserts later read.
                    foreach (ProcedureEntity procedure in productionLine.ProcedureList)
                    {
                        sqlStr = "SELECT SEQ_PC_PROCEDURE_PROCEDUREID.Nextval FROM dual";
                        procedure.ProcedureID = int.Parse(dbTransaction.GetSqlResultToStr(sqlStr, null));

                        sqlStr = "INSERT INTO TP_PC_Procedure (" +
                                     "ProcedureID," +
                                     "NodeNo," +
                                     "ProductionLineID," +
                                     "ProcedureCode," +
                                     "ProcedureName," +
                                     "ProcedureModel," +
                                    "ModelType," +
                                    "NodeType," +
                                     "MustFlag," +
                                     "CollectType," +
                                     "PieceType," +
                                     "IsSpecialRework," +
                                     "IsSemireWork," +
                                     "OrganizationID," +
                                     "Remarks," +
                                     "AccountID," +
                                     "CreateUserID," +
                                     "UpdateUserID," +
                                     "misspriority," +
                                     "displayno," +
                                     "UNDOFLAG," +
                                     "DeliverType," +
                                     "BarCodePrintCopies," +
                                     "BarCodeFlag" +
                                 ") VALUES(:procedureID,:nodeNo,:productionLineID,:procedureCode,:procedureName,:procedureModel,:ModelType,:NodeType,:mustFlag,:collectType,:pieceType,:isSpecialRework,:isSemireWork,:organizationID,:remarks,:accountID,:createUserID,:updateUserID,:misspriority,:displayno,:UNDOFLAG,:DeliverType,:BarCodePrintCopies,:BarCodeFlag)";
                        // ProductionLineID is taken from the line, so each procedure row points at
                        // the line row just inserted in this transaction.
                        dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":procedureID",procedure.ProcedureID),
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":procedureCode",procedure.ProcedureCode),
                                        new OracleParameter(":procedureName",procedure.ProcedureName),
                                        new OracleParameter(":procedureModel",procedure.ProcedureModel),
                                         new OracleParameter(":ModelType",procedure.ModelType),
                                           new OracleParameter(":NodeType",procedure.NodeType),
                                        new OracleParameter(":mustFlag",procedure.MustFlag),
                                        new OracleParameter(":collectType",procedure.CollectType),
                                        new OracleParameter(":pieceType",procedure.PieceType),
                                        new OracleParameter(":isSpecialRework",procedure.IsSpecialRework),
                                        new OracleParameter(":isSemireWork",procedure.IsSemireWork),
                                        new OracleParameter(":organizationID",procedure.OrganizationID),
                                        new OracleParameter(":remarks",procedure.Remarks),
                                        new OracleParameter(":accountID",sUserInfo.AccountID),
                                        new OracleParameter(":createUserID",sUserInfo.UserID),
                                        new OracleParameter(":updateUserID",sUserInfo.UserID),
                                        new OracleParameter(":misspriority",procedure.MissPriority),
                                        new OracleParameter(":displayno", procedure.DisplayNo),
                                        new OracleParameter(":UNDOFLAG",procedure.UnDo),
                                        new OracleParameter(":DeliverType",procedure.DeliverType),
                                        new OracleParameter(":BarCodePrintCopies",procedure.BarCodePrintCopies),
                                        new OracleParameter(":BarCodeFlag",procedure.BarCodeFlag)
                                    };

                        // Applies the same empty-to-DBNull conversion used for the line row, once
                        // for each procedure.
                        foreach (OracleParameter para in dbParams)
                        {
                            if (para.Value + "" == "")
                            {
                                para.Value = DBNull.Value;
                            }
                        }

                        // Adds one per inserted procedure.
                        count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);
                    }
                }
                else
                {     //修改
                    // Optimistic concurrency check: the row is selected only if its OPTimeStamp
                    // still equals the value the caller loaded. The ID is appended as an integer,
                    // and the timestamp is bound as a TimeStamp parameter.
                    sqlStr = "SELECT OPTimeStamp FROM TP_PC_ProductionLine WHERE ProductionLineID = "
                    + productionLine.ProductionLineID + " and OPTimeStamp = :OPTimeStamp";

                    OracleParameter[] opParams = 
												{					
					new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,productionLine.OPTimeStamp,ParameterDirection.Input)
												};

                    DataSet dsTimeStamp = dbTransaction.GetSqlResultToDs(sqlStr, opParams);
                    // Zero rows means the line was changed or removed since it was read. The
                    // transaction is committed, with nothing written yet, the connection is
                    // disconnected and -7 is returned. A null data set skips this check.
                    if (dsTimeStamp != null && dsTimeStamp.Tables[0].Rows.Count == 0)
                    {
                        dbTransaction.Commit();
                        dbTransaction.Disconnect();
                        return -7;
                    }


                    // Applies the same uniqueness rule as for inserts, but the line's own row is
                    // excluded so that keeping its current code is allowed.
                    sqlStr = " SELECT ProductionLineID  FROM TP_PC_ProductionLine  WHERE  AccountID=:accountID  AND ProductionLineCode=:productionLineCode AND ProductionLineID <> :productionLineID";

                    dbParams = new OracleParameter[]{
                                           new OracleParameter(":accountID",sUserInfo.AccountID),
                                           new OracleParameter(":productionLineCode",productionLine.ProductionLineCode),
                                           new OracleParameter(":productionLineID",productionLine.ProductionLineID)
										};

                    string existingLineID = dbTransaction.GetSqlResultToStr(sqlStr, dbParams);
                    if (!string.IsNullOrEmpty(existingLineID))
                    {
                        // Returns before any write; as on the insert path, Commit is not reached
                        // and finally disconnects.
                        return -3;
                    }

                    // ProductionLineCode is not in the SET list, so the code is only checked by
                    // the query above and is never changed by this update. FlowXML is bound
                    // explicitly as a Blob here.
                    sqlStr = "UPDATE TP_PC_ProductionLine SET ProductionLineName=:productionLineName,FlowXML=:flowXML,Remarks=:remarks,UpdateTime=sysdate, UpdateUserID=:updateUserID  WHERE ProductionLineID=:productionLineID";
                    dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":productionLineName",productionLine.ProductionLineName),
                                        new OracleParameter(":flowXML",OracleDbType.Blob,System.Text.Encoding.UTF8.GetBytes(productionLine.FlowXML),ParameterDirection.Input),
                                        new OracleParameter(":remarks",productionLine.Remarks),
                                         new OracleParameter(":updateUserID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                                        new OracleParameter(":productionLineID",OracleDbType.Int32,productionLine.ProductionLineID,ParameterDirection.Input)
                                    };
                    // Adds the rows matched by the line update, normally one.
                    count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);

                    // ProcedureState selects the statement: 1 inserts a new procedure, 2
                    // soft-deletes it, and any other value updates it. The DBNull conversion and
                    // ExecuteNonQuery after the branches run whichever statement was built.
                    foreach (ProcedureEntity procedure in productionLine.ProcedureList)
                    {
                        if (procedure.ProcedureState == 1)
                        {//新增
                            sqlStr = "SELECT SEQ_PC_PROCEDURE_PROCEDUREID.Nextval FROM dual";
                            // As with new lines, the sequence ID is written back so that this
                            // procedure's flow and child rows below use it.
                            procedure.ProcedureID = int.Parse(dbTransaction.GetSqlResultToStr(sqlStr, null));

                            sqlStr = "INSERT INTO TP_PC_Procedure (" +
                               "ProcedureID," +
                               "NodeNo," +
                               "ProductionLineID," +
                               "ProcedureCode," +
                               "ProcedureName," +
                               "ProcedureModel," +
                               "ModelType," +
                               "NodeType," +
                               "MustFlag," +
                               "CollectType," +
                               "PieceType," +
                               "IsSpecialRework," +
                               "IsSemireWork," +
                               "OrganizationID," +
                               "Remarks," +
                               "AccountID," +
                               "CreateUserID," +
                               "UpdateUserID," +
                               "misspriority," +
                               "displayno," +
                               "UNDOFLAG," +
                               "DeliverType," +
                               "BarCodePrintCopies," +
                               "BarCodeFlag" +
                               ") VALUES(:procedureID,:nodeNo,:productionLineID,:procedureCode,:procedureName,:procedureModel,:ModelType,:NodeType,:mustFlag,:collectType,:pieceType,:isSpecialRework,:isSemireWork,:organizationID,:remarks,:accountID,:createUserID,:updateUserID,:misspriority,:displayno,:UNDOFLAG,:DeliverType,:BarCodePrintCopies,:BarCodeFlag)";
                            dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":procedureID",procedure.ProcedureID),
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":procedureCode",procedure.ProcedureCode),
                                        new OracleParameter(":procedureName",procedure.ProcedureName),
                                        new OracleParameter(":procedureModel",procedure.ProcedureModel),
                                           new OracleParameter(":ModelType",procedure.ModelType),
                                           new OracleParameter(":NodeType",procedure.NodeType),
                                        new OracleParameter(":mustFlag",procedure.MustFlag),
                                        new OracleParameter(":collectType",procedure.CollectType),
                                        new OracleParameter(":pieceType",procedure.PieceType),
                                        new OracleParameter(":isSpecialRework",procedure.IsSpecialRework),
                                        new OracleParameter(":isSemireWork",procedure.IsSemireWork),
                                        new OracleParameter(":organizationID",procedure.OrganizationID),
                                        new OracleParameter(":remarks",procedure.Remarks),
                                        new OracleParameter(":accountID",sUserInfo.AccountID),
                                        new OracleParameter(":createUserID",sUserInfo.UserID),
                                        new OracleParameter(":updateUserID",sUserInfo.UserID),
                                        new OracleParameter(":misspriority",procedure.MissPriority),
                                        new OracleParameter(":displayno", procedure.DisplayNo),
                                        new OracleParameter(":UNDOFLAG",procedure.UnDo),
                                        new OracleParameter(":DeliverType",procedure.DeliverType),
                                        new OracleParameter(":BarCodePrintCopies",procedure.BarCodePrintCopies),
                                        new OracleParameter(":BarCodeFlag",procedure.BarCodeFlag)
                                    };
                        }
                        else if (procedure.ProcedureState == 2)
                        {//删除
                            // Deletion only sets valueflag to 0 and keeps the row. The licence
                            // count above then skips it, because that count filters on valueflag
                            // '1'.
                            sqlStr = "update   TP_PC_Procedure  set valueflag=0  WHERE ProcedureID=:procedureID  AND ProductionLineID=:productionLineID";
                            dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":procedureID",procedure.ProcedureID),
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID)
                                    };
                        }
                        else
                        {//修改
                            // The existing row is matched by NodeNo and ProductionLineID, not by
                            // ProcedureID, so NodeNo identifies a procedure within a line.
                            // ProcedureID is kept unchanged from the entity and is what the child
                            // inserts later use.
                            sqlStr = "UPDATE TP_PC_Procedure SET " +
                                        " ProcedureName=:procedureName," +
                                        " ProcedureCode=:ProcedureCode," +
                                        " ModelType=:modelType," +
                                        " MustFlag=:mustFlag," +
                                        " CollectType=:collectType," +
                                        " OrganizationID=:organizationID," +
                                        " NodeType=:nodeType," +
                                        " PieceType=:pieceType," +
                                        " IsSpecialRework=:isSpecialRework," +
                                        " IsSemireWork=:isSemireWork," +
                                        " NodeNo=:nodeNo," +
                                        " Remarks=:remarks," +
                                        " updateUserID=:updateUserID," +
                                        " UpdateTime=sysdate," +
                                        " misspriority=:misspriority," +
                                        " displayno=:displayno," +
                                        " UNDOFLAG=:UNDOFLAG," +
                                        " DeliverType=:DeliverType," +
                                        " BarCodePrintCopies=:BarCodePrintCopies," +
                                        " BarCodeFlag=:BarCodeFlag" +
                                        " WHERE NodeNo=:nodeNo " +
                                        " AND ProductionLineID=:productionLineID";
                            dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":procedureName",procedure.ProcedureName),
                                           new OracleParameter(":ProcedureCode",procedure.ProcedureCode),
                                        new OracleParameter(":modelType",procedure.ModelType),
                                        new OracleParameter(":mustFlag",procedure.MustFlag),
                                        new OracleParameter(":collectType",procedure.CollectType),
                                        new OracleParameter(":organizationID",procedure.OrganizationID),
                                        new OracleParameter(":nodeType",procedure.NodeType),
                                        new OracleParameter(":pieceType",procedure.PieceType),
                                        new OracleParameter(":isSpecialRework",procedure.IsSpecialRework),
                                        new OracleParameter(":isSemireWork",procedure.IsSemireWork),
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":remarks",procedure.Remarks),
                                        new OracleParameter(":updateUserID",sUserInfo.UserID),
                                        new OracleParameter(":misspriority",procedure.MissPriority),
                                        new OracleParameter(":displayno", procedure.DisplayNo),
                                        new OracleParameter(":UNDOFLAG",procedure.UnDo),
                                        new OracleParameter(":DeliverType",procedure.DeliverType),
                                        new OracleParameter(":BarCodePrintCopies",procedure.BarCodePrintCopies),
                                        new OracleParameter(":BarCodeFlag",procedure.BarCodeFlag)
                                    };
                        }
                        // Runs once for whichever of the three statements was built above.
                        foreach (OracleParameter para in dbParams)
                        {
                            if (para.Value + "" == "")
                            {
                                para.Value = DBNull.Value;
                            }
                        }
                        // Adds one per affected procedure row, whether inserted, soft-deleted or
                        // updated.
                        count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);
                    }
                    /*******************开始删除该生产线所有往来关系、关联的物料、通过往来关系关联的生产工人、次品原因、开窑工序**********************/
                    sqlStr = "DELETE TP_PC_ProcedureFlow WHERE ProductionLineID=:productionLineID";
                    // All flow links and child rows of the line are deleted here and then rebuilt
                    // from the incoming entities in the loop below, so anything the caller leaves
                    // out is gone after the save. This single-parameter array is reused by each of
                    // the six DELETE statements, since each filters only on ProductionLineID.
                    dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID)
                                    };
                    count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);


                    sqlStr = "DELETE TP_PC_ProcedureGoods WHERE ProductionLineID=:productionLineID";
                    // Removes the goods links of every procedure on the line.
                    count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);

                    sqlStr = "DELETE TP_PC_ProcedureUser WHERE ProductionLineID=:productionLineID";
                    // Removes the worker links of every procedure on the line.
                    count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);

                    sqlStr = "DELETE TP_PC_ProcedureDefect WHERE ProductionLineID=:productionLineID";
                    // Removes the defect links of every procedure on the line.
                    count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);

                    sqlStr = "DELETE TP_PC_DefectProcedureJobs WHERE ProductionLineID=:productionLineID";
                    // Removes the defect-job links of every procedure on the line.
                    count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);

                    sqlStr = "DELETE TP_PC_ProcedureKiln WHERE ProductionLineID=:productionLineID";
                    // Removes the kiln links of every procedure on the line; the counts of all
                    // these deletes are added to the result.
                    count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);
                }

                // Runs for both new and updated lines and must come after the procedure loops,
                // because it reads the ProcedureID each procedure now holds. It covers every
                // procedure in the list, whatever its ProcedureState.
                foreach (ProcedureEntity procedure in productionLine.ProcedureList)
                {
                    // A null flow list means the procedure has no outgoing links. The goods, user,
                    // defect and defect-job tables used below are not null-checked, so they must
                    // exist even when they are empty.
                    if (procedure.ProcedureFlowDetailList != null)
                    {
                        foreach (ProcedureFlowEntity flowDetail in procedure.ProcedureFlowDetailList)
                        {

                            //填充flowDetail的ArriveProcedureID
                            ProcedureEntity arriveProcedureEntity = (from p in productionLine.ProcedureList where p.NodeNo == flowDetail.ArriveNodeNo select p).SingleOrDefault();
                            // The target procedure is found by ArriveNodeNo among the incoming
                            // procedures. SingleOrDefault throws if two procedures share that
                            // NodeNo, and the catch turns that into a rollback. When there is no
                            // match, 0 is returned without reaching Commit.
                            if (arriveProcedureEntity == null)
                            {
                                return 0;
                            }
                            else
                            {
                                // Copying the target's ProcedureID here lets the flow row
                                // reference procedures inserted earlier in this same call, whose
                                // IDs did not exist before it.
                                flowDetail.ArriveProcedureID = arriveProcedureEntity.ProcedureID;
                            }

                            sqlStr = "INSERT INTO TP_PC_ProcedureFlow (" +
                                     "ProductionLineID," +
                                     "ProcedureID," +
                                     "NodeNo," +
                                     "FlowFlag," +
                                     "ArriveProcedureID," +
                                     "ArriveNodeNo" +
                                     ") VALUES(:productionLineID,:procedureID,:nodeNo,:flowFlag,:arriveProcedureID,:arriveNodeNo)";
                            dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":procedureID",procedure.ProcedureID),
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":flowFlag",flowDetail.FlowFlag),
                                        new OracleParameter(":arriveProcedureID",flowDetail.ArriveProcedureID),
                                        new OracleParameter(":arriveNodeNo",flowDetail.ArriveNodeNo)
                                    };
                            // Each flow row stores both the source procedure and NodeNo and the
                            // target ProcedureID and NodeNo.
                            count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);
                        }
                    }

                    // Inserts one TP_PC_ProcedureGoods row per DataRow. goodsID is read from the
                    // row's "goodsID" column and bound as Int32, and no empty-to-DBNull pass is
                    // applied to these parameters.
                    foreach (DataRow drGoods in procedure.ProcedureGoodsTable.Rows)
                    {
                        sqlStr = "INSERT INTO TP_PC_ProcedureGoods (" +
                                     "ProductionLineID," +
                                     "ProcedureID," +
                                     "NodeNo," +
                                     "GOODSID," +
                                    "CreateUserID" +
                                     ") VALUES(:productionLineID,:procedureID,:nodeNo,:goodsID,:createUserID)";
                        dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":procedureID",procedure.ProcedureID),
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":goodsID",OracleDbType.Int32,drGoods["goodsID"],ParameterDirection.Input),
                                        new OracleParameter(":createUserID",sUserInfo.UserID)
                                    };

                        count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);
                    }

                    // Uses the same pattern for the workers assigned to the procedure, taken from
                    // the "userID" column.
                    foreach (DataRow drUser in procedure.ProcedureUserTable.Rows)
                    {

                        sqlStr = "INSERT INTO TP_PC_ProcedureUser (" +
                                     "ProductionLineID," +
                                     "ProcedureID," +
                                     "NodeNo," +
                                     "UserID," +
                                     "CreateUserID" +
                                     ") VALUES(:productionLineID,:procedureID,:nodeNo,:userID,:createUserID)";
                        dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":procedureID",procedure.ProcedureID),
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":userID",OracleDbType.Int32,drUser["userID"],ParameterDirection.Input),
                                        new OracleParameter(":createUserID",sUserInfo.UserID)
                                    };

                        count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);
                    }
                    foreach (DataRow drDefect in procedure.ProcedureDefectTable.Rows)
                    {

                        // Rows with no DefectID are skipped rather than inserted with a NULL
                        // defect.
                        if (drDefect["DefectID"] == DBNull.Value) { continue; }
                        sqlStr = "INSERT INTO TP_PC_ProcedureDefect (" +
                                     "ProductionLineID," +
                                     "ProcedureID," +
                                     "NodeNo," +
                                     "DefectID," +
                                     "CreateUserID" +
                                     ") VALUES(:productionLineID,:procedureID,:nodeNo,:defectID,:createUserID)";
                        dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":procedureID",procedure.ProcedureID),
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":defectID",OracleDbType.Int32,drDefect["DefectID"],ParameterDirection.Input),
                                        new OracleParameter(":createUserID",sUserInfo.UserID)
                                    };

                        count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);
                    }
                    foreach (DataRow drDefectJobRow in procedure.DefectProcedureJobsTable.Rows)
                    {
                        // A defect-job row needs both DefectID and jobsID; if either is DBNull the
                        // row is skipped.
                        if (drDefectJobRow["DefectID"] == DBNull.Value || drDefectJobRow["jobsID"] == DBNull.Value) { continue; }
                        sqlStr = "INSERT INTO TP_PC_DefectProcedureJobs (" +
                                     "ProductionLineID," +
                                     "ProcedureID," +
                                     "NodeNo," +
                                     "DefectID," +
                                     "JobsID," +
                                     "CreateUserID" +
                                     ") VALUES(:productionLineID,:procedureID,:nodeNo,:DefectID,:jobsID,:createUserID)";
                        dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":procedureID",procedure.ProcedureID),
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":DefectID",OracleDbType.Int32,drDefectJobRow["DefectID"],ParameterDirection.Input),
                                        new OracleParameter(":jobsID",OracleDbType.Int32,drDefectJobRow["jobsID"],ParameterDirection.Input),
                                        new OracleParameter(":createUserID",sUserInfo.UserID)
                                    };
                        count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);
                    }
                    // Unlike the other child tables, the kiln table may be null, in which case no
                    // kiln rows are written.
                    if (procedure.ProcedureKilnTable != null)
                    {
                        foreach (DataRow drProcedureKiln in procedure.ProcedureKilnTable.Rows)
                        {
                            sqlStr = "INSERT INTO tp_pc_procedurekiln (" +
                                "ProductionLineID," +
                                "ProcedureID," +
                                "NodeNo," +
                                "KilnID," +
                                "CreateUserID" +
                                ") VALUES(:productionLineID,:procedureID,:nodeNo,:kilnID,:createUserID)";
                            dbParams = new OracleParameter[]
                                    {
                                        new OracleParameter(":productionLineID",productionLine.ProductionLineID),
                                        new OracleParameter(":procedureID",procedure.ProcedureID),
                                        new OracleParameter(":nodeNo",procedure.NodeNo),
                                        new OracleParameter(":kilnID",OracleDbType.Int32,drProcedureKiln["kilnID"],ParameterDirection.Input),
                                        new OracleParameter(":createUserID",sUserInfo.UserID)
                                    };
                            // kilnID is read from the row's "kilnID" column and bound as Int32.
                            count += dbTransaction.ExecuteNonQuery(sqlStr, dbParams);
                        }
                    }
                }

                // Reached only when every statement succeeded and no early return was taken.
                dbTransaction.Commit();
            }
            catch (Exception ex)
            {
                // Any failure, such as a SingleOrDefault conflict, a parse error on a sequence
                // value or a database error, undoes every write of this call. The same exception
                // object is then thrown to the caller.
                dbTransaction.Rollback();
                throw ex;
            }
            finally
            {
                // Disconnects only if the connection is still open; the -7 path calls Disconnect
                // itself before returning.
                if (dbTransaction.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTransaction.Disconnect();
                }
            }
            // Reached only after Commit, so a returned positive count means all rows were saved.
            return count;
        }
    }
}
