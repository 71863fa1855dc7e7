using System;
using System.Collections.Generic;
using System.Data;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 工序
    /// </summary>
    public class ProcedureEntity
    {
        /// <summary>工序ID</summary>
        public int ProcedureID { get; set; }

        /// <summary>产线ID</summary>
        public int ProductionLineID { get; set; }

        /// <summary>节点编号</summary>
        public int NodeNo { get; set; }

        /// <summary>工序编码</summary>
        public string ProcedureCode { get; set; }

        /// <summary>工序名称</summary>
        public string ProcedureName { get; set; }

        /// <summary>工序模型</summary>
        public int ProcedureModel { get; set; }

        /// <summary>模型类型</summary>
        public int ModelType { get; set; }

        /// <summary>节点类型</summary>
        public int NodeType { get; set; }

        /// <summary>必须标识</summary>
        public int MustFlag { get; set; }

        /// <summary>采集方式</summary>
        public int CollectType { get; set; }

        /// <summary>计件方式</summary>
        public int PieceType { get; set; }

        /// <summary>半检返工</summary>
        public int IsSemireWork { get; set; }

        /// <summary>特殊返工</summary>
        public int IsSpecialRework { get; set; }

        /// <summary>条码标识</summary>
        public int BarCodeFlag { get; set; }

        /// <summary>漏扫优先</summary>
        public int MissPriority { get; set; }

        /// <summary>交接方式</summary>
        public int DeliverType { get; set; }

        /// <summary>撤销标识</summary>
        public int UnDo { get; set; }

        /// <summary>显示顺序</summary>
        public int DisplayNo { get; set; }

        /// <summary>组织ID</summary>
        public int? OrganizationID { get; set; }

        /// <summary>条码打印份数</summary>
        public int BarCodePrintCopies { get; set; }

        /// <summary>备注</summary>
        public string Remarks { get; set; }

        /// <summary>工序状态(1:新增 2:删除)</summary>
        public int ProcedureState { get; set; }

        /// <summary>编辑时新增标识</summary>
        public bool EditingAddFlag { get; set; }

        /// <summary>时间戳</summary>
        public DateTime OPTimeStamp { get; set; }

        /// <summary>工序流程</summary>
        public List<ProcedureFlowEntity> ProcedureFlowDetailList { get; set; }

        /// <summary>工序产品</summary>
        public DataTable ProcedureGoodsTable { get; set; }

        /// <summary>工序用户</summary>
        public DataTable ProcedureUserTable { get; set; }

        /// <summary>工序缺陷</summary>
        public DataTable ProcedureDefectTable { get; set; }

        /// <summary>缺陷工序工段</summary>
        public DataTable DefectProcedureJobsTable { get; set; }

        /// <summary>工序窑炉</summary>
        public DataTable ProcedureKilnTable { get; set; }
    }
}
