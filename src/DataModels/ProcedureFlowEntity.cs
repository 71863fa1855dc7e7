using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 工序流程
    /// </summary>
    public class ProcedureFlowEntity
    {
        /// <summary>流程标识</summary>
        public int FlowFlag { get; set; }

        /// <summary>到达工序ID</summary>
        public int ArriveProcedureID { get; set; }

        /// <summary>到达节点编号</summary>
        public int ArriveNodeNo { get; set; }
    }
}
