/*
 * Creates a new grouting line in one Oracle transaction. It writes the header row, one detail row
 * per mould entry and one operator row per user. The code is checked first, then the moulds
 * referenced by the details are locked and their status is checked. Rows are then inserted into
 * TP_PC_GroutingLine, TP_PC_GroutingLineDetail and TP_PC_GroutingUser, all sharing one
 * sequence-generated line ID. For each detail row that carries a MouldID, it also links the mould
 * output record, writes a change-history row and moves the mould to status 2. The transaction is
 * committed only when the header insert and the later statements together report affected rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using static Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;


namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic
{
    public partial class PCModuleLogicDAL
    {
        /// <summary>
        /// 新增成型机
        /// </summary>
        /// <param name="groutingLineEntity">成型机实体</param>
        /// <param name="detailList">明细</param>
        /// <param name="detailUserList">成型员</param>
        /// <param name="user">用户</param>
        public static ServiceResultEntity AddGroutingLine_NewLine(GroutingLineEntity groutingLineEntity, DataTable detailList, DataTable detailUserList, SUserInfo user)
        {
            // Status, OtherStatus and Message on this entity are how the caller learns why a call
            // failed; thrown exceptions are reserved for unexpected errors.
            ServiceResultEntity serviceResultEntity = new ServiceResultEntity();
            // resule1 holds the row count of the header insert; resule2 sums every later statement
            // so the commit check can see whether anything else was written.
            int resule1 = 0;  // 录入数据是否成功标识
            int resule2 = 0;
            //声明事物对象
            IDBTransaction trans = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            // Every exit below is either a return of the result entity or a rethrow; the finally
            // block disconnects whatever connection is still open.
            try
            {
                //检查成型机编码是否重复
                if (!GroutingLineCodeIsRepeat(groutingLineEntity.GROUTINGLINECODE, user.AccountID))
                {
                    // Failure is reported when the code check returns false, before any connection
                    // is opened; OtherStatus -50 marks this case.
                    serviceResultEntity.Status = ServiceResultStatus.Fail;
                    serviceResultEntity.OtherStatus = -50;
                    return serviceResultEntity;
                }
                // The connection opens only after the code check, so an early return above leaves
                // nothing to close.
                trans.Connect();
                //校验：成型模具状态必须【在库】或【待产】
                DataRow[] drMoulds = detailList.Select("MouldID is not null");
                // Rows whose MouldID is null are excluded by the Select filter, so when no detail
                // references a mould the locking and status check are skipped entirely.
                if (drMoulds != null && drMoulds.Length > 0)
                {
                    List<string> mouldID = new List<string>();
                    foreach (DataRow dr in drMoulds)
                    {
                        // Each ID goes through Convert.ToInt32 before it becomes text, so the IN
                        // list holds only integer literals; for example, values 12 and 15 give
                        // "12,15". A non-numeric value throws and goes to the catch block.
                        mouldID.Add(Convert.ToInt32(dr["MouldID"]).ToString());
                    }
                    string sqlMouldIDs = string.Join(",", mouldID);

                    // SELECT ... FOR UPDATE locks these mould rows until the transaction ends, so
                    // their status cannot change between the check below and the updates later in
                    // the loop.
                    string sqlForUpdate = "select mouldid from tp_pc_mould m where m.mouldid in (" + sqlMouldIDs + ") for update";
                    trans.GetSqlResultToDt(sqlForUpdate, null);

                    // Any mould whose status is neither 1 nor 3 (in stock or awaiting production,
                    // per the message) is returned by barcode so the user can see which ones block
                    // the save.
                    string sql2 = "select mouldbarcode from tp_pc_mould m where m.mouldstatus not in (1,3) and m.mouldid in (" + sqlMouldIDs + ")";
                    DataTable dt = trans.GetSqlResultToDt(sql2, null);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // The ID list is reused here to collect barcodes for the message.
                        mouldID.Clear();
                        foreach (DataRow dr in dt.Rows)
                        {
                            mouldID.Add(dr["mouldbarcode"].ToString());
                        }
                        // OtherStatus -100 marks a status conflict; the returned message lists the
                        // offending barcodes, one comma-separated line after a newline.
                        serviceResultEntity.Status = ServiceResultStatus.Fail;
                        serviceResultEntity.OtherStatus = -100;
                        serviceResultEntity.Message = string.Format("以下模具的状态不是【在库】或【待产】，不能添加到成型线。{0}{1}",
                            Environment.NewLine, string.Join(",", mouldID));
                        // Nothing has been written yet at this point; the finally block closes the
                        // connection opened above.
                        return serviceResultEntity;
                    }
                }

                //单据日期【必填】
                DateTime accountDate = CommonModuleLogic.CommonModuleLogic.GetAccountDate(trans, user);

                //检索序列
                StringBuilder strSql = new StringBuilder();
                strSql.Append("select SEQ_PC_GroutingLine_ID.nextval from dual");
                // The ID is taken from the sequence before the insert because the same value
                // becomes the foreign key of every detail and operator row below.
                int nextSeq = Convert.ToInt32(trans.GetSqlResultToStr(strSql.ToString(), null));

                //插入主表
                strSql.Clear();
                // BeginUsedDate is the account date from GetAccountDate, not the client clock; the
                // detail rows use the same value.
                strSql.Append("Insert into TP_PC_GroutingLine");
                strSql.Append("(GroutingLineID,BuildingNo,FloorNo,GroutingLineNo,GroutingLineCode,");
                strSql.Append("HighPressureFlag,");
                strSql.Append("GroutingLineName,MouldQuantity,GMouldTypeID,UserID,MonitorID,");
                strSql.Append("BeginUsedDate,GMouldStatus,Remarks,AccountID,");
                strSql.Append("CreateUserID,UpdateUserID,UserCount)");
                strSql.Append("values(:GroutingLineID,:BuildingNo,:FloorNo,:GroutingLineNo,:GroutingLineCode,");
                strSql.Append(":HighPressureFlag,");
                strSql.Append(":GroutingLineName,:MouldQuantity,:GMouldTypeID,:UserID,:MonitorID,");
                strSql.Append(":BeginUsedDate,:GMouldStatus,:Remarks,:AccountID,");
                strSql.Append(":CreateUserID,:UpdateUserID,:UserCount)");
                // UserCount is taken from the number of rows in detailUserList rather than from
                // the entity, so it always matches the operator rows inserted at the end.
                OracleParameter[] parama1 = new OracleParameter[]{new OracleParameter(":GroutingLineID", OracleDbType.Int32, nextSeq, ParameterDirection.Input),
				    new OracleParameter(":BuildingNo", OracleDbType.NVarchar2, groutingLineEntity.BUILDINGNO,ParameterDirection.Input),
				   new OracleParameter(":FloorNo", OracleDbType.NVarchar2,groutingLineEntity.FLOORNO, ParameterDirection.Input),
					new OracleParameter(":GroutingLineNo", OracleDbType.NVarchar2, groutingLineEntity.GROUTINGLINENO,ParameterDirection.Input),
					new OracleParameter(":GroutingLineCode", OracleDbType.NVarchar2, groutingLineEntity.GROUTINGLINECODE,ParameterDirection.Input),
					new OracleParameter(":HighPressureFlag", OracleDbType.Char,groutingLineEntity.HIGHPRESSUREFLAG, ParameterDirection.Input),
					new OracleParameter(":GroutingLineName", OracleDbType.NVarchar2, groutingLineEntity.GROUTINGLINENAME,ParameterDirection.Input),
					new OracleParameter(":MouldQuantity", OracleDbType.Decimal, groutingLineEntity.MOULDQUANTITY,ParameterDirection.Input),
					new OracleParameter(":GMouldTypeID", OracleDbType.Int32, groutingLineEntity.MOULDTYPEID,ParameterDirection.Input),
					new OracleParameter(":UserID", OracleDbType.Int32, groutingLineEntity.USERID,ParameterDirection.Input),
					new OracleParameter(":MonitorID", OracleDbType.Int32, groutingLineEntity.MonitorID,ParameterDirection.Input),
					new OracleParameter(":BeginUsedDate", OracleDbType.Date, accountDate,ParameterDirection.Input),
					new OracleParameter(":GMouldStatus", OracleDbType.Int32, groutingLineEntity.MouldStatus,ParameterDirection.Input),
					new OracleParameter(":Remarks", OracleDbType.NVarchar2,groutingLineEntity.REMARKS, ParameterDirection.Input),
					new OracleParameter(":AccountID", OracleDbType.Int32,user.AccountID, ParameterDirection.Input),
					new OracleParameter(":CreateUserID",OracleDbType.Int32, user.UserID,ParameterDirection.Input),
					new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID,ParameterDirection.Input),
				   new OracleParameter(":UserCount",OracleDbType.Int32, detailUserList.Rows.Count,ParameterDirection.Input)};
                // For a single-row insert this is normally 1; a 0 here forces a rollback at the
                // final check.
                resule1 = trans.ExecuteNonQuery(strSql.ToString(), parama1);

                //插入【模具明细】，同时维护节点状态，成型模具上使用了成型机
                List<int> listMouldId = new List<int>(); //记录已经处理过的模具ID
                // Each detail row gets its own sequence ID, which the mould output link, history
                // row and mould update all reference.
                foreach (DataRow dr in detailList.Rows)
                {
                    //检查成型机成型模具的编码是否重复
                    if (!GroutingLineDetailCodeIsRepeat(dr["GROUTINGMOULDCODE"].ToString(), user.AccountID))
                    {
                        //如果发生错误
                        trans.Rollback();
                        // Here the transaction is rolled back and disconnected explicitly because
                        // the header insert has already run; OtherStatus -2 marks a repeated
                        // detail code. The check is not passed the transaction object.
                        trans.Disconnect();
                        serviceResultEntity.Status = ServiceResultStatus.Fail;
                        serviceResultEntity.OtherStatus = -2;
                        return serviceResultEntity;
                    }
                    strSql.Clear();
                    strSql.Append("select SEQ_PC_GroutingLineDetail_ID.nextval from dual");
                    int GroutingLineDetailID = Convert.ToInt32(trans.GetSqlResultToStr(strSql.ToString(), null));

                    //新增成型机成型模具
                    strSql.Clear();
                    strSql.Append("Insert into TP_PC_GroutingLineDetail");
                    strSql.Append("(GroutingLineDetailID,GroutingLineID,GroutingMouldCode,GoodsID,GroutingCount,StandardGroutingCount,");
                    strSql.Append("GMouldStatus,BeginUsedDate,Remarks,AccountID,");
                    strSql.Append("MouldSource,MouldID,MouldCode,MouldOutputNo,");
                    strSql.Append("CreateUserID,UpdateUserID)");
                    strSql.Append("Values(:GroutingLineDetailID,:GroutingLineID,:GroutingMouldCode,:GoodsID,:GroutingCount,:StandardGroutingCount,");
                    strSql.Append(":GMouldStatus,:BeginUsedDate,:Remarks,:AccountID,");
                    strSql.Append(":MouldSource,:MouldID,:MouldCode,:MouldOutputNo,");
                    strSql.Append(":CreateUserID,:UpdateUserID)");
                    OracleParameter[] parama2 = new OracleParameter[]{new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, GroutingLineDetailID,ParameterDirection.Input),
				    new OracleParameter(":GroutingLineID", OracleDbType.Int32, nextSeq,ParameterDirection.Input),
				   new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2,dr["GROUTINGMOULDCODE"], ParameterDirection.Input),
					new OracleParameter(":GoodsID", OracleDbType.Int32, dr["GOODSID"],ParameterDirection.Input),
					new OracleParameter(":GroutingCount", OracleDbType.Int32, dr["GROUTINGCOUNT"],ParameterDirection.Input),
					new OracleParameter(":StandardGroutingCount", OracleDbType.Int32, dr["StandardGroutingCount"],ParameterDirection.Input),
					new OracleParameter(":GMouldStatus", OracleDbType.Int32,dr["MOULDSTATUS"], ParameterDirection.Input),
					new OracleParameter(":BeginUsedDate", OracleDbType.Date,accountDate,ParameterDirection.Input),
					new OracleParameter(":Remarks", OracleDbType.NVarchar2,dr["REMARKS"], ParameterDirection.Input),
					new OracleParameter(":AccountID", OracleDbType.Int32,user.AccountID, ParameterDirection.Input),
					new OracleParameter(":CreateUserID",OracleDbType.Int32, user.UserID,ParameterDirection.Input),
					new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID,ParameterDirection.Input),
					new OracleParameter(":MouldSource", OracleDbType.Char, dr["MouldSource"],ParameterDirection.Input),
					new OracleParameter(":MouldID", OracleDbType.Int32, dr["MouldID"],ParameterDirection.Input),
					new OracleParameter(":MouldCode", OracleDbType.NVarchar2, dr["MouldCode"],ParameterDirection.Input),
					new OracleParameter(":MouldOutputNo", OracleDbType.Int32, dr["MouldOutputNo"],ParameterDirection.Input)
				   };
                    // The detail row is inserted whether or not it references a mould; the
                    // mould-maintenance steps below apply only to rows with a MouldID.
                    resule2 += trans.ExecuteNonQuery(strSql.ToString(), parama2);

                    #region 维护节点状态
                    //非节点明细
                    if (dr["MouldID"] + "" == "")
                    {
                        continue;
                    }
                    int drMouldID = Convert.ToInt32(dr["MouldID"]);
                    // Only rows that carry a MouldOutputNo link a mould output record. A row
                    // without one still gets the history and status steps below if its mould is
                    // new to this call.
                    if (dr["MouldOutputNo"] != null && !dr["MouldOutputNo"].Equals(DBNull.Value))
                    {
                        //打印之路的1号模具，更新 tp_PC_MouldOutput
                        string MouldOutputSql = @"UPDATE tp_pc_mouldoutput m
   SET m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid and m.OutputNo=:OutputNo";
                        OracleParameter[] MouldOutputParams = new OracleParameter[]{
				   new OracleParameter(":OutputNo", OracleDbType.Int32, dr["MouldOutputNo"],ParameterDirection.Input),
                    new OracleParameter(":mouldid", OracleDbType.Int32, drMouldID,ParameterDirection.Input),
				    new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, GroutingLineDetailID,ParameterDirection.Input)
				   };
                        // The WHERE clause matches on both mould ID and output number, so each
                        // output row of a mould points to its own detail row.
                        resule2 += trans.ExecuteNonQuery(MouldOutputSql, MouldOutputParams);
                    }
                    //针对打印之路，只维护1号模具即可
                    if (listMouldId.Contains(drMouldID))
                    {
                        continue;
                    }
                    listMouldId.Add(drMouldID);
                    //获取sequence
                    int seqId = Convert.ToInt32(trans.GetSqlResultToObj("select seq_pc_mouldhistory_id.nextval from dual ", null));
                    //插入成型模具节点历史 TP_PC_MouldChangeHistory
                    string sqlMould = @"INSERT INTO tp_pc_mouldchangehistory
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

                    OracleParameter[] mouldParams = new OracleParameter[]{    
				   new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, GroutingLineDetailID,ParameterDirection.Input),
                    new OracleParameter(":changeID", OracleDbType.Int32, seqId,ParameterDirection.Input),
				   new OracleParameter(":MouldID", OracleDbType.Int32, dr["MouldID"],ParameterDirection.Input),
					new OracleParameter(":MOULDCODE", OracleDbType.Varchar2, dr["MOULDCODE"],ParameterDirection.Input),
					new OracleParameter(":REMARKS", OracleDbType.NVarchar2, dr["Remarks"],ParameterDirection.Input),
					new OracleParameter(":ACCOUNTID", OracleDbType.Int32,user.AccountID, ParameterDirection.Input),
					new OracleParameter(":USERID",OracleDbType.Int32, user.UserID,ParameterDirection.Input)
				   };
                    resule2 += trans.ExecuteNonQuery(sqlMould, mouldParams);

                    //更新成型模具节点状态 TP_PC_Mould
                    sqlMould = @"UPDATE tp_pc_mould m
   SET m.premouldstatus      = m.mouldstatus
      ,m.mouldstatus         = :mouldstatus
      ,m.updateuserid        = :userid
      ,m.lastchangehistoryid = :changeid
      ,m.GroutingLineDetailID = :GroutingLineDetailID
 WHERE m.mouldid = :mouldid";
                    mouldParams = new OracleParameter[]{
				   new OracleParameter(":mouldstatus", OracleDbType.Int32, 2,ParameterDirection.Input),
                    new OracleParameter(":changeid", OracleDbType.Int32, seqId,ParameterDirection.Input),
				   new OracleParameter(":userid", OracleDbType.Int32, user.UserID,ParameterDirection.Input),
				    new OracleParameter(":mouldid", OracleDbType.Int32, dr["MouldID"],ParameterDirection.Input),
					new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32, GroutingLineDetailID,ParameterDirection.Input)
				   };
                    resule2 += trans.ExecuteNonQuery(sqlMould, mouldParams);
                    #endregion
                }

                //插入成型员明细
                foreach (DataRow dr in detailUserList.Rows)
                {
                    // Operator rows need only the line ID, the user and the remark.
                    strSql.Clear();
                    strSql.Append("Insert into TP_PC_GroutingUser");
                    strSql.Append("(GroutingLineID,UserID,Remarks)");
                    strSql.Append("Values(:GroutingLineID,:UserID,:Remarks)");
                    OracleParameter[] parama2 = new OracleParameter[]{new OracleParameter(":GroutingLineID", OracleDbType.Int32, nextSeq,ParameterDirection.Input),
				   new OracleParameter(":UserID",OracleDbType.Int32, dr["USERID"],ParameterDirection.Input),
					new OracleParameter(":Remarks", OracleDbType.NVarchar2, dr["REMARK"],ParameterDirection.Input)					
				   };
                    resule2 += trans.ExecuteNonQuery(strSql.ToString(), parama2);
                }



                //提交事务、关闭连接
                if ((resule1 == 0) || (resule2 == 0))
                {
                    trans.Rollback();
                    trans.Disconnect();
                    serviceResultEntity.Status = ServiceResultStatus.Fail;
                }
                else
                {
                    // On commit this method sets no result field, so the caller receives the
                    // entity as it was constructed.
                    trans.Commit();
                    trans.Disconnect();
                }

            }
            catch (Exception ex)
            {
                // The rollback runs only if the connection is open, which covers failures raised
                // before trans.Connect was reached.
                if (trans.ConnState == ConnectionState.Open)
                {
                    trans.Rollback();
                    trans.Disconnect();
                }
                // The exception reaches the caller only after the open transaction has been rolled
                // back.
                throw ex;
            }
            finally
            {
                //显式关闭和释放数据库连接资源
                if (trans.ConnState == ConnectionState.Open) trans.Disconnect();
            }
            return serviceResultEntity;
        }

    }
}
