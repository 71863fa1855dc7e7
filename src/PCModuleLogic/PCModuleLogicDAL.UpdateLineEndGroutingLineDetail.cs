/*
 * Replaces the detail rows of one grouting line inside a single Oracle transaction and records the
 * mould changes that go with them. The moulds named in the input are locked and checked first, and
 * then the line's timestamp is verified. Each input row then deactivates its old detail row,
 * inserts a new active one, and closes the old detail's mould record. Rows that carry a mould also
 * link the mould output, write one change-history row per mould and set that mould to status 2.
 * The line's begin date is then recomputed, and the work is committed only if every row's
 * timestamp check succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using System.Data;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Service.PCModuleLogic;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// Each row of dtGroutingLineDetail describes an existing active detail row to be replaced,
        /// and its columns are copied into the new row. Row 0 alone supplies the line ID and line
        /// timestamp for the checks on the line. The caller's table is changed in place when a
        /// MouldCode is blank. Failures come back as Status Fail with OtherStatus -100 for bad
        /// mould statuses or the timestamp-check code for concurrency conflicts, while database
        /// exceptions are rethrown.
        /// </summary>
        public static ServiceResultEntity UpdateLineEndGroutingLineDetail(DataTable dtGroutingLineDetail, Int32 goodsID, SUserInfo user)
        {
            ServiceResultEntity _sre = new ServiceResultEntity();
            Int32 iresult = 0;
            // Every statement below runs through this one transaction object, so nothing is
            // visible to others until the Commit near the end.
            IDBTransaction its = ClsDbFactory.CreateDBTransaction(DataManager.DataBaseType, DataManager.ConnectionString);

            try
            {
                // All later queries need an open connection.
                its.Connect();
                #region 判断模具状态
                //获取组整列表中的模具编码，然后判断模具状态
                DataRow[] drs = dtGroutingLineDetail.Select("MouldID is not null");
                // The rows are filtered on MouldID, so rows without a mould skip the mould lock
                // and the status check entirely.
                if (drs != null && drs.Length > 0)
                {
                    List<string> mouldBarcodes = new List<string>();
                    foreach (DataRow item in drs)
                    {
                        // Duplicate mould IDs are dropped so that each mould gets one bind
                        // variable.
                        string mouldID = item["MouldID"].ToString();
                        if (!mouldBarcodes.Contains(mouldID))
                        {
                            mouldBarcodes.Add(mouldID);
                        }
                    }
                    List<string> mouldParaNames = new List<string>();
                    List<OracleParameter> lockParas = new List<OracleParameter>();
                    List<OracleParameter> statusParas = new List<OracleParameter>();
                    // Builds numbered bind names, so two distinct moulds give
                    // ":MouldID0,:MouldID1" for the IN list. Two parameter lists with equal values
                    // are built so each of the two queries receives its own set of parameter
                    // objects.
                    for (int index = 0; index < mouldBarcodes.Count; index++)
                    {
                        string paraName = ":MouldID" + index;
                        mouldParaNames.Add(paraName);
                        lockParas.Add(new OracleParameter(paraName, OracleDbType.Varchar2, mouldBarcodes[index], ParameterDirection.Input));
                        statusParas.Add(new OracleParameter(paraName, OracleDbType.Varchar2, mouldBarcodes[index], ParameterDirection.Input));
                    }
                    string str = string.Join(",", mouldParaNames);
                    
                    #region 加锁
                    // SELECT ... FOR UPDATE holds row locks on these moulds until commit or
                    // rollback, so the status read next cannot change under other transactions
                    // before this method updates the moulds.
                    string lockMouldsql = "select mouldid from tp_pc_mould m where m.mouldid in (" + str + ") for update";
                    its.GetSqlResultToDt(lockMouldsql, lockParas.ToArray());
                    #endregion
                    
                    // Any mould returned here has a status other than 1 or 3, which the message
                    // below treats as the only states allowed onto a line.
                    string selectMouldsql = "select mouldbarcode from tp_pc_mould m where m.mouldstatus not in (1,3) and m.mouldid in (" + str + ")";
                    DataTable dtMould = its.GetSqlResultToDt(selectMouldsql, statusParas.ToArray());
                    // The deduplicated ID list is reused to collect the offending barcodes for the
                    // message.
                    if (dtMould != null && dtMould.Rows.Count > 0)
                    {
                        //有不是【在库】【待产】状态的模具，返回不能添加到成型线
                        mouldBarcodes.Clear();
                        foreach (DataRow item in dtMould.Rows)
                        {
                            mouldBarcodes.Add(item["mouldbarcode"].ToString());
                        }
                        _sre.Status = ServiceResultStatus.Fail;
                        _sre.OtherStatus = -100;
                        _sre.Message = "以下模具的状态不是【在库】或【待产】，不能添加到成型线。" + Environment.NewLine + string.Join(",", mouldBarcodes);

                        // Returns before any row is changed, and the finally block closes the
                        // connection.
                        return _sre;
                    }
                }
                #endregion

                #region 修改状态
                OracleParameter[] parasMod = null;
                StringBuilder strFroUp = new StringBuilder();
                Boolean optimeflag = false;
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    // Acts as an optimistic concurrency check on the line itself. It matches only
                    // if the line still has the timestamp the caller read and GMouldStatus 1.
                    // Setting UpdateUserID is the only change it makes.
                    strFroUp.Append("update TP_PC_GroutingLine set UpdateUserID=" + user.UserID + " where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");

                    parasMod = new OracleParameter[] { 
                        new OracleParameter (":OPTimeStamp",OracleDbType.TimeStamp ,dtGroutingLineDetail.Rows[0]["LineOPTimeStamp"],ParameterDirection.Input),
                        new OracleParameter (":GroutingLineID",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[0]["GroutingLineID"],ParameterDirection.Input)
                     };
                    Int32 icountF = its.ExecuteNonQuery(strFroUp.ToString(), parasMod);
                    // Zero rows means the line changed since it was read or is no longer in status
                    // 1, so everything is rolled back and the timestamp error code is returned
                    // without a message.
                    if (icountF == 0)
                    {
                        its.Rollback();
                        its.Disconnect();
                        _sre.Status = ServiceResultStatus.Fail;
                        _sre.OtherStatus = (int)ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                        return _sre;


                    }
                }

                #endregion
                #region 修改备注为空的状态为无效
                // Holds the moulds already handled in this call, so a mould that appears on
                // several rows gets a single history row and status change.
                List<int> lstChangeMouldID = new List<int>();//一个成型线本次添加模具列表，用于一种模具情况下只记录一次模具状态变更记录、

                for (int i = 0; i < dtGroutingLineDetail.Rows.Count; i++)
                {
                    StringBuilder strFor = new StringBuilder();
                    // Deactivates the old detail only while it is still active, in GMouldStatus 4
                    // and at the caller's timestamp. Any other state counts as a concurrent
                    // change.
                    string striDelete = "update TP_PC_GroutingLineDetail set valueflag='0', UpdateUserID=:UpdateUserID where GroutingLineDetailID=:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp and valueflag='1' and GMouldStatus=4";
                    parasMod = new OracleParameter[] {  
                        new OracleParameter (":GroutingLineDetailID",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"],ParameterDirection.Input),
                         new OracleParameter (":UpdateUserID",OracleDbType.Int32 ,user.UserID,ParameterDirection.Input),
                        new OracleParameter (":OPTimeStamp",OracleDbType.TimeStamp ,dtGroutingLineDetail.Rows[i]["OPTimeStamp"],ParameterDirection.Input)
                     };
                    Int32 iUp = its.ExecuteNonQuery(striDelete, parasMod);
                    // The first failed row stops the loop and leaves later rows unprocessed. The
                    // line begin-date update still runs, but optimeflag makes the final step roll
                    // everything back.
                    if (iUp == 0)
                    {
                        optimeflag = true;
                        break;
                    }
                    else
                    {
                        iresult = iresult + iUp;
                    }
                    strFor.Clear();
                    // nvl turns a null record ID into 0, so LastGMouldRecordID stays null only
                    // when the detail row is not found at all.
                    strFor.Append("select nvl(LastGMouldRecordID,0) as LastGMouldRecordID from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID");
                    parasMod = new OracleParameter[] {  
                        new OracleParameter (":GroutingLineDetailID",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[i]["GroutingLineDetailID"],ParameterDirection.Input)
                     };
                    DataSet dstLastGMouldRecordID = its.GetSqlResultToDs(strFor.ToString(), parasMod);
                    Int32? LastGMouldRecordID = null;
                    if (dstLastGMouldRecordID != null && dstLastGMouldRecordID.Tables[0].Rows.Count > 0)

                    {
                        LastGMouldRecordID = Convert.ToInt32(dstLastGMouldRecordID.Tables[0].Rows[0]["LastGMouldRecordID"]);
                    }
                    strFor.Clear();
                    strFor.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                    // The new detail's key comes from the sequence, so it is known here and can be
                    // written into the mould record, output, history and mould rows below.
                    Int32? GroutingLineDetailIDNew = Convert.ToInt32(its.GetSqlResultToStr(strFor.ToString(), null));
                    // Appending string.Empty turns both null and DBNull into "", so any blank code
                    // is replaced. The GUID is written back into the caller's DataTable and then
                    // used as MouldCode and ChangedMouldCode.
                    if (dtGroutingLineDetail.Rows[i]["MouldCode"] + string.Empty == string.Empty)//无编码的模具
                    {
                        dtGroutingLineDetail.Rows[i]["MouldCode"] = Guid.NewGuid().ToString();
                    }

                    strFor.Clear();
                    // The new detail starts as GMouldStatus 1, active (ValueFlag 1), with
                    // BeginUsedDate set to today's date without time and no end date. It inherits
                    // the old detail's LastGMouldRecordID so the mould record chain continues.
                    strFor.Append("insert into TP_PC_GroutingLineDetail");
                    strFor.Append("(");
                    strFor.Append("GroutingLineDetailID");
                    strFor.Append(",GroutingLineID");
                    strFor.Append(",GroutingMouldCode");
                    strFor.Append(",MouldSource");
                    strFor.Append(",MouldID");
                    strFor.Append(",MouldCode");
                    strFor.Append(",MouldOutputNo");
                    strFor.Append(",GoodsID");
                    strFor.Append(",StandardGroutingCount");
                    strFor.Append(",GroutingCount");
                    strFor.Append(",GMouldStatus");
                    strFor.Append(",BeginUsedDate");
                    strFor.Append(",EndUsedDate");
                    strFor.Append(",LastGMouldRecordID");
                    strFor.Append(",Remarks");
                    strFor.Append(",AccountID");
                    strFor.Append(",ValueFlag");
                    strFor.Append(",CreateUserID");
                    strFor.Append(",UpdateUserID");
                    strFor.Append(") ");
                    strFor.Append("Values (");
                    strFor.Append(" :GroutingLineDetailIDNew");
                    strFor.Append(",:GroutingLineID");
                    strFor.Append(",:GroutingMouldCode");
                    strFor.Append(",:MouldSource");
                    strFor.Append(",:MouldID");
                    strFor.Append(",:MouldCode");
                    strFor.Append(",:MouldOutputNo");
                    strFor.Append(",:GoodsID");
                    strFor.Append(",:StandardGroutingCount");
                    strFor.Append(",:GroutingCount");
                    strFor.Append(",1");
                    strFor.Append(",trunc(sysdate)");
                    strFor.Append(",null");
                    strFor.Append(",:LastGMouldRecordID");
                    strFor.Append(",:Remarks");
                    strFor.Append(",:AccountID");
                    strFor.Append(",1");
                    strFor.Append(",:CreateUserID");
                    strFor.Append(",:UpdateUserID");
                    strFor.Append(" )");

                    // Remarks for the new detail are taken from the RREASONRemarks column, while
                    // the record and history remarks below use RecordRemarks.
                    parasMod = new OracleParameter[] {
                                    new OracleParameter (":GroutingLineDetailIDNew",OracleDbType.Int32 ,GroutingLineDetailIDNew,ParameterDirection.Input),
                                    new OracleParameter (":GroutingLineID",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[i]["GroutingLineID"],ParameterDirection.Input),
                                    new OracleParameter (":GroutingMouldCode",OracleDbType.NVarchar2 ,dtGroutingLineDetail.Rows[i]["GroutingMouldCode"],ParameterDirection.Input),
                                    new OracleParameter (":GoodsID",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[i]["GoodsID"],ParameterDirection.Input),                                
                                    new OracleParameter (":AccountID",OracleDbType.Int32 ,user.AccountID,ParameterDirection.Input),
                                    
                                    new OracleParameter (":MouldSource",OracleDbType.Char ,dtGroutingLineDetail.Rows[i]["MouldSource"],ParameterDirection.Input),
                                    new OracleParameter (":MouldID",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[i]["MouldID"],ParameterDirection.Input),
                                    new OracleParameter (":MouldCode",OracleDbType.NVarchar2 ,dtGroutingLineDetail.Rows[i]["MouldCode"],ParameterDirection.Input),
                                    new OracleParameter (":MouldOutputNo",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[i]["MouldOutputNo"],ParameterDirection.Input),
                                    new OracleParameter (":Remarks",OracleDbType.Varchar2 ,dtGroutingLineDetail.Rows[i]["RREASONRemarks"],ParameterDirection.Input),
                                    new OracleParameter (":CreateUserID",OracleDbType.Int32 ,user.UserID ,ParameterDirection.Input),
                                    new OracleParameter (":UpdateUserID",OracleDbType.Int32 ,user.UserID ,ParameterDirection.Input),
                                    new OracleParameter (":StandardGroutingCount",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[i]["StandardGroutingCount"],ParameterDirection.Input),
                                    new OracleParameter (":GroutingCount",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[i]["GroutingCount"],ParameterDirection.Input),
                                    new OracleParameter (":LastGMouldRecordID",OracleDbType.Int32 ,LastGMouldRecordID,ParameterDirection.Input)                                    
                                         };
                    iresult = iresult + its.ExecuteNonQuery(strFor.ToString(), parasMod);
                    strFor.Clear();
                    // Closes the mould record that the old detail pointed to. It ends the record
                    // today and stores the replacing mould code, goods and new detail ID. A null
                    // LastGMouldRecordID makes the WHERE clause match no row.
                    strFor.Append("Update TP_PC_GMouldRecord set EndDate=trunc(sysdate),Remarks=:Remarks,UpdateUserID=:UpdateUserID,ChangedMouldCode=:ChangedMouldCode,ChangedGoodsID=:GoodsID,ChangedDetailID=:GroutingLineDetailID where GMouldRecordID=:GMouldRecordID");
                    parasMod = new OracleParameter[] { 
                                new OracleParameter (":Remarks",OracleDbType.NVarchar2 ,dtGroutingLineDetail.Rows[i]["RecordRemarks"],ParameterDirection.Input),
                                new OracleParameter (":UpdateUserID",OracleDbType.Int32 ,user.UserID,ParameterDirection.Input),
                                new OracleParameter (":GMouldRecordID",OracleDbType.Int32 ,LastGMouldRecordID ,ParameterDirection.Input),
                                new OracleParameter (":ChangedMouldCode",OracleDbType.Varchar2 ,dtGroutingLineDetail.Rows[i]["MouldCode"],ParameterDirection.Input),
                                new OracleParameter (":GoodsID",OracleDbType.Int32 ,dtGroutingLineDetail.Rows[i]["GoodsID"],ParameterDirection.Input),
                                new OracleParameter (":GroutingLineDetailID",OracleDbType.Int32 ,GroutingLineDetailIDNew ,ParameterDirection.Input)
                         };
                    iresult = iresult + its.ExecuteNonQuery(strFor.ToString(), parasMod);

                    #region 模具状态为换线 ,以前没有有为其更换过模具信息
                    // Rows without a mould stop here, after the detail swap and the record
                    // closure. Only rows with a mould go on to the output, history and mould
                    // status steps.
                    if (dtGroutingLineDetail.Rows[i]["MouldID"] + string.Empty == string.Empty)
                    {
                        continue;
                    }

                    #region 插入模具生产记录
                    Int32 mouldIDTemp = Convert.ToInt32(dtGroutingLineDetail.Rows[i]["MouldID"]);
                    object mouldOpNo = dtGroutingLineDetail.Rows[i]["MouldOutputNo"];
                    // The output row is linked to the new detail only when the row carries an
                    // output number. This step comes before the duplicate check, so it runs for
                    // every row with a mould.
                    if (mouldOpNo != null && mouldOpNo != DBNull.Value)
                    {
                        string sqlMOutput = @"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid and m.OutputNo=:OutputNo";

                        OracleParameter[] parasMOutput = new OracleParameter[] { 
                                    new OracleParameter (":OutputNo", OracleDbType.Int32, mouldOpNo, ParameterDirection.Input)
                                    ,new OracleParameter (":mouldid", OracleDbType.Int32, mouldIDTemp, ParameterDirection.Input)
                                    , new OracleParameter (":GroutingLineDetailID", OracleDbType.Int32, GroutingLineDetailIDNew, ParameterDirection.Input)
                                     };
                        iresult = iresult + its.ExecuteNonQuery(sqlMOutput, parasMOutput);
                    }

                    // Skips the history and status steps for a mould already handled by an earlier
                    // row in this loop.
                    if (lstChangeMouldID.Contains(mouldIDTemp))//本次已经修改过的模具状态则不需再改了
                        continue;
                    lstChangeMouldID.Add(mouldIDTemp);
                    //记录插入：在模具状态改变历史上插入该模具是为了表明模具经过的历史

                    Int32 changeID = Convert.ToInt32(its.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual ", null));

                    // History values are read from the mould's current row, so this insert must
                    // run before the status update below changes mouldstatus. The moulds reaching
                    // here passed the locked check, so their status is 1 or 3. Status 1 maps to
                    // operation type 6 with change flag '2', and status 3 maps to operation type
                    // 10 with change flag '0'. The status after the change is always 2.
                    string sqlMGainHistory = @"INSERT INTO tp_pc_mouldchangehistory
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

                    OracleParameter[] parasInHistory = new OracleParameter[] { 
                                         new OracleParameter (":GroutingLineDetailID", OracleDbType.Int32, GroutingLineDetailIDNew, ParameterDirection.Input)
                                        , new OracleParameter (":changeID", OracleDbType.Int32, changeID, ParameterDirection.Input)
                                    ,new OracleParameter (":MouldID", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["MouldID"], ParameterDirection.Input) 
                                    , new OracleParameter (":MOULDCODE", OracleDbType.Varchar2, dtGroutingLineDetail.Rows[i]["MOULDCODE"], ParameterDirection.Input)
                                    , new OracleParameter (":REMARKS", OracleDbType.NVarchar2, dtGroutingLineDetail.Rows[i]["RecordRemarks"], ParameterDirection.Input)
                                     , new OracleParameter (":ACCOUNTID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input)
                                      ,new OracleParameter (":USERID", OracleDbType.Int32, user.UserID, ParameterDirection.Input)
                                     };
                    iresult = iresult + its.ExecuteNonQuery(sqlMGainHistory, parasInHistory);

                    // Keeps the previous status in premouldstatus and moves the mould to status 2.
                    // It also points the mould at the history row just written and at the new
                    // detail.
                    string sqlMChangeStatus = @"UPDATE tp_pc_mould m
   SET m.premouldstatus      = m.mouldstatus
      ,m.mouldstatus         = :mouldstatus
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
      ,m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid";
                    OracleParameter[] parasMChangeStatus = new OracleParameter[] { 
                           new OracleParameter (":mouldstatus", OracleDbType.Int32, 2, ParameterDirection.Input)
                         , new OracleParameter (":changeid", OracleDbType.Int32, changeID, ParameterDirection.Input)
                          , new OracleParameter (":userid", OracleDbType.Int32,   user.UserID, ParameterDirection.Input)
                         , new OracleParameter (":mouldid", OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["MouldID"], ParameterDirection.Input)
                         , new OracleParameter (":GroutingLineDetailID", OracleDbType.Int32, GroutingLineDetailIDNew, ParameterDirection.Input)
                        };
                    iresult = iresult + its.ExecuteNonQuery(sqlMChangeStatus, parasMChangeStatus);
                    #endregion
                    #endregion
                }
                
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    // Sets the line's begin date to the earliest BeginUsedDate among its active
                    // details, including the rows inserted today. If no active detail remains, the
                    // subquery yields null. The line ID is taken from row 0, as in the check
                    // above.
                    string sql = @"update TP_PC_GROUTINGLINE l
   set l.beginuseddate =
       (select min(ld.beginuseddate)
          from TP_PC_GROUTINGLINEDETAIL ld
         where ld.groutinglineid = l.groutinglineid
           and ld.valueflag = '1')
 where l.groutinglineid = :GroutingLineID";
                    OracleParameter[] parasLine = new OracleParameter[] { 
                        new OracleParameter (":GroutingLineID", OracleDbType.Int32, dtGroutingLineDetail.Rows[0]["GroutingLineID"], ParameterDirection.Input)
                    };

                    its.ExecuteNonQuery(sql, parasLine);
                }

                #endregion
                // Commits only when every old detail matched its timestamp. Otherwise the whole
                // set of changes, including the line update, is rolled back.
                if (optimeflag)
                {

                    _sre.Status = ServiceResultStatus.Fail;
                    _sre.OtherStatus = (int)ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    its.Rollback();
                    its.Disconnect();
                }
                else
                {
                    its.Commit();
                    its.Disconnect();
                }

            }
            catch (Exception ex)
            {
                // On any exception, open work is rolled back before the exception is rethrown, so
                // the caller receives the exception rather than a result object.
                if (its.ConnState == ConnectionState.Open)
                {
                    its.Rollback();
                    its.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Closes the connection on any path that left it open, such as the early return
                // after the mould status check.
                if (its.ConnState == ConnectionState.Open)
                    its.Disconnect();
            }
            // On success no field of the result is set here, so the caller sees whatever values
            // ServiceResultEntity starts with.
            return _sre;
        }
    }

}
