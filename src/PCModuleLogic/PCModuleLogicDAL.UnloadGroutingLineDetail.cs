/*
 * Unmounts (unloads) moulds from grouting-line detail positions inside a single Oracle
 * transaction, driven row by row by the caller's DataTable. It first checks and touches the
 * grouting line header, then for each row writes a mould record, frees the detail position and,
 * when the row carries a mould, writes a mould change history row and sets the mould's new status.
 * All row work shares one transaction, so a failed optimistic check on any row rolls back
 * everything. The header's MouldQuantity is lowered only after every row has succeeded, just
 * before the commit.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using System.Text;
using Brisalin.LANLEVO.PRD.Service.DataModels;

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// 卸模
        /// </summary>
        public static int UnloadGroutingLineDetail(DataTable dtGroutingLineDetail,SUserInfo user)
        {
            // Running sum of the row counts the statements report; it is returned on success or
            // replaced by an error code.
            int res = 0;

            //创建数据库事务
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // Every statement below runs on this one connection and transaction, so the commit
                // and rollback calls cover all of them.
                dbTransaction.Connect();
                OracleParameter[] pams = null;
                StringBuilder sbSql = new StringBuilder();
                string sql = "";
                int gMouldRecordID = 0;
                // Set when a detail row fails its OPOptimistic check; the loop stops and the
                // rollback is done after the loop instead of inside it.
                bool rollback = false;

                // With an empty table no SQL runs and nothing is committed; res stays 0 and
                // finally closes the connection.
                if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    // Optimistic check on the header, using the first row's GroutingLineID and
                    // LineOPTimeStamp; it matches only while the timestamp is unchanged and
                    // GMouldStatus is 1. Its row count is not added to res.
                    sbSql.Append("update TP_PC_GroutingLine set UpdateUserID=:UpdateUserID where GroutingLineID=:GroutingLineID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    pams = new OracleParameter[]{
                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID", OracleDbType.Int32, dtGroutingLineDetail.Rows[0]["GroutingLineID"], ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, dtGroutingLineDetail.Rows[0]["LineOPTimeStamp"], ParameterDirection.Input)
                    };
                    int i = dbTransaction.ExecuteNonQuery(sbSql.ToString(), pams);
                    // Zero rows means the header changed or its status is not 1, so the whole
                    // unload is abandoned before any row is touched.
                    if (i == 0)
                    {
                        dbTransaction.Rollback();
                        dbTransaction.Disconnect();
                        return res = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    }
                }
                // Moulds already handled in this call, so a mould listed in several rows gets only
                // one history row and one status update.
                List<int> usedMouldID = new List<int>();
                for (int k = 0; k < dtGroutingLineDetail.Rows.Count; k++)
                {
                    //获取模具拆卸记录ID
                    sbSql.Clear();
                    sbSql.Append("select SEQ_PC_GMouldRecord_ID.nextval from dual");
                    // A fresh sequence value is taken for each row; it keys the new record and is
                    // written into the detail row as LastGMouldRecordID.
                    gMouldRecordID = Convert.ToInt32(dbTransaction.GetSqlResultToStr(sbSql.ToString()));

                    sbSql.Clear();
                    sbSql.Append("insert into TP_PC_GMouldRecord");
                    sbSql.Append("(GMouldRecordID,");
                    sbSql.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    sbSql.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    sbSql.Append("GMouldRecordType,BeginDate,EndDate,");
                    sbSql.Append("Remarks,AccountID,CreateTime,");
                    sbSql.Append("CreateUserID,UpdateTime,UpdateUserID");
                    sbSql.Append(")");
                    // INSERT ... SELECT copies line, goods and mould code columns from the current
                    // detail row; if that detail ID does not exist, no row is inserted and res
                    // gains 0.
                    sbSql.Append("select :GMouldRecordID,");
                    sbSql.Append("GroutingLineID,GroutingLineDetailID,GoodsID,");
                    sbSql.Append("GroutingMouldCode,MouldCode,GroutingCount,");
                    // Begin and end dates are both today's date with the time cut off.
                    sbSql.Append(":GMouldRecordType,trunc(sysdate),trunc(sysdate),");
                    sbSql.Append(":Remarks,:AccountID,sysdate,");
                    sbSql.Append(":CreateUserID,sysdate,:UpdateUserID");
                    sbSql.Append(" from TP_PC_GroutingLineDetail where GroutingLineDetailID=:GroutingLineDetailID ");
                    

                    pams = new OracleParameter[]{
                        new OracleParameter(":GMouldRecordType",OracleDbType.Int32,7,ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,dtGroutingLineDetail.Rows[k]["GroutingLineDetailID"],ParameterDirection.Input),
                        new OracleParameter(":Remarks",OracleDbType.NVarchar2, dtGroutingLineDetail.Rows[k]["RecordRemarks"],ParameterDirection.Input),
                        new OracleParameter(":AccountID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                        new OracleParameter(":CreateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                        new OracleParameter(":GMouldRecordID",OracleDbType.Int32,gMouldRecordID,ParameterDirection.Input)
                    };
                    res += dbTransaction.ExecuteNonQuery(sbSql.ToString(), pams);

                    //新加数据模具拆卸主表

                    sbSql.Clear();
                    // Frees the position: status becomes 6, the mould link and output number are
                    // cleared, and the update only applies if the row still has status 1 and the
                    // caller's OPTimeStamp.
                    sbSql.Append("update TP_PC_GroutingLineDetail set GMouldStatus=6,LastGMouldRecordID=:LastGMouldRecordID, MouldID = null,MouldOutputNo=null, Valueflag = '0', ");
                    sbSql.Append("UpdateUserID=:UpdateUserID,EndUsedDate=trunc(sysdate) where  GroutingLineDetailID=:GroutingLineDetailID and OPTimeStamp=:OPTimeStamp and GMouldStatus=1");
                    pams = new OracleParameter[]{
                        new OracleParameter(":LastGMouldRecordID",OracleDbType.Int32,gMouldRecordID,ParameterDirection.Input),
                        new OracleParameter(":UpdateUserID",OracleDbType.Int32, user.UserID,ParameterDirection.Input),
                        new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,dtGroutingLineDetail.Rows[k]["GroutingLineDetailID"],ParameterDirection.Input),
                        new OracleParameter(":OPTimeStamp",OracleDbType.TimeStamp,dtGroutingLineDetail.Rows[k]["OPTimeStamp"],ParameterDirection.Input)
                    };
                    int i = dbTransaction.ExecuteNonQuery(sbSql.ToString(), pams);
                    // A stale or already-unloaded row stops the loop; earlier rows' work is undone
                    // later by the rollback.
                    if (i==0)
                    {
                        rollback = true;
                        break;
                    }
                    res += i;

                    // String.Concat gives "" for both null and DBNull, so rows with no mould skip
                    // the mould steps but still count toward the quantity drop.
                    if (String.Concat(dtGroutingLineDetail.Rows[k]["MouldID"]) == "")
                    {
                        continue;
                    }

                    int MouldID = Convert.ToInt32(dtGroutingLineDetail.Rows[k]["MouldID"]);
                    // Duplicates are checked after the detail update, so each row is still freed
                    // even when its mould was already processed.
                    if (usedMouldID.Contains(MouldID))
                        continue;
                    usedMouldID.Add(MouldID);
                    object obj = dtGroutingLineDetail.Rows[k]["MouldOutputNo"];
                    // The output link is cleared only when MouldOutputNo has a value other than
                    // "0".
                    if (obj != null && obj != DBNull.Value && String.Concat(obj) != "0")
                    {
                        // Clears the detail link on every output row of this mould, not just one;
                        // the link on tp_pc_mould itself is cleared later.
                        string sqlRe = @"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = null
 WHERE m.mouldid = :mouldid
";
                        OracleParameter[] parRe = {
                                                  new OracleParameter(":mouldid", OracleDbType.Int32, MouldID, ParameterDirection.Input)
                                              };

                        res += dbTransaction.ExecuteNonQuery(sqlRe, parRe);
                    }
                    int changeID = Convert.ToInt32(dbTransaction.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual "));
                    // Must run before the mould update below, because it reads the mould's current
                    // GroutingLineDetailID and mouldstatus as the "before" values.
                    string sql4 = @"INSERT INTO tp_pc_mouldchangehistory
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
  ,ScrapReason
  ,ScrapResponsibility
  ,ACCOUNTID
  ,CREATEUSERID)
  SELECT :changeID
        ,:MouldID
        ,:MOULDCODE
        ,m.mouldbarcode
        ,m.goodsid
        ,m.goodscode
        ,decode(:mouldstatus, 1, 7, 3, 8, 4, 9) OPERATIONTYPE
        ,m.GroutingLineDetailID
        ,m.mouldstatus
        ,:mouldstatus
        ,m.groutingnum
        ,:REMARKS
        ,decode(:mouldstatus, 1, '1', 3, '0', 4, '0') CHANGEFLAG
  ,:ScrapReason
  ,:ScrapResponsibility
        ,:ACCOUNTID
        ,:USERID
    FROM tp_pc_mould m
   WHERE m.mouldid = :MouldID";
                    // Oracle's provider binds by position by default, so the order of these
                    // parameters relative to the SQL placeholders matters unless the transaction
                    // wrapper sets name binding.
                    pams = new OracleParameter[]{
                        new OracleParameter(":mouldstatus",OracleDbType.Int32, dtGroutingLineDetail.Rows[k]["mouldstatus"],ParameterDirection.Input),
                        new OracleParameter(":ScrapReason",OracleDbType.Int32, dtGroutingLineDetail.Rows[k]["ScrapReason"],ParameterDirection.Input),
                        new OracleParameter(":ScrapResponsibility",OracleDbType.NVarchar2, dtGroutingLineDetail.Rows[k]["ScrapResponsibility"],ParameterDirection.Input),
                        new OracleParameter(":changeID",OracleDbType.Int32,changeID,ParameterDirection.Input),
                        new OracleParameter(":MouldID",OracleDbType.Int32,dtGroutingLineDetail.Rows[k]["MouldID"],ParameterDirection.Input),
                        new OracleParameter(":MOULDCODE",OracleDbType.Varchar2,dtGroutingLineDetail.Rows[k]["MOULDCODE"],ParameterDirection.Input),
                        new OracleParameter(":REMARKS",OracleDbType.NVarchar2,dtGroutingLineDetail.Rows[k]["RecordRemarks"],ParameterDirection.Input),
                        new OracleParameter(":ACCOUNTID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                        new OracleParameter(":USERID",OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                        
                    };
                    res += dbTransaction.ExecuteNonQuery(sql4, pams);

                    //更新模具状态
                    sql4 = @"UPDATE tp_pc_mould m
   SET m.premouldstatus      = m.mouldstatus
      ,m.mouldstatus         = :mouldstatus
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
      ,m.GroutingLineDetailID = null
      ,m.scrapdate           = decode(:mouldstatus,4,SYSDATE, null)
      ,m.scrapuserid         = decode(:mouldstatus,4,:userid, null)
      ,m.scrapusercode       = decode(:mouldstatus,4,:usercode, null)
      ,m.ScrapReason = :ScrapReason
      ,m.ScrapResponsibility = :ScrapResponsibility
 WHERE m.mouldid = :mouldid";
                    pams = new OracleParameter[]{
                        new OracleParameter(":mouldstatus",OracleDbType.Int32, dtGroutingLineDetail.Rows[k]["mouldstatus"],ParameterDirection.Input),
                        new OracleParameter(":ScrapReason",OracleDbType.Int32, dtGroutingLineDetail.Rows[k]["ScrapReason"],ParameterDirection.Input),
                        new OracleParameter(":ScrapResponsibility",OracleDbType.NVarchar2, dtGroutingLineDetail.Rows[k]["ScrapResponsibility"],ParameterDirection.Input),
                        new OracleParameter(":changeid",OracleDbType.Int32, changeID,ParameterDirection.Input),
                        new OracleParameter(":userid",OracleDbType.Int32 , user.UserID,ParameterDirection.Input),
                        new OracleParameter(":usercode",OracleDbType.NVarchar2, user.UserCode,ParameterDirection.Input),
                        new OracleParameter(":mouldid",OracleDbType.Int32, dtGroutingLineDetail.Rows[k]["MouldID"],ParameterDirection.Input)
                        
                    };
                    res += dbTransaction.ExecuteNonQuery(sql4, pams);


                }
                // The returned error code replaces whatever res had accumulated.
                if (rollback)
                {
                    res = (int)Constant.ReturnValue.CS_OPTIMESTAMPCHECK_ERROR;
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                }
                else if (dtGroutingLineDetail.Rows.Count > 0)
                {
                    // Subtracts the full row count, including rows without a mould or with a
                    // repeated mould, from the line of the first row. Example: two rows, each with
                    // a mould and output number "0", give 1+1+1+1 per row plus 1 here, so res is 9
                    // when every statement hits one row.
                    sql = "update TP_PC_GroutingLine set MouldQuantity = MouldQuantity - :MouldQuantity where GroutingLineID=:GroutingLineID";
                    pams = new OracleParameter[]{
                        new OracleParameter(":MouldQuantity",OracleDbType.Int32, dtGroutingLineDetail.Rows.Count,ParameterDirection.Input),
                        new OracleParameter(":GroutingLineID",OracleDbType.Int32, dtGroutingLineDetail.Rows[0]["GroutingLineID"],ParameterDirection.Input)
                    };
                    res += dbTransaction.ExecuteNonQuery(sql, pams);

                    dbTransaction.Commit();
                    dbTransaction.Disconnect();
                }
            }
            catch (Exception e)
            {
                //数据库回滚
                if (dbTransaction.ConnState == ConnectionState.Open)
                {
                    dbTransaction.Rollback();
                    //关闭连接
                    dbTransaction.Disconnect();
                }
                throw e;
            }
            finally
            {
                // Covers the paths that return early or end without committing, such as an empty
                // table.
                if (dbTransaction.ConnState == ConnectionState.Open)
                    //关闭连接
                    dbTransaction.Disconnect();
            }

            return res;
        }

    }
}
