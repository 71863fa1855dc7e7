/*
 * Swaps the mould entries of one grouting line inside a single Oracle transaction. Before any
 * write, every mould named in the input rows is locked with SELECT ... FOR UPDATE, and the call
 * fails with OtherStatus -100 if any of them has a status other than 1 or 3. The line header and
 * each existing detail are then matched on their OPTimeStamp, so stale input gives
 * CS_OPTIMESTAMPCHECK_ERROR and a rollback. For each input row the method retires the old detail,
 * inserts a replacement with a new sequence ID, and closes the GMouldRecord that the old detail
 * pointed to. Rows that carry a MouldID also re-link the mould output, write a change-history row
 * and move the mould to status 2.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Collections.Generic;

using Oracle.DataAccess.Client;

using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using System.Data.Common;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    /// <summary>
    /// PCModuleLogicDAL 的摘要说明
    /// </summary>
    public partial class PCModuleLogicDAL
    {
        //故障模具换上之后——更换模具功能，在原成型线关闭该模具，在新成型线登记该模具
        /// <summary>
        /// 更换工模明细
        /// </summary>
        /// <returns></returns>
        public static ServiceResultEntity ChangeGMouldEndGroutingLineDetail(DataTable dtGroutingLineDetail, SUserInfo user)
        {
            #region 定义
            // Returned as constructed on success; only the failure paths set Status, OtherStatus
            // and Message.
            ServiceResultEntity returnResult = new ServiceResultEntity();
            // Sums the rows affected by the detail, record, output, history and mould statements,
            // but not the header check or the BeginUsedDate update.
            int count = 0;
            // One transaction object carries every statement below, so one Commit or Rollback
            // covers the header, detail, record, output, history and mould changes together.
            IDBTransaction dBTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            #endregion

            #region 更改状态
            try
            {
                // The connection opens inside the try so the catch and finally blocks can test
                // ConnState and undo or close it.
                dBTransaction.Connect();

                #region 检查是否为在库模具

                // The DataTable filter leaves out rows whose MouldID is DBNull, so rows without a
                // mould skip the lock and status check.
                DataRow[] _rowsExist = dtGroutingLineDetail.Select("MouldID is not null");

                // With no mould rows, no lock or status check runs and processing goes straight to
                // the header update.
                if (_rowsExist != null && _rowsExist.Length > 0)
                {
                    // Duplicates are removed so each mould gets one bind parameter; the same
                    // MouldID may appear on several rows.
                    List<string> _mouldIDList = new List<string>();
                    foreach (DataRow _r in _rowsExist)
                    {
                        string _mouldID = _r["MouldID"].ToString();
                        if (!_mouldIDList.Contains(_mouldID))
                        {
                            _mouldIDList.Add(_mouldID);
                        }
                    }
                    List<string> _paramNames = new List<string>();
                    List<OracleParameter> _lockParms = new List<OracleParameter>();
                    List<OracleParameter> _checkParms = new List<OracleParameter>();
                    // Builds one numbered placeholder per mould, e.g. two IDs give "in
                    // (:MouldID0,:MouldID1)". Each query gets its own OracleParameter objects with
                    // the same names and values.
                    for (int _idx = 0; _idx < _mouldIDList.Count; _idx++)
                    {
                        string _paramName = ":MouldID" + _idx;
                        _paramNames.Add(_paramName);
                        _lockParms.Add(new OracleParameter(_paramName, OracleDbType.Varchar2, _mouldIDList[_idx], ParameterDirection.Input));
                        _checkParms.Add(new OracleParameter(_paramName, OracleDbType.Varchar2, _mouldIDList[_idx], ParameterDirection.Input));
                    }
                    string _mouldIDStr = string.Join(",", _paramNames);

                    // FOR UPDATE locks the mould rows until Commit or Rollback. The status checked
                    // next therefore cannot change before the history insert reads it and the
                    // mould update overwrites it.
                    string _sqllock = string.Format("select mouldid from tp_pc_mould m where m.mouldid in ({0}) for update", _mouldIDStr);

                    // The result is discarded; the statement runs only to take the locks.
                    dBTransaction.GetSqlResultToDt(_sqllock, _lockParms.ToArray());

                    // Any row returned is a mould in a status other than 1 or 3, the two states
                    // named in the failure message.
                    string _sql = string.Format("select mouldbarcode from tp_pc_mould m where m.mouldstatus not in (1,3) and m.mouldid in ({0})", _mouldIDStr);

                    DataTable _dtNotFindMould = dBTransaction.GetSqlResultToDt(_sql, _checkParms.ToArray());
                    if (_dtNotFindMould != null && _dtNotFindMould.Rows.Count > 0)
                    {
                        // The list is reused to collect barcodes for the message, e.g. "A01,A02"
                        // on the line after the message text.
                        _mouldIDList.Clear();
                        foreach (DataRow _r in _dtNotFindMould.Rows)
                        {
                            _mouldIDList.Add(_r["mouldbarcode"].ToString());
                        }
                        returnResult.Status = Constant.ServiceResultStatus.Fail;
                        returnResult.OtherStatus = -100;
                        returnResult.Message = "以下模具的状态不是【在库】或【待产】，不能添加到成型线。" + Environment.NewLine + string.Join(",", _mouldIDList);
                        // Leaves before any write, so there is nothing to undo; the finally block
                        // closes the connection.
                        return returnResult;
                    }
                }

                #endregion

                OracleParameter[] parm = null;
                StringBuilder sbSQL = new StringBuilder();
                // Set when an old detail no longer matches its timestamp. The loop then stops and
                // the transaction is rolled back at the end.
                bool allUpdorDel = false;

                //页面已经检验TimeStamp，但是没有锁定数据
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    // A no-op write on the header that succeeds only if the line still has the
                    // caller's OPTimeStamp and GMouldStatus 1. It also row-locks the header for
                    // the rest of the transaction. Line ID and timestamp come from the first row
                    // only.
                    sbSQL.Append("update TP_PC_GroutingLine set UpdateUserID=:UpdateUserID where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    parm = new OracleParameter[]{
                                                new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                new OracleParameter(":GroutingLineID",OracleDbType.Int32,dtGroutingLineDetail.Rows[0]["GroutingLineID"],ParameterDirection.Input),
                                                new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,dtGroutingLineDetail.Rows[0]["LineOPTimeStamp"],ParameterDirection.Input)
                                                };
                    int doneNum = dBTransaction.ExecuteNonQuery(sbSQL.ToString(), parm);
                    // Zero rows means the header changed since it was read or is not in status 1;
                    // nothing has been written yet, so rolling back and returning is enough.
                    if (doneNum == 0)
                    {
                        dBTransaction.Rollback();
                        dBTransaction.Disconnect();
                        returnResult.Status = Constant.ServiceResultStatus.Fail;
                        returnResult.OtherStatus = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                        return returnResult;
                    }
                }


                // IDs of moulds already given a history row and status change in this call, so
                // that a mould listed on several rows is moved only once.
                List<int> listAlreadyMould = new List<int>();
                // Holds the sequence ID of the detail inserted for the current row. It is reused
                // by the record, output, history and mould updates of that row.
                int? lastNewDetailID = null;
                //遍历当前成型线明细
                for (int i = 0; i < dtGroutingLineDetail.Rows.Count; i++)
                {
                    //锁住旧数据
                    sbSQL.Clear();
                    // Retires the old detail by setting valueflag to '0'. This matches only while
                    // it is still valid ('1'), has GMouldStatus 3 and still has the caller's
                    // OPTimeStamp, so a concurrent change makes it affect zero rows.
                    sbSQL.Append("update TP_PC_GroutingLineDetail set valueflag='0', UpdateUserID=:UpdateUserID where GroutingLineDetailID=:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp and valueflag = '1' and GMouldStatus=3");
                    parm = new OracleParameter[]{
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"],ParameterDirection.Input),
                                                new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,dtGroutingLineDetail.Rows[i]["OPTimeStamp"],ParameterDirection.Input)
                                                };
                    int doneNum = dBTransaction.ExecuteNonQuery(sbSQL.ToString(), parm);
                    // On a mismatch the loop stops; rows already processed stay in the transaction
                    // until the rollback at the end.
                    if (doneNum == 0)
                    {
                        allUpdorDel = true;
                        break;
                    }
                    count = count + doneNum;

                    //获取上一次工模明细ID
                    sbSQL.Clear();
                    // nvl turns a missing record link into 0, so lastGMouldRecordID is null only
                    // when the detail row itself is not found.
                    sbSQL.Append("select nvl(LastGMouldRecordID,0) as LastGMouldRecordID from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID");
                    parm = new OracleParameter[]{
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"],ParameterDirection.Input)
                                                };
                    DataSet dsLastChange = dBTransaction.GetSqlResultToDs(sbSQL.ToString(), parm);
                    int? lastGMouldRecordID = null;
                    if (dsLastChange != null && dsLastChange.Tables[0].Rows.Count > 0)
                    {
                        // That value becomes the new detail's LastGMouldRecordID and picks which
                        // GMouldRecord is closed below.
                        lastGMouldRecordID = Convert.ToInt32(dsLastChange.Tables[0].Rows[0]["LastGMouldRecordID"]);
                    }


                    sbSQL.Clear();
                    sbSQL.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                    // The ID is taken from the sequence first so it can be written into the new
                    // detail and then referenced by the later statements of this row.
                    lastNewDetailID = Convert.ToInt32(dBTransaction.GetSqlResultToStr(sbSQL.ToString(), null));

                    // Concatenating with "" turns both null and DBNull into an empty string, so
                    // either counts as "no mould".
                    if (dtGroutingLineDetail.Rows[i]["MouldID"] + "" == "")
                    {
                        // These writes go into the caller's DataTable, so the generated MouldCode
                        // also feeds ChangedMouldCode below and stays visible to the caller
                        // afterwards.
                        dtGroutingLineDetail.Rows[i]["MouldSource"] = "0";
                        dtGroutingLineDetail.Rows[i]["MouldCode"] = Guid.NewGuid().ToString();
                    }
                    //插入新数据
                    object gCount = dtGroutingLineDetail.Rows[i]["GroutingCount"];
                    sbSQL.Clear();
                    sbSQL.Append("insert into TP_PC_GroutingLineDetail");
                    sbSQL.Append("(");
                    sbSQL.Append("GroutingLineDetailID");
                    sbSQL.Append(",GroutingLineID");
                    sbSQL.Append(",GroutingMouldCode");
                    sbSQL.Append(",MouldSource");
                    sbSQL.Append(",MouldID");
                    sbSQL.Append(",MouldCode");
                    sbSQL.Append(",MouldOutputNo");
                    sbSQL.Append(",GoodsID");
                    sbSQL.Append(",StandardGroutingCount");
                    sbSQL.Append(",GroutingCount");
                    sbSQL.Append(",GMouldStatus");
                    sbSQL.Append(",BeginUsedDate");
                    sbSQL.Append(",EndUsedDate");
                    sbSQL.Append(",LastGMouldRecordID");
                    sbSQL.Append(",Remarks");
                    sbSQL.Append(",AccountID");
                    sbSQL.Append(",ValueFlag");
                    sbSQL.Append(",CreateUserID");
                    sbSQL.Append(",UpdateUserID");
                    sbSQL.Append(") ");
                    sbSQL.Append("Values (");
                    sbSQL.Append(" :GroutingLineDetailIDNew");
                    sbSQL.Append(",:GroutingLineID");
                    sbSQL.Append(",:GroutingMouldCode");
                    sbSQL.Append(",:MouldSource");
                    sbSQL.Append(",:MouldID");
                    sbSQL.Append(",:MouldCode");
                    sbSQL.Append(",:MouldOutputNo");
                    sbSQL.Append(",:GoodsID");
                    sbSQL.Append(",:StandardGroutingCount");
                    sbSQL.Append(",:GroutingCount");
                    // Literal values give the new detail GMouldStatus 1, BeginUsedDate of today
                    // with the time cut off, no EndUsedDate and ValueFlag 1.
                    sbSQL.Append(",1");
                    sbSQL.Append(",trunc(sysdate)");
                    sbSQL.Append(",null");
                    sbSQL.Append(",:LastGMouldRecordID");
                    sbSQL.Append(",:Remarks");
                    sbSQL.Append(",:AccountID");
                    sbSQL.Append(",1");
                    sbSQL.Append(",:CreateUserID");
                    sbSQL.Append(",:UpdateUserID");
                    sbSQL.Append(" )");
                    // Parameters are listed in a different order from the placeholders in the SQL
                    // text. The Remarks value comes from the "RreasonRemarks" column.
                    parm = new OracleParameter[]{
                                                new OracleParameter(":GroutingLineDetailIDNew",OracleDbType.Int32,lastNewDetailID,ParameterDirection.Input),
                                                new OracleParameter(":GroutingLineID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GroutingLineID"],ParameterDirection.Input),
                                                new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["GroutingMouldCode"],ParameterDirection.Input),
                                                new OracleParameter(":GoodsID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GoodsID"],ParameterDirection.Input),
                                                new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                                                new OracleParameter(":MouldSource",OracleDbType.Char,dtGroutingLineDetail.Rows[i]["MouldSource"],ParameterDirection.Input),
                                                new OracleParameter(":MouldID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldID"],ParameterDirection.Input),
                                                new OracleParameter(":MouldCode",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["MouldCode"],ParameterDirection.Input),
                                                new OracleParameter(":MouldOutputNo",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldOutputNo"],ParameterDirection.Input),
                                                new OracleParameter(":Remarks",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[i]["RreasonRemarks"],ParameterDirection.Input),
                                                new OracleParameter(":CreateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                new OracleParameter(":StandardGroutingCount",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["StandardGroutingCount"],ParameterDirection.Input),
                                                new OracleParameter(":GroutingCount",OracleDbType.Int32,(gCount==null || gCount==DBNull.Value)?0:gCount,ParameterDirection.Input),
                                                new OracleParameter(":LastGMouldRecordID",OracleDbType.Int32,lastGMouldRecordID,ParameterDirection.Input)
                                                };
                    count += dBTransaction.ExecuteNonQuery(sbSQL.ToString(), parm);

                    //上一个工模明细的工模记录结束，增加ChangedMouldCode和的ChangedDetailID


                    sbSQL.Clear();
                    // Closes the record the old detail linked to, with today's date as EndDate. It
                    // points the record at the replacement through ChangedDetailID and
                    // ChangedMouldCode. When lastGMouldRecordID is null, "=" matches no record and
                    // nothing is updated.
                    sbSQL.Append("Update TP_PC_GMouldRecord set EndDate=trunc(sysdate),Remarks=:Remarks,UpdateUserID=:UpdateUserID,ChangedMouldCode=:ChangedMouldCode, ChangedDetailID=:GroutingLineDetailID where GMouldRecordID=:GMouldRecordID");
                    parm = new OracleParameter[]{
                                                new OracleParameter(":Remarks",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["RecordRemarks"],ParameterDirection.Input),
                                                new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                new OracleParameter(":GMouldRecordID",OracleDbType.Int32,lastGMouldRecordID,ParameterDirection.Input),
                                                new OracleParameter(":ChangedMouldCode",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[i]["MouldCode"],ParameterDirection.Input),
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,lastNewDetailID,ParameterDirection.Input)
                                                };
                    count += dBTransaction.ExecuteNonQuery(sbSQL.ToString(), parm);

                    #region 登记产生模具换出入记录

                    // Rows without a mould end here, so they get no output link, history row or
                    // status change.
                    if (dtGroutingLineDetail.Rows[i]["MouldID"] + "" == "")
                    {
                        continue;
                    }

                    // Safe to convert here because the empty check just above has passed.
                    int mouldID = Convert.ToInt32(dtGroutingLineDetail.Rows[i]["MouldID"]);
                    object mouldOutputNo = dtGroutingLineDetail.Rows[i]["MouldOutputNo"];
                    // When an output number is given, that output of this mould is pointed at the
                    // new detail. This runs for every row, including repeat rows of the same
                    // mould.
                    if (mouldOutputNo != null && mouldOutputNo != DBNull.Value)
                    {
                        string sqlHistoryOutput = @"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid and m.OutputNo=:OutputNo";
                        OracleParameter[] parmHistoryOutput = new OracleParameter[]
                                                {
                                                new OracleParameter(":OutputNo",OracleDbType.Int32,mouldOutputNo,ParameterDirection.Input),
                                                new OracleParameter(":mouldid",OracleDbType.Int32,mouldID,ParameterDirection.Input),
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,lastNewDetailID,ParameterDirection.Input)
                                                };
                        count += dBTransaction.ExecuteNonQuery(sqlHistoryOutput, parmHistoryOutput);
                    }
                    
                    //下一个模具循环，避免换两次模
                    if (listAlreadyMould.Contains(mouldID))
                    {
                        continue;
                    }
                    listAlreadyMould.Add(mouldID);


                    // The history ID is drawn first so it can be stored both in the history row
                    // and in the mould's lastchangehistoryid.
                    int changeID = Convert.ToInt32(dBTransaction.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual ", null));
                    // This must run before the mould update below because it reads m.mouldstatus
                    // as it was before the change. decode maps status 1 to operation type 6 and
                    // flag '2', and status 3 to 10 and '0'. The locked status check means no other
                    // status reaches this point.
                    string sqlHistory = @"INSERT INTO tp_pc_mouldchangehistory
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
                    // The MOULDCODE value is the row's MouldCode; for mould rows it is the
                    // caller's value, because the GUID is only generated when MouldID is empty.
                    parm = new OracleParameter[]
                                                {
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,lastNewDetailID,ParameterDirection.Input),
                                                new OracleParameter(":changeID",OracleDbType.Int32,changeID,ParameterDirection.Input),
                                                new OracleParameter(":MouldID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldID"],ParameterDirection.Input),
                                                new OracleParameter(":MOULDCODE",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[i]["MOULDCODE"],ParameterDirection.Input),
                                                new OracleParameter(":REMARKS",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["RecordRemarks"],ParameterDirection.Input),
                                                new OracleParameter(":ACCOUNTID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                                                new OracleParameter(":USERID",OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                                                };
                    count += dBTransaction.ExecuteNonQuery(sqlHistory, parm);

                    //更新模具的状态为生产中
                    sqlHistory = @"UPDATE tp_pc_mould m
   SET m.premouldstatus      = m.mouldstatus
      ,m.mouldstatus         = :mouldstatus
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
      ,m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid";
                    //准备参数
                    parm = new OracleParameter[]
                                                {
                                                new OracleParameter(":mouldstatus",OracleDbType.Int32,2,ParameterDirection.Input),
                                                new OracleParameter(":changeid",OracleDbType.Int32,changeID,ParameterDirection.Input),
                                                new OracleParameter(":userid",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                                                new OracleParameter(":mouldid",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldID"],ParameterDirection.Input),
                                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,lastNewDetailID,ParameterDirection.Input)
                                                };
                    // Keeps the previous status in premouldstatus, sets status 2 and links the
                    // mould to the history row and the new detail.
                    count += dBTransaction.ExecuteNonQuery(sqlHistory, parm);
                    #endregion

                }

                //将起始日期改为最小日期:BeginUsedDate
                string sqlBeginUsedDate = @"update TP_PC_GROUTINGLINE l
   set l.beginuseddate =
       (select min(ld.beginuseddate)
          from TP_PC_GROUTINGLINEDETAIL ld
         where ld.groutinglineid = l.groutinglineid
           and ld.valueflag = '1')" + " where l.groutinglineid = :GroutingLineID";
                // Uses the first row's GroutingLineID, as the header check did. This update also
                // runs when a mismatch stopped the loop, but the rollback below undoes it.
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    parm = new OracleParameter[]
                                                {
                                                new OracleParameter(":GroutingLineID",OracleDbType.Int32,dtGroutingLineDetail.Rows[0]["GroutingLineID"],ParameterDirection.Input)
                                                };

                    dBTransaction.ExecuteNonQuery(sqlBeginUsedDate, parm);
                }

                // Commit happens only when every old detail matched its timestamp; otherwise every
                // write of the call is undone, even those of rows already finished.
                if (allUpdorDel == true)
                {
                    returnResult.Status = Constant.ServiceResultStatus.Fail;
                    returnResult.OtherStatus = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    dBTransaction.Rollback();
                    dBTransaction.Disconnect();
                }
                else
                {
                    dBTransaction.Commit();
                    dBTransaction.Disconnect();

                }
            }
            catch (Exception ex)
            {
                #region 回滚
                // The rollback only runs if the connection is still open; the exception is then
                // passed on to the caller.
                if (dBTransaction.ConnState == ConnectionState.Open)
                {
                    dBTransaction.Rollback();
                    dBTransaction.Disconnect();
                }
                #endregion
                throw ex;
            }
            finally
            {
                // Also reached after the early -100 return, which calls neither Commit nor
                // Rollback itself.
                if (dBTransaction.ConnState == ConnectionState.Open)
                    dBTransaction.Disconnect();
            }
            #endregion
            // On success Status, OtherStatus and Message keep the values from construction, and
            // count is not copied into the result.
            return returnResult;
        }
    }
}
