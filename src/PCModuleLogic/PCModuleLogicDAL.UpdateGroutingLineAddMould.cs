/*
 * Adds moulds to a grouting line and updates its existing detail rows, all inside one Oracle
 * transaction. It first locks and checks the status of any physical moulds that are being newly
 * attached. It then raises the line's mould count, using the line's OPTimeStamp as a concurrency
 * check. Next it inserts or updates one TP_PC_GroutingLineDetail row per input row, and for each
 * new physical mould it links the output log, writes a change-history record and moves the mould
 * to status 2. Finally it refreshes the line's first-use date and commits. Every failure path
 * rolls back and disconnects before returning or rethrowing.
 */
using static Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Oracle.DataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {

        /// <summary>
        /// 成型线添加模具处理
        /// </summary>
        /// <param name="groutingLineID">产线ID</param>
        /// <param name="groutingLineCode">产线编码</param>
        /// <param name="lineTimeStamp">成型线时间戳</param>
        /// <param name="detailList">模具明细</param>
        /// <param name="user">操作用户</param>
        /// <returns>处理结果</returns>

        public static ServiceResultEntity UpdateGroutingLine_AddMould(int groutingLineID, string groutingLineCode,
                                    DateTime lineTimeStamp, DataTable detailList, SUserInfo user)
        {
            // On success this entity is returned exactly as constructed; only the failure branches
            // set Status, OtherStatus and Message.
            ServiceResultEntity resultEntity = new ServiceResultEntity();
            int resultInt = 0; //执行结果interger
            // Every step below runs on this one transaction, so each early return must roll back
            // and disconnect it before leaving.
            IDBTransaction trans = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                trans.Connect();
                #region 检查模具状态是否正常

                if (detailList != null)
                {
                    // Only new rows (GroutingLineDetailID 0) that point at a real mould are
                    // validated; virtual moulds with a null MouldID skip the lock and the status
                    // check.
                    DataRow[] drNew = detailList.Select("MouldID is not null and GroutingLineDetailID = 0");
                    if (drNew != null && drNew.Length > 0)
                    {
                        List<string> idlist = new List<string>();
                        foreach (DataRow row in drNew)
                        {
                            // Converting through Int32 keeps only numeric text for the IN list,
                            // and the Contains check drops repeats, so rows with mould IDs 5, 5
                            // and 7 give "5,7".
                            string id = Convert.ToInt32(row["MouldID"]).ToString();
                            if (!idlist.Contains(id))
                            {
                                idlist.Add(id);
                            }
                        }
                        string strIDs = string.Join(",", idlist);
                        //锁模具
                        string lockSql = "select mouldid from tp_pc_mould m where m.mouldid in ("
                                          + strIDs
                                          + ") for update";
                        // SELECT ... FOR UPDATE locks these mould rows until commit or rollback,
                        // so their status cannot change between this check and the status update
                        // further down.
                        trans.GetSqlResultToDt(lockSql);
                        //判断是否为正常模具
                        string checkSql = "select mouldbarcode from tp_pc_mould m where m.mouldstatus not in (1,3) and m.mouldid in ("
                                          + strIDs
                                          + ")";
                        // Any selected mould whose status is not 1 or 3 blocks the whole request;
                        // the query returns barcodes so the message can name them.
                        DataTable dtNotOK = trans.GetSqlResultToDt(checkSql);
                        if (dtNotOK != null && dtNotOK.Rows.Count > 0)
                        {
                            // The ID list is reused to collect barcodes for the error text.
                            idlist.Clear();
                            foreach (DataRow row in dtNotOK.Rows)
                            {
                                idlist.Add(row["mouldbarcode"].ToString());
                            }
                            trans.Rollback();
                            trans.Disconnect();
                            resultEntity.Status = ServiceResultStatus.Fail;
                            resultEntity.OtherStatus = -100;
                            resultEntity.Message = "以下模具的状态不是【在库】或【待产】，不能添加到成型线。" + Environment.NewLine + string.Join(",", idlist);
                            return resultEntity;
                        }
                    }
                }

                #endregion
                StringBuilder strSQL = new StringBuilder();
                #region 更新成型线模具数量

                strSQL.Append("update TP_PC_GroutingLine SET ");
                strSQL.Append("MouldQuantity=MouldQuantity+:MouldQuantity,");
                strSQL.Append("UpdateUserID=:UpdateUserID");
                strSQL.Append(" where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp");

                // The increment counts every row with GroutingLineDetailID 0, virtual moulds
                // included, so three new rows with one virtual mould add 3 even though only two
                // moulds were checked; a null table adds 0.
                OracleParameter[] parameters = {            
		       new OracleParameter(":MouldQuantity", OracleDbType.Decimal, detailList == null?0:detailList.Select("GroutingLineDetailID = 0").Length, ParameterDirection.Input),         
		       new OracleParameter(":UpdateUserID",  OracleDbType.Int32, user.UserID , ParameterDirection.Input),         
		       new OracleParameter(":GroutingLineID", OracleDbType.Int32, groutingLineID, ParameterDirection.Input),   
               new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, lineTimeStamp, ParameterDirection.Input),     
           };
                // The WHERE clause matches only if OPTimeStamp still equals the value the caller
                // loaded, which makes this an optimistic concurrency check on the line.
                resultInt = trans.ExecuteNonQuery(strSQL.ToString(), parameters);
                // Zero affected rows means the line was changed by someone else or no longer
                // exists, and the caller is told to reload it.
                if (resultInt == 0)
                {
                    trans.Rollback();
                    trans.Disconnect();
                    resultEntity.Status = ServiceResultStatus.Fail;
                    resultEntity.OtherStatus = (int)ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;        //数据已更换，刷新成型线
                    return resultEntity;
                }

                #endregion


                int detailChg = 0;
                // With a null or empty table, no detail work is done, but the count update above
                // and the first-use date update below still run and commit.
                if (detailList != null && detailList.Rows.Count > 0)
                {

                    #region 插入或更新模具

                    // Tracks moulds already moved to status 2 in this call, so a mould referenced
                    // by several new rows gets only one history record and one status update.
                    List<int> AddedMold = new List<int>();
                    // Account date from the shared helper, read once and stamped as BeginUsedDate
                    // on every new detail row.
                    DateTime sysdate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(trans, user);
                    foreach (DataRow row in detailList.Rows)
                    {
                        // A positive ID marks an existing detail row to update; 0 marks a new row
                        // to insert.
                        int id = Convert.ToInt32(row["GroutingLineDetailID"]);

                        #region 更新成型线明细

                        // Existing rows only get their remarks and standard grouting count
                        // changed; their mould links and statuses are left untouched.
                        if (id > 0)     //更新
                        {
                            strSQL.Clear();
                            strSQL.Append(@"Update TP_PC_GroutingLineDetail set Remarks=:Remarks,UpdateUserID=:UpdateUserID,StandardGroutingCount=:StandardGroutingCount where GroutingLineDetailID=:GroutingLineDetailID");

                            OracleParameter[] para ={
		                                  new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, id, ParameterDirection.Input),
                                          new OracleParameter(":Remarks", OracleDbType.NVarchar2, row["REMARKS"], ParameterDirection.Input),                               
                                          new OracleParameter(":UpdateUserID",  OracleDbType.Int32, user.UserID , ParameterDirection.Input),       
                                          new OracleParameter(":StandardGroutingCount", OracleDbType.Decimal, row["StandardGroutingCount"], ParameterDirection.Input)

		                                    
                                    };
                            detailChg = trans.ExecuteNonQuery(strSQL.ToString(), para);

                        }
                        else
                        {
                            // The request fails with OtherStatus -2 when the helper returns false
                            // for this code, and the rollback also undoes the count update and any
                            // rows already processed.
                            if (!GroutingLineDetailCodeIsRepeat(row["GROUTINGMOULDCODE"].ToString(), user.AccountID))        //检查编码重复
                            {
                                trans.Rollback();
                                trans.Disconnect();
                                resultEntity.Status = ServiceResultStatus.Fail;
                                resultEntity.OtherStatus = -2;
                                resultEntity.Message = "成型模具号【" + row["GROUTINGMOULDCODE"] + "】已存在，请确认。";
                                return resultEntity;
                            }


                            strSQL.Clear();
                            strSQL.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                            // The new ID comes from the sequence before the insert because the
                            // same value is also written to the mould output log, the change
                            // history and the mould row.
                            id = Convert.ToInt32(trans.GetSqlResultToStr(strSQL.ToString()));

                            // string.Concat turns DBNull into "", so this branch runs when both
                            // MouldID and MouldCode are null or empty.
                            if (string.Concat(row["MouldID"]) == "" && string.Concat(row["MouldCode"])=="")  //如果成型虚拟模具，则自动生成模具编码
                            {
                                // The generated code is written back into the caller's DataTable
                                // row, so the caller sees it after the call returns.
                                row["MouldCode"]= System.Guid.NewGuid().ToString();
                            }

                            strSQL.Clear();
                            strSQL.Append("Insert into TP_PC_GroutingLineDetail");
                            strSQL.Append("(GroutingLineDetailID,GroutingLineID,GroutingMouldCode,GoodsID,StandardGroutingCount,GroutingCount,");
                            strSQL.Append("GMouldStatus,BeginUsedDate,Remarks,AccountID,");
                            strSQL.Append("MouldSource,MouldID,MouldCode,MouldOutputNo,");
                            strSQL.Append("CreateUserID,UpdateUserID)");
                            strSQL.Append("Values(:GroutingLineDetailID,:GroutingLineID,:GroutingMouldCode,:GoodsID,:StandardGroutingCount,:GroutingCount,");
                            strSQL.Append(":GMouldStatus,:BeginUsedDate,:Remarks,:AccountID,");
                            strSQL.Append(":MouldSource,:MouldID,:MouldCode,:MouldOutputNo,");
                            strSQL.Append(":CreateUserID,:UpdateUserID)");

                            // New detail rows always start with GMouldStatus 1, and their
                            // BeginUsedDate is the account date read above.
                            OracleParameter[] para ={
		                                  new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, id, ParameterDirection.Input),
		                                  new OracleParameter(":GroutingLineID", OracleDbType.Int32, groutingLineID, ParameterDirection.Input),  
                                          new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2, row["GROUTINGMOULDCODE"], ParameterDirection.Input),        
                                          new OracleParameter(":GoodsID", OracleDbType.Int32, row["GOODSID"], ParameterDirection.Input),       
		                                  new OracleParameter(":StandardGroutingCount", OracleDbType.Decimal, row["StandardGroutingCount"], ParameterDirection.Input),        
		                                  new OracleParameter(":GroutingCount", OracleDbType.Decimal, row["GROUTINGCOUNT"], ParameterDirection.Input),        
                                          new OracleParameter(":GMouldStatus", OracleDbType.Int32, 1, ParameterDirection.Input),        
		                                  new OracleParameter(":BeginUsedDate", OracleDbType.Date, sysdate, ParameterDirection.Input),
                                          new OracleParameter(":Remarks", OracleDbType.NVarchar2, row["REMARKS"], ParameterDirection.Input),                               
                                          new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID , ParameterDirection.Input),       
		                                  new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),        
		                                  new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),    
		                                  new OracleParameter(":MouldSource", OracleDbType.Char, row["MouldSource"], ParameterDirection.Input),        
		                                  new OracleParameter(":MouldID", OracleDbType.Int32, row["MouldID"], ParameterDirection.Input),        
		                                  new OracleParameter(":MouldCode", OracleDbType.NVarchar2, row["MouldCode"], ParameterDirection.Input),        
		                                  new OracleParameter(":MouldOutputNo", OracleDbType.Int32, row["MouldOutputNo"], ParameterDirection.Input),        
		                                    
                                    };
                            detailChg = trans.ExecuteNonQuery(strSQL.ToString(), para);

                            // Virtual moulds stop here, so they get no output-log link, no history
                            // record and no status change.
                            if (string.Concat(row["MouldID"]) == "")  //成型线虚拟模具只这里处理，下面就跳过了
                            {
                                continue;
                            }

                            #region  出窑日志

                            // Reached only when MouldID is present, so the conversion has a value
                            // to read.
                            int mid = Convert.ToInt32(row["MouldID"]);
                            object moid = row["MouldOutputNo"];
                            // The output-log link is optional; rows without an output number skip
                            // it.
                            if (moid != null && moid != DBNull.Value)
                            {
                                // Points the matching mould output record at the new detail row.
                                string updateMouldOutputSql = @"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid and m.OutputNo=:OutputNo";

                                OracleParameter[] paraMouldOutput = {  
                                                                        new OracleParameter(":OutputNo", OracleDbType.Int32, moid, ParameterDirection.Input),
		 		                                                        new OracleParameter(":mouldid", OracleDbType.Int32, mid, ParameterDirection.Input),
                                                                        new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, id, ParameterDirection.Input)
                                                                   };
                                resultInt += trans.ExecuteNonQuery(updateMouldOutputSql, paraMouldOutput);
                            }


                            #endregion

                            #region 更新模具状态为待产

                            // The first row that uses a mould records the change; later rows that
                            // use the same mould only get their own detail insert.
                            if (!AddedMold.Contains(mid))
                            {
                                AddedMold.Add(mid);
                                // This change ID is shared by the history record and the mould's
                                // lastchangehistoryid, linking the two.
                                int changeid = Convert.ToInt32(trans.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual ", null));
                                // The history row copies barcode, goods and grouting count from
                                // the current mould row. The decode maps the prior status: 1 gives
                                // operation type 6 and flag '2', and 3 gives 10 and '0'. The
                                // status check above limits new physical moulds to these two
                                // values.
                                string insMouldHisSql =
@"INSERT INTO tp_pc_mouldchangehistory
  (CHANGEID
  ,MOULDID
  ,MOULDCODE
  ,MOULDBARCODE
  ,GOODSID
  ,GOODSCODE
  ,OPERATIONTYPE
  ,GroutingLineDetailID
  ,MOULDSTATUS
  ,MOULDSTATUSAFTER
  ,GROUTINGNUM
  ,REMARKS
  ,CHANGEFLAG
  ,ACCOUNTID
  ,CREATEUSERID)
  SELECT :changeID
        ,:mouldid
        ,:MOULDCODE
        ,m.mouldbarcode
        ,m.goodsid
        ,m.goodscode
        ,decode(m.mouldstatus, 1, 6, 3, 10) OPERATIONTYPE
        ,:GroutingLineDetailID
        ,m.mouldstatus
        ,2
        ,m.groutingnum
        ,:REMARKS
        ,decode(m.mouldstatus, 1, '2', 3, '0') CHANGEFLAG
        ,:ACCOUNTID
        ,:USERID
    FROM tp_pc_mould m
   WHERE m.mouldid = :mouldid";

                                OracleParameter[] parachg ={

                                                       new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, id, ParameterDirection.Input),
                                                       new OracleParameter(":changeID", OracleDbType.Int32, changeid, ParameterDirection.Input),                                                      
                                                       new OracleParameter(":MouldID", OracleDbType.Int32, row["MouldID"], ParameterDirection.Input),
                                                       new OracleParameter(":MOULDCODE", OracleDbType.Varchar2, row["MOULDCODE"], ParameterDirection.Input),
                                                       new OracleParameter(":REMARKS", OracleDbType.NVarchar2, row["Remarks"], ParameterDirection.Input),
                                                       new OracleParameter(":ACCOUNTID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input), 
                                                       new OracleParameter(":USERID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),     

                                                      };
                                // The history insert must run before the mould update, because its
                                // SELECT reads the current status as the before-status; in the
                                // other order it would record 2.
                                detailChg += trans.ExecuteNonQuery(insMouldHisSql, parachg);
                                // The old status is kept in premouldstatus, and the mould is set
                                // to status 2 and tied to the new detail row.
                                string updMould =
@"UPDATE tp_pc_mould m
   SET m.premouldstatus      = m.mouldstatus
      ,m.mouldstatus         = :mouldstatus
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
      ,m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid";

                                OracleParameter[] paraupd ={
                                                     new OracleParameter(":mouldstatus", OracleDbType.Int32, 2, ParameterDirection.Input),
                                                     new OracleParameter(":changeid", OracleDbType.Int32, changeid, ParameterDirection.Input),
                                                     new OracleParameter(":userid", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                                     new OracleParameter(":mouldid", OracleDbType.Int32, row["MouldID"], ParameterDirection.Input),
                                                       new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, id, ParameterDirection.Input)
                                                 };
                                detailChg += trans.ExecuteNonQuery(updMould, paraupd);

                            }

                            #endregion
                        }


                        #endregion
                    }
                    #endregion
                }

                #region 更新线首次使用时间

                // Sets the line's first-use date to the earliest BeginUsedDate among its detail
                // rows with valueflag '1'. nvl keeps the existing value when no such row exists.
                // groutingLineID is an int, so only digits are appended.
                string sql = "update TP_PC_GROUTINGLINE l"
                          + "    set l.beginuseddate ="
                          + "       nvl((select min(ld.beginuseddate)"
                          + "          from TP_PC_GROUTINGLINEDETAIL ld"
                          + "         where ld.groutinglineid = l.groutinglineid"
                          + "           and ld.valueflag = '1'),l.beginuseddate)"
                          + " where l.groutinglineid = " + groutingLineID;

                trans.ExecuteNonQuery(sql);
                #endregion
                // Commit happens only after all steps succeed, so the count, details, logs and
                // mould statuses are saved together.
                trans.Commit();
                trans.Disconnect();
            }
            catch (Exception ex)
            {
                // Rollback is attempted only on an open connection; if Connect itself failed,
                // there is nothing to roll back.
                if (trans.ConnState == System.Data.ConnectionState.Open)
                {
                    trans.Rollback();
                    trans.Disconnect();
                }
                // The exception is passed on to the caller after the rollback, so no result entity
                // is returned on this path.
                throw ex;
            }
            // Reached only after a commit.
            return resultEntity;
        }
    }
}
