/*
 * Replaces a grouting line's mould details in one Oracle transaction when a whole-line production
 * change ends. It locks the moulds named in the input, and stops if any of them is not in status 1
 * or 3. It then reactivates the line under an optimistic timestamp check, retires the line's
 * active status-4 detail rows, and closes the latest line-level record in TP_PC_GMouldRecord. Next
 * it inserts one detail row per input row; for rows with a mould it links a matching mould output
 * notice, and once per distinct mould it writes a change-history row and moves the mould to status
 * 2. Last, it recomputes the line's begin date and commits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using static Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// 成型模具产成品数据维护
        /// </summary>
        /// <param name="lineOPTimeStamp">成型线操作行时间戳</param>
        public static ServiceResultEntity UpdateAllLineEndGroutingLineDetail(DataTable dtGroutingLineDetail,
            DataTable oldDetail, int groutingLineID, DateTime lineOPTimeStamp, SUserInfo user)
        {
            // Only the failure paths set Status and OtherStatus on this object.
            ServiceResultEntity result = new ServiceResultEntity();

            // Sums the affected-row counts from the record update, detail inserts, output links,
            // history inserts and mould updates below.
            int iCompletedCount = 0;
            // Every statement below runs on this one transaction, and nothing is committed before
            // the Commit call near the end.
            IDBTransaction trans = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                trans.Connect();

                #region 检查
                // Becomes the line's MouldQuantity and counts every input row, including repeated
                // moulds and rows with no mould. For example, rows with moulds 7, 7 and none give
                // 3.
                int iCanCompletedCount = 0;
                if (dtGroutingLineDetail != null)
                {
                    iCanCompletedCount = dtGroutingLineDetail.Rows.Count;

                    // Only rows that name a mould take part in the status check; the other rows
                    // are still inserted as details later.
                    DataRow[] array = dtGroutingLineDetail.Select("MouldID is not null");
                    if (array != null && array.Length > 0)
                    {
                        // Holds distinct IDs as strings, so each mould gets one placeholder: rows
                        // with 7, 7, 9 give ["7","9"].
                        List<string> modIDList = new List<string>();
                        foreach (DataRow dr in array)
                        {
                            string mouldID = dr["MouldID"].ToString();
                            if (!modIDList.Contains(mouldID))
                            {
                                modIDList.Add(mouldID);
                            }
                        }

                        // Builds one numbered placeholder per ID, for example
                        // ":MouldID0,:MouldID1", so the IN list stays parameterised; both queries
                        // below use the same names.
                        string mouldIDCondition = string.Join(",", modIDList.Select((id, idx) => ":MouldID" + idx));

                        // FOR UPDATE locks these mould rows until the transaction ends, so other
                        // transactions cannot update them between this check and the status update
                        // in the loop.
                        string sql = "select mouldid from tp_pc_mould m where m.mouldid in ("
                            +  mouldIDCondition + ") for update";
                        // The returned table is not read; the query runs only to take the locks.
                        trans.GetSqlResultToDt(sql, modIDList.Select((id, idx) =>
                            new OracleParameter(":MouldID" + idx, OracleDbType.NVarchar2, id, ParameterDirection.Input)).ToArray());

                        // Statuses 1 and 3 are the only ones accepted, matching the two statuses
                        // the history insert maps to an operation type.
                        sql = "select mouldbarcode from tp_pc_mould m "
                            + "where m.mouldstatus not in (1,3) and m.mouldid in (" + mouldIDCondition + ")";
                        // Fresh parameter objects are built for this call from the same ID list
                        // and placeholder names.
                        DataTable dtNotAddMould = trans.GetSqlResultToDt(sql, modIDList.Select((id, idx) =>
                            new OracleParameter(":MouldID" + idx, OracleDbType.NVarchar2, id, ParameterDirection.Input)).ToArray());
                        // Any offending mould stops the whole call before anything is written.
                        if (dtNotAddMould != null && dtNotAddMould.Rows.Count > 0)
                        {
                            // The list is reused to hold barcodes instead of IDs, for the message.
                            modIDList.Clear();
                            foreach (DataRow dr in dtNotAddMould.Rows)
                            {
                                modIDList.Add(dr["mouldbarcode"].ToString());
                            }

                            // OtherStatus -100 marks a failed mould status check, and Message
                            // lists the offending barcodes, comma-separated, after a newline.
                            result.Status = ServiceResultStatus.Logical;
                            //直接返回错误码为-100的状态
                            result.OtherStatus = -100;
                            result.Message = "以下模具的状态不是【在库】或【待产】，不能添加到成型线。"
                                + Environment.NewLine + string.Join(",", modIDList);

                            // Returns before any write; the finally block disconnects the
                            // still-open transaction.
                            return result;
                        }
                    }
                }
                #endregion                

                OracleParameter[] para = null;
                StringBuilder strSQL = new StringBuilder();
                bool noData = false;

                // Sets the line to GMouldStatus 1, clears EndUsedDate and stores the input row
                // count as MouldQuantity.
                strSQL.Append("update TP_PC_GroutingLine set UpdateUserID=" + user.UserID);
                strSQL.Append(",GMouldStatus=1");
                strSQL.Append(",ENDUSEDDATE=null");
                strSQL.Append(", MouldQuantity= " + iCanCompletedCount);
                // Acts as the concurrency guard: the update only matches while OPTimeStamp still
                // equals the caller's value and the line is still in GMouldStatus 4.
                strSQL.Append(" where GroutingLineID=" + groutingLineID + " and OPTimeStamp=:OPTimeStamp and GMouldStatus=4");
                para = new OracleParameter[]{
				                new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, lineOPTimeStamp, ParameterDirection.Input)
				            };

                // Zero rows means the timestamp no longer matches or the line is not in status 4,
                // so everything is rolled back and CS_OPTIMESTAMPCHECK_ERROR is returned.
                if (trans.ExecuteNonQuery(strSQL.ToString(), para) == 0)
                {
                    trans.Rollback();
                    trans.Disconnect();

                    result.Status = ServiceResultStatus.Logical;
                    //直接返回错误码为-500的状态
                    result.OtherStatus = (int)ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    return result;
                }

                #region
                // 成型线模具明细表是否可用 VALUEFLAG 为0
                strSQL.Clear();
                // Retires the line's current status-4 detail rows by clearing valueflag, so that
                // among status-4 rows only the new inserts stay active; rows in other statuses
                // keep valueflag '1'.
                strSQL.Append("update TP_PC_GroutingLineDetail set valueflag='0', UpdateUserID=:UpdateUserID");
                strSQL.Append(" where GroutingLineID=:GroutingLineID and valueflag='1' and GMouldStatus=4");
                para = new OracleParameter[]{
                    new OracleParameter(":GroutingLineID", OracleDbType.Int32, groutingLineID, ParameterDirection.Input),
				    new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input)
				};

                trans.ExecuteNonQuery(strSQL.ToString(), para);
                #endregion

                #region
                // 查询最后记录
                strSQL.Clear();
                // MAX over no rows still yields one row, with NULL turned into 0 by nvl, so
                // iMouldRecordID becomes 0 rather than null when the line has no line-level
                // record. A line-level record is one with no GroutingLineDetailID.
                strSQL.Append("select nvl(max(GMouldRecordID),0) as LastGMouldRecordID from TP_PC_GMouldRecord where GroutingLineID=:GroutingLineID and GroutingLineDetailID is null");
                para = new OracleParameter[]{
				                new OracleParameter(":GroutingLineID", OracleDbType.Int32, groutingLineID, ParameterDirection.Input)
				            };

                DataSet dsMouldRecord = trans.GetSqlResultToDs(strSQL.ToString(), para);
                int? iMouldRecordID = null;
                if (dsMouldRecord != null)
                {
                    if (dsMouldRecord.Tables[0].Rows.Count > 0)
                    {
                        iMouldRecordID = Convert.ToInt32(dsMouldRecord.Tables[0].Rows[0]["LastGMouldRecordID"]);
                    }
                }
                #endregion

                #region 更新变产Remark TP_PC_GMouldRecord
                strSQL.Clear();
                // Closes that record with today's date, time truncated. The remark is the first
                // input row's RecordRemarks, or the fixed text "[结束整线变产]" when the table is null
                // or empty.
                strSQL.Append("Update TP_PC_GMouldRecord set EndDate=trunc(sysdate),Remarks=:Remarks,UpdateUserID=:UpdateUserID");
                strSQL.Append(" where GMouldRecordID=:GMouldRecordID");
                para = new OracleParameter[]{
				                new OracleParameter(":Remarks",OracleDbType.NVarchar2,dtGroutingLineDetail != null && dtGroutingLineDetail.Rows.Count > 0 ? dtGroutingLineDetail.Rows[0]["RecordRemarks"].ToString() : "[结束整线变产]",ParameterDirection.Input),
                                new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
				                new OracleParameter(":GMouldRecordID",OracleDbType.Int32,iMouldRecordID,ParameterDirection.Input)
				            };

                iCompletedCount += trans.ExecuteNonQuery(strSQL.ToString(), para);
                #endregion

                // Each loop pass overwrites this with a new sequence value; that pass's detail
                // insert, output link, history row and mould update all use it.
                int? newGroutingLineDetailID = null;
                if (dtGroutingLineDetail != null)
                {
                    // Tracks the moulds that already got a history row and a status update, so a
                    // mould listed on several rows is handled once.
                    List<int> usedMouldID = new List<int>();
                    for (int i = 0; i < dtGroutingLineDetail.Rows.Count; i++)
                    {
                        // 获取下一个Key
                        strSQL.Clear();
                        strSQL.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                        newGroutingLineDetailID = Convert.ToInt32(trans.GetSqlResultToStr(strSQL.ToString()));

                        // Null, DBNull and empty all concatenate to "", and such rows get a new
                        // GUID string as MouldCode. The value is written into the caller's
                        // DataTable, and the history insert below reads it back from there.
                        if (dtGroutingLineDetail.Rows[i]["MouldCode"] + "" == "")
                        {
                            dtGroutingLineDetail.Rows[i]["MouldCode"] = Guid.NewGuid().ToString();
                        }

                        strSQL.Clear();
                        strSQL.Append("insert into TP_PC_GroutingLineDetail");
                        strSQL.Append("(");
                        strSQL.Append("GroutingLineDetailID");
                        strSQL.Append(",GroutingLineID");
                        strSQL.Append(",GroutingMouldCode");
                        strSQL.Append(",MouldSource");
                        strSQL.Append(",MouldID");
                        strSQL.Append(",MouldCode");
                        strSQL.Append(",MouldOutputNo");
                        strSQL.Append(",GoodsID");
                        strSQL.Append(",StandardGroutingCount");
                        strSQL.Append(",GroutingCount");
                        strSQL.Append(",GMouldStatus");
                        strSQL.Append(",BeginUsedDate");
                        strSQL.Append(",EndUsedDate");
                        strSQL.Append(",LastGMouldRecordID");
                        strSQL.Append(",Remarks");
                        strSQL.Append(",AccountID");
                        strSQL.Append(",ValueFlag");
                        strSQL.Append(",CreateUserID");
                        strSQL.Append(",UpdateUserID");
                        strSQL.Append(") ");
                        strSQL.Append("values(");
                        strSQL.Append(" :GroutingLineDetailID");
                        strSQL.Append(",:GroutingLineID");
                        strSQL.Append(",:GroutingMouldCode");
                        strSQL.Append(",:MouldSource");
                        strSQL.Append(",:MouldID");
                        strSQL.Append(",:MouldCode");
                        strSQL.Append(",:MouldOutputNo");
                        strSQL.Append(",:GoodsID");
                        strSQL.Append(",:StandardGroutingCount");
                        strSQL.Append(",:GroutingCount");
                        // A new detail starts in GMouldStatus 1 with ValueFlag 1 and no
                        // EndUsedDate.
                        strSQL.Append(",1");
                        //正常服役默认开始使用时间为操作时间
                        strSQL.Append(",trunc(sysdate)");
                        strSQL.Append(",null");
                        //关联最后生产履历记录
                        strSQL.Append(",:LastGMouldRecordID");
                        strSQL.Append(",:Remarks");
                        strSQL.Append(",:AccountID");
                        strSQL.Append(",1");
                        strSQL.Append(",:CreateUserID");
                        strSQL.Append(",:UpdateUserID");
                        strSQL.Append(" )");

                        para = new OracleParameter[]{
                            new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, newGroutingLineDetailID, ParameterDirection.Input),
                            new OracleParameter(":GroutingLineID",OracleDbType.Int32, groutingLineID, ParameterDirection.Input),
				            new OracleParameter(":GroutingMouldCode",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[i]["GroutingMouldCode"],ParameterDirection.Input),
                            new OracleParameter(":MouldSource",OracleDbType.Char,dtGroutingLineDetail.Rows[i]["MouldSource"],ParameterDirection.Input),
                            new OracleParameter(":MouldID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldID"],ParameterDirection.Input),
                            new OracleParameter(":MouldCode",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["MouldCode"],ParameterDirection.Input),
                            new OracleParameter(":MouldOutputNo",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldOutputNo"],ParameterDirection.Input),
                            new OracleParameter(":GoodsID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GoodsID"],ParameterDirection.Input),
				            new OracleParameter(":StandardGroutingCount",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["StandardGroutingCount"],ParameterDirection.Input),
                            new OracleParameter(":GroutingCount",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["GroutingCount"], ParameterDirection.Input),
		                    new OracleParameter(":Remarks",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[i]["Remarks"],ParameterDirection.Input),
                            new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                            new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                            new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                            new OracleParameter(":LastGMouldRecordID",OracleDbType.Int32,iMouldRecordID,ParameterDirection.Input)
				        };

                        // Runs for every input row, whether or not it names a mould.
                        iCompletedCount += trans.ExecuteNonQuery(strSQL.ToString(), para);

                        #region 模具出货基本同线，只是没有和成型线关联


                        // Rows without a mould stop here: they keep their detail row but get no
                        // output link, history row or mould status change.
                        if (dtGroutingLineDetail.Rows[i]["MouldID"] + "" == "" )
                        {
                            continue;
                        }

                        int mouldID = Convert.ToInt32(dtGroutingLineDetail.Rows[i]["MouldID"]);
                        object mouldOutputNo = dtGroutingLineDetail.Rows[i]["MouldOutputNo"];//模具出货通知号
                        // The output-notice link runs for every row with a mould, including
                        // repeats, because it comes before the duplicate check.
                        if (mouldOutputNo != null && mouldOutputNo!= DBNull.Value)
                        {

                            #region 与模具出货通知表建立联系
                            // Points the output notice for this mould and OutputNo at the new
                            // detail row.
                            string sql = @"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid and m.OutputNo=:OutputNo";
                            para = new OracleParameter[]{
                            new OracleParameter(":OutputNo", OracleDbType.Int32, mouldOutputNo, ParameterDirection.Input),
                                new OracleParameter(":mouldid", OracleDbType.Int32, mouldID, ParameterDirection.Input),
                                new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, newGroutingLineDetailID, ParameterDirection.Input)
                                };

                            //应该是影响一条记录
                            iCompletedCount+= trans.ExecuteNonQuery(sql, para); 
                            #endregion
                        }

                        // For a mould on several rows, only the first row writes history and
                        // updates the mould, so the mould ends up pointing at that first row's
                        // detail ID.
                        if (usedMouldID.Contains(mouldID))
                        {
                            continue;
                        }

                        usedMouldID.Add(mouldID);

                        #region 模具使用履历保存

                        // The change ID is drawn first because it is stored both in the history
                        // row and as the mould's lastchangehistoryid.
                        Int32 changeID =
                            Convert.ToInt32(trans.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual "));

                        // INSERT…SELECT copies the barcode, goods and grouting count from the
                        // mould, and records its status before the update below. Status 1 maps to
                        // operation 6 with flag '2', and status 3 to operation 10 with flag '0';
                        // the after-status is always 2.
                        string strHistorySQL = @"INSERT INTO tp_pc_mouldchangehistory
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

                        para = new OracleParameter[]
                        {
                            new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, newGroutingLineDetailID, ParameterDirection.Input),
                            new OracleParameter(":changeID",OracleDbType.Int32, changeID, ParameterDirection.Input),
				            new OracleParameter(":MouldID",OracleDbType.Int32,dtGroutingLineDetail.Rows[i]["MouldID"],ParameterDirection.Input),
                            new OracleParameter(":MOULDCODE",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[i]["MOULDCODE"],ParameterDirection.Input),
		                    new OracleParameter(":REMARKS",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[i]["RecordRemarks"],ParameterDirection.Input),
                            new OracleParameter(":ACCOUNTID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                            new OracleParameter(":USERID", OracleDbType.Int32, user.UserID, ParameterDirection.Input)
				        };

                        iCompletedCount += trans.ExecuteNonQuery(strHistorySQL, para);

                        #endregion

                        #region 更新模具使用状态

                        // Must run after the history insert, which reads mouldstatus before this
                        // statement changes it. It keeps the old status in premouldstatus, sets
                        // status 2, and links the history row and the detail row.
                        string strMouldSQL = @"UPDATE tp_pc_mould m
   SET m.premouldstatus      = m.mouldstatus
      ,m.mouldstatus         = :mouldstatus
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
      ,m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid";

                        para = new OracleParameter[]
                        {
				            new OracleParameter(":mouldstatus", OracleDbType.Int32, 2,ParameterDirection.Input),
				            new OracleParameter(":changeid",OracleDbType.Int32, changeID,ParameterDirection.Input),
                            new OracleParameter(":userid",OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                            new OracleParameter(":mouldid",OracleDbType.Int32, dtGroutingLineDetail.Rows[i]["MouldID"], ParameterDirection.Input),
                            new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32, newGroutingLineDetailID, ParameterDirection.Input)
                        };

                        iCompletedCount += trans.ExecuteNonQuery(strMouldSQL, para);
                        #endregion

                        #endregion
                    }
                }

                #region 1. 整线变产执行完成,记录成型线开始时间beginuseddate

                // Sets the line's begin date to the earliest BeginUsedDate among its valueflag '1'
                // details; nvl keeps the current value when there are none. New rows start today,
                // so the result is today unless an older active detail in a non-4 status remains.
                string sqlTime =
            @"update TP_PC_GROUTINGLINE l
    set l.beginuseddate =
       nvl((select min(ld.beginuseddate)
          from TP_PC_GROUTINGLINEDETAIL ld
         where ld.groutinglineid = l.groutinglineid
           and ld.valueflag = '1'),
        l.beginuseddate)
 where l.groutinglineid = "
+groutingLineID;
                // Also runs when the input table is null, in which case only details that are
                // still active decide the date.
                trans.ExecuteNonQuery(sqlTime);
                #endregion

                if (noData)
                {
                    result.Status = ServiceResultStatus.Logical;
                    //直接返回错误码-500标志，指示错误为更新0条数据
                    result.OtherStatus = (int)ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    trans.Rollback();
                    trans.Disconnect();
                }
                else
                {
                    // Every step above becomes visible together here.
                    trans.Commit();
                    trans.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Rolls back only while the connection is still open, then rethrows the exception
                // to the caller.
                if (trans.ConnState == ConnectionState.Open)
                {
                    trans.Rollback();
                    trans.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Covers the early return after the mould status check, which leaves the
                // connection open.
                if (trans.ConnState == ConnectionState.Open)
                    trans.Disconnect();
            }

            // On success, this method has set no status on the result.
            return result;
        }
    }
}
