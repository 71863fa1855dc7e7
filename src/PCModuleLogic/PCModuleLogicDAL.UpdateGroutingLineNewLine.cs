/*
 * Updates a grouting line and attaches moulds to it, all inside one Oracle transaction that is
 * committed only at the very end. First it locks the moulds named in the new detail rows and
 * rejects the call if any of them has a status other than 1 or 3. It then updates the line header
 * under an optimistic timestamp check, updates the existing detail rows, and inserts the new ones.
 * For each distinct mould it writes a change-history row and sets the mould's status. It may also
 * replace the line's user list, and finally recomputes the line's begin date; every early exit
 * rolls back first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Net.Mail;
using System.Net.Mime;

using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Oracle.DataAccess;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        #region 灌浆线管理

        /// <summary>
        /// 模具挂在这条成型线
        /// </summary>
        /// <param name="groutingLineEntity"></param>
        /// <param name="detailList"></param>
        /// <param name="detailUserList"></param>
        /// <param name="UpdatedetailList"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static ServiceResultEntity UpdateGroutingLine_NewLine(GroutingLineEntity groutingLineEntity, DataTable detailList, DataTable detailUserList, DataTable UpdatedetailList, SUserInfo user)
        {
            // Only the failure paths set Status and OtherStatus; on success this object is
            // returned exactly as constructed.
            ServiceResultEntity result = new ServiceResultEntity();
            int iResult = 0;

            // The same transaction object carries every statement below, so one rollback undoes
            // all writes made so far, including the header update.
            IDBTransaction dBTransactionMes = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dBTransactionMes.Connect();
                 // The accounting date from the shared helper becomes BeginUsedDate for every
                 // detail row inserted below, rather than the clock time.
                 DateTime accountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(dBTransactionMes, user);

                StringBuilder sbContent = new StringBuilder();
                 // ValueFlag is written from ValueFlag2, while the end-date choice below looks at
                 // VALUEFLAG, so both entity properties must be set consistently by the caller.
                 sbContent.Append("update TP_PC_GroutingLine SET ");

                sbContent.Append("MouldQuantity=:MouldQuantity,");
                sbContent.Append("GMouldTypeID=:GMouldTypeID,");
                sbContent.Append("UserID=:UserID,");
                sbContent.Append("MonitorID=:MonitorID,");
                sbContent.Append("HighPressureFlag=:HighPressureFlag,");
                sbContent.Append("Remarks=:Remarks,");
                sbContent.Append("AccountID=:AccountID,");
                sbContent.Append("ValueFlag=:ValueFlag2,");
                sbContent.Append("EndUsedDate=:EndUsedDate,");
                sbContent.Append("UpdateTime=:UpdateTime,");
                sbContent.Append("UpdateUserID=:UpdateUserID,");
                sbContent.Append("UserCount=:UserCount");

                // The update matches zero rows if the line is missing, its OPTimeStamp changed
                // since the caller read it, or its GMouldStatus is not 1. All three show up as the
                // same timestamp error below.
                sbContent.Append(" where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");

                // The entity itself is modified here: flag 0 stamps the current time as the end
                // date, and any other value clears it to null.
                if (groutingLineEntity.VALUEFLAG == 0)
                {
                    groutingLineEntity.ENDUSEDDATE = DateTime.Now;
                }
                else
                {
                    groutingLineEntity.ENDUSEDDATE = null;
                }
                int detail_Qty = 0;
                if (detailList != null)
                {
                    // DataTable.Select skips rows whose MouldID is DBNull, so only detail rows
                    // that actually carry a mould take part in the lock and status check.
                    var rows = detailList.Select("MouldID is not null");
                    if (rows != null && rows.Length > 0)
                    {
                        // Removes duplicates while keeping first-seen order, e.g. MouldIDs 5, 7, 5
                        // give the list [5, 7].
                        List<string> ls = new List<string>();
                        foreach (var mouldRow in rows)
                        {
                            var mouldid = mouldRow["MouldID"].ToString();
                            if(!ls.Contains(mouldid))
                            {
                                ls.Add(mouldid);
                            }
                        }
                        // Builds one bind placeholder per distinct mould, e.g. two IDs give
                        // ":MouldID0,:MouldID1", so the IN list never has values pasted into the
                        // SQL text.
                        var mouldids = string.Join(",", ls.Select((id, n) => ":MouldID" + n));
                        // A factory rather than a single array, so each of the two queries below
                        // gets its own freshly built parameter objects with the same names and
                        // values.
                        Func<OracleParameter[]> mouldParams = () => ls.Select((id, n) => new OracleParameter(":MouldID" + n, OracleDbType.Varchar2, id, ParameterDirection.Input)).ToArray();
                        // The result is discarded. The FOR UPDATE is what matters: it locks these
                        // mould rows until commit or rollback, so their status cannot change
                        // between this check and the status update later in the loop.
                        string sql = "select mouldid from tp_pc_mould m where m.mouldid in (" + mouldids + ") for update";
                         dBTransactionMes.GetSqlResultToDt(sql, mouldParams());


                        // Any listed mould whose status is neither 1 nor 3 blocks the whole call;
                        // the barcodes of those moulds are collected for the message.
                        sql = "select mouldbarcode from tp_pc_mould m where m.mouldstatus not in (1,3) and m.mouldid in (" + mouldids + ")";
                        var mouldTable = dBTransactionMes.GetSqlResultToDt(sql, mouldParams());
                        if (mouldTable != null && mouldTable.Rows.Count > 0)
                        {
                            // The ID list is no longer needed at this point, so it is reused to
                            // hold the offending barcodes for the message.
                            ls.Clear();
                            foreach (DataRow mouldTableRow in mouldTable.Rows)
                            {
                                ls.Add(mouldTableRow["mouldbarcode"].ToString());
                            }
                            // Rolling back releases the row locks taken just above.
                            dBTransactionMes.Rollback();
                            dBTransactionMes.Disconnect();
                            result.Status = Constant.ServiceResultStatus.Fail;
                            // -100 sets this status rejection apart from the -2 duplicate-code
                            // failure and the timestamp error.
                            result.OtherStatus = -100;
                            result.Message = "以下模具的状态不是【在库】或【待产】，不能添加到成型线。" + Environment.NewLine + string.Join(",", ls);
                            return result;
                        }

                    }
                    // Counts every new detail row, including those without a mould, and then adds
                    // the updated rows. For example, 3 new plus 2 updated rows store MouldQuantity
                    // 5.
                    detail_Qty = detailList.Rows.Count;
                }
                if (UpdatedetailList != null)
                {
                    detail_Qty += UpdatedetailList.Rows.Count;
                }
                // UserCount reads detailUserList.Rows.Count, so detailUserList must be non-null
                // even when the user table is not rewritten below.
                OracleParameter[] oraParam ={
                                        new OracleParameter(":MouldQuantity",OracleDbType.Decimal,detail_Qty,ParameterDirection.Input),
                                        new OracleParameter(":GMouldTypeID",OracleDbType.Int32,groutingLineEntity.MOULDTYPEID,ParameterDirection.Input),
                                        new OracleParameter(":UserID",OracleDbType.Int32,groutingLineEntity.USERID,ParameterDirection.Input),
                                        new OracleParameter(":MonitorID",OracleDbType.Int32,groutingLineEntity.MonitorID,ParameterDirection.Input),
                                        new OracleParameter(":Remarks",OracleDbType.NVarchar2,groutingLineEntity.REMARKS,ParameterDirection.Input),
                                        new OracleParameter(":AccountID",OracleDbType.Int32,groutingLineEntity.ACCOUNTID,ParameterDirection.Input),
                                        new OracleParameter(":ValueFlag2",OracleDbType.Char,groutingLineEntity.ValueFlag2,ParameterDirection.Input),
                                        new OracleParameter(":EndUsedDate",OracleDbType.Date,groutingLineEntity.ENDUSEDDATE,ParameterDirection.Input),
                                        new OracleParameter(":HighPressureFlag",OracleDbType.Char,groutingLineEntity.HIGHPRESSUREFLAG,ParameterDirection.Input),
                                        new OracleParameter(":UpdateTime",OracleDbType.Date,DateTime.Now,ParameterDirection.Input),
                                        new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),

                                        new OracleParameter(":GroutingLineID",OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID,ParameterDirection.Input),
                                        new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,groutingLineEntity.OPTIMESTAMP,ParameterDirection.Input),
                                        new OracleParameter(":UserCount",OracleDbType.Int32,detailUserList.Rows.Count,ParameterDirection.Input)
                                          };
                iResult = dBTransactionMes.ExecuteNonQuery(sbContent.ToString(), oraParam);
                // Zero affected rows means the WHERE clause above did not match. The caller
                // receives the timestamp-check code and no other change is kept.
                if (iResult == 0)
                {
                    dBTransactionMes.Rollback();
                    dBTransactionMes.Disconnect();

                    result.Status = Constant.ServiceResultStatus.Fail;
                    result.OtherStatus = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    return result;
                }

                if (UpdatedetailList != null)
                {
                    // Existing detail rows are updated by their own ID. The affected count is
                    // overwritten and never checked, so a missing detail ID passes silently.
                    foreach (DataRow om in UpdatedetailList.Rows)
                    {
                        sbContent.Clear();
                        sbContent.Append("Update TP_PC_GroutingLineDetail set Remarks=:Remarks,UpdateUserID=:UpdateUserID,StandardGroutingCount=:StandardGroutingCount where GroutingLineDetailID=:GroutingLineDetailID");

                        OracleParameter[] omParam ={
                                              new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,om["GROUTINGLINEDETAILID"],ParameterDirection.Input),
                                              new OracleParameter(":Remarks",OracleDbType.NVarchar2,om["REMARKS"],ParameterDirection.Input),
                                              new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                        new OracleParameter(":StandardGroutingCount",OracleDbType.Decimal,om["StandardGroutingCount"],ParameterDirection.Input)
                                                 };

                        iResult = dBTransactionMes.ExecuteNonQuery(sbContent.ToString(), omParam);
                    }
                }

                if (detailList != null)
                {
                    // Records the moulds already given a history row and status change in this
                    // call. A mould repeated in several detail rows still gets one detail insert
                    // per row, but only one history entry.
                    List<int> list = new List<int>();
                    foreach (DataRow row in detailList.Rows)
                    {
                        #region 检查组合码
                        // A false return aborts with OtherStatus -2 and rolls back everything done
                        // so far, including the header update and any rows inserted in earlier
                        // iterations.
                        if (!GroutingLineDetailCodeIsRepeat(row["GROUTINGMOULDCODE"].ToString(), user.AccountID))
                        {
                            dBTransactionMes.Rollback();
                            dBTransactionMes.Disconnect();

                            result.Status = Constant.ServiceResultStatus.Fail;
                            result.OtherStatus = -2;
                            return result;
                        }
                        #endregion

                        sbContent.Clear();
                        sbContent.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                        // The sequence value becomes the new detail's ID and is reused to link the
                        // mould output, the history row and the mould record to this detail.
                        int ID = Convert.ToInt32(dBTransactionMes.GetSqlResultToStr(sbContent.ToString()));

                        sbContent.Clear();
                        sbContent.Append("Insert into TP_PC_GroutingLineDetail");
                        sbContent.Append("(GroutingLineDetailID,GroutingLineID,GroutingMouldCode,GoodsID,StandardGroutingCount,GroutingCount,");
                        sbContent.Append("GMouldStatus,BeginUsedDate,Remarks,AccountID,");
                        sbContent.Append("MouldSource,MouldID,MouldCode,MouldOutputNo,");
                        sbContent.Append("CreateUserID,UpdateUserID)");
                        sbContent.Append("Values(:GroutingLineDetailID,:GroutingLineID,:GroutingMouldCode,:GoodsID,:StandardGroutingCount,:GroutingCount,");
                        sbContent.Append(":GMouldStatus,:BeginUsedDate,:Remarks,:AccountID,");
                        sbContent.Append(":MouldSource,:MouldID,:MouldCode,:MouldOutputNo,");
                        sbContent.Append(":CreateUserID,:UpdateUserID)");

                        OracleParameter[] oraputParam ={
                                                            new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,ID,ParameterDirection.Input),
                                                            new OracleParameter(":GroutingLineID",OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID,ParameterDirection.Input),
                                                            new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2,row["GROUTINGMOULDCODE"],ParameterDirection.Input),
                                                            new OracleParameter(":GoodsID",OracleDbType.Int32,row["GOODSID"],ParameterDirection.Input),
                                                            new OracleParameter(":StandardGroutingCount",OracleDbType.Decimal,row["StandardGroutingCount"],ParameterDirection.Input),
                                                            new OracleParameter(":GroutingCount",OracleDbType.Decimal,row["GROUTINGCOUNT"],ParameterDirection.Input),
                                                            new OracleParameter(":GMouldStatus",OracleDbType.Int32,1,ParameterDirection.Input),
                                                            new OracleParameter(":BeginUsedDate",OracleDbType.Date,accountDate,ParameterDirection.Input),
                                                            new OracleParameter(":Remarks",OracleDbType.NVarchar2,row["REMARKS"],ParameterDirection.Input),
                                                            new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                                                            new OracleParameter(":CreateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                            new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),

                                                            new OracleParameter(":MouldSource",OracleDbType.Char,row["MouldSource"],ParameterDirection.Input),
                                                            new OracleParameter(":MouldID",OracleDbType.Int32,row["MouldID"],ParameterDirection.Input),
                                                            new OracleParameter(":MouldCode",OracleDbType.NVarchar2,row["MouldCode"],ParameterDirection.Input),
                                                            new OracleParameter(":MouldOutputNo",OracleDbType.Int32,row["MouldOutputNo"],ParameterDirection.Input)
                                        };

                        // New details always start with GMouldStatus 1 and the accounting date as
                        // BeginUsedDate; their affected count is not checked.
                        iResult = dBTransactionMes.ExecuteNonQuery(sbContent.ToString(), oraputParam);

                        // Concatenating DBNull with "" yields "", so a row without a mould stops
                        // after its detail insert and gets no output link, history or status
                        // change.
                        if (row["MouldID"] + "" == "")
                        {
                            continue;
                        }
                        int mouldid = Convert.ToInt32(row["MouldID"]);
                        object outputno = row["MouldOutputNo"];
                        // The output number is optional. When present, that one output slot of the
                        // mould is pointed at the new detail row.
                        if (outputno != null && outputno != DBNull.Value)
                        {
                            #region
                            string sqlText = @"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid and m.OutputNo=:OutputNo";
                             OracleParameter[] parms ={
                        new OracleParameter(":OutputNo",OracleDbType.Int32,outputno,ParameterDirection.Input),
                        new OracleParameter(":mouldid",OracleDbType.Int32,mouldid,ParameterDirection.Input),
                         new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,ID,ParameterDirection.Input)};
                            iResult += dBTransactionMes.ExecuteNonQuery(sqlText, parms);

                            #endregion
                        }

                        // Moulds already handled earlier in this loop are skipped here, after
                        // their output link, to avoid a second history row and status change.
                        if (list.Contains(mouldid))
                        {
                            continue;
                        }

                        list.Add(mouldid);
                        // The history ID is taken from its own sequence and also stored on the
                        // mould as lastchangehistoryid in the next update.
                        int changeID = Convert.ToInt32(dBTransactionMes.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual "));
                        // This insert copies the mould's current status, so it must run before the
                        // status update that follows. decode maps status 1 to operation type 6
                        // with flag '2', and status 3 to type 10 with flag '0'. The after-status 2
                        // matches the value the next update sets.
                        string historySql = @"INSERT INTO tp_pc_mouldchangehistory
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
                        OracleParameter[] parms1 ={
                                                      new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,ID,ParameterDirection.Input),
                                                      new OracleParameter(":changeID",OracleDbType.Int32,changeID,ParameterDirection.Input),
                                                      new OracleParameter(":MouldID",OracleDbType.Int32,row["MouldID"],ParameterDirection.Input),
                                                      new OracleParameter(":MOULDCODE",OracleDbType.Varchar2,row["MOULDCODE"],ParameterDirection.Input),
                                                      new OracleParameter(":REMARKS",OracleDbType.NVarchar2,row["Remarks"],ParameterDirection.Input),
                                                      new OracleParameter(":ACCOUNTID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                                                      new OracleParameter(":USERID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                        };
                        iResult += dBTransactionMes.ExecuteNonQuery(historySql, parms1);
                        // Keeps the old status in premouldstatus, then sets status 2 and ties the
                        // mould to this history row and detail line.
                        historySql = @"UPDATE tp_pc_mould m
   SET m.premouldstatus      = m.mouldstatus
      ,m.mouldstatus         = :mouldstatus
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
      ,m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid";
                        OracleParameter[] parms2 ={
                                                      new OracleParameter(":mouldstatus",OracleDbType.Int32,2,ParameterDirection.Input),
                                                      new OracleParameter(":changeid",OracleDbType.Int32,changeID,ParameterDirection.Input),
                                                      new OracleParameter(":userid",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                      new OracleParameter(":mouldid",OracleDbType.Int32,row["MouldID"],ParameterDirection.Input),
                                                  new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,ID,ParameterDirection.Input),
                        };
                        iResult += dBTransactionMes.ExecuteNonQuery(historySql, parms2);
                    }
                }

                // When GROUTINGLINEIDS is null, the user list is replaced wholesale: all existing
                // users of the line are deleted, then each row of detailUserList is inserted.
                // Otherwise the user table is left untouched, though UserCount above still
                // reflects detailUserList.
                if (groutingLineEntity.GROUTINGLINEIDS == null)     //修改
                {
                    string sqlSt = "delete from TP_PC_GroutingUser where GroutingLineID=:GroutingLineID";
                    OracleParameter[] deleteParam ={
                                              new OracleParameter(":GroutingLineID",OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID,ParameterDirection.Input)
                                              };
                    iResult += dBTransactionMes.ExecuteNonQuery(sqlSt, deleteParam);
                    foreach (DataRow row in detailUserList.Rows)
                    {
                        sbContent.Clear();
                        sbContent.Append("Insert into TP_PC_GroutingUser");
                        sbContent.Append("(GroutingLineID,UserID,Remarks)");
                        sbContent.Append("Values(:GroutingLineID,:UserID,:Remarks)");
                        OracleParameter[] oraUserParam ={
                                              new OracleParameter(":GroutingLineID",OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID,ParameterDirection.Input),
                                              new OracleParameter(":UserID",OracleDbType.Int32,row["USERID"],ParameterDirection.Input),
                                              new OracleParameter(":Remarks",OracleDbType.NVarchar2,row["REMARK"],ParameterDirection.Input)
                                              };
                        iResult += dBTransactionMes.ExecuteNonQuery(sbContent.ToString(), oraUserParam);
                    }
                }

                string sql_txt;
                // Sets the line's begin date to the earliest begin date among its detail rows with
                // valueflag '1'. For example, details starting on the 3rd and the 5th give the
                // 3rd; nvl keeps the current date when no such detail exists.
                sql_txt = "update TP_PC_GROUTINGLINE l"
+"    set l.beginuseddate ="
+"       nvl((select min(ld.beginuseddate)"
+"          from TP_PC_GROUTINGLINEDETAIL ld"
+"         where ld.groutinglineid = l.groutinglineid"
+"           and ld.valueflag = '1'),l.beginuseddate)"
+" where l.groutinglineid = :GroutingLineID";
                OracleParameter[] lineParam ={
                                              new OracleParameter(":GroutingLineID",OracleDbType.Int32,groutingLineEntity.GROUTINGLINEID,ParameterDirection.Input)
                                              };
                dBTransactionMes.ExecuteNonQuery(sql_txt, lineParam);
                // The only commit. Everything before it, including the FOR UPDATE locks, stays
                // pending until this point.
                dBTransactionMes.Commit();
                dBTransactionMes.Disconnect();
            }
            catch (Exception ex)
            {
                // Rolls back only while the connection is still open, e.g. not when Connect itself
                // failed. The exception then propagates to the caller.
                if (dBTransactionMes.ConnState == ConnectionState.Open)
                {
                    dBTransactionMes.Rollback();
                    dBTransactionMes.Disconnect();
                }
                throw ex;
            }
            // Reached only after a successful commit; every failure path has already returned or
            // thrown.
            return result;
        }
        #endregion
    }
}
