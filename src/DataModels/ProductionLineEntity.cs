using System;
using System.Collections.Generic;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 产线
    /// </summary>
    public class ProductionLineEntity
    {
        /// <summary>产线ID</summary>
        public int ProductionLineID { get; set; }

        /// <summary>产线编码</summary>
        public string ProductionLineCode { get; set; }

        /// <summary>产线名称</summary>
        public string ProductionLineName { get; set; }

        /// <summary>备注</summary>
        public string Remarks { get; set; }

        /// <summary>流程图XML</summary>
        public string FlowXML { get; set; }

        /// <summary>时间戳</summary>
        public DateTime OPTimeStamp { get; set; }

        /// <summary>有效标识(查询用)</summary>
        public object[] ValueFlags { get; set; }

        /// <summary>工序列表</summary>
        public List<ProcedureEntity> ProcedureList { get; set; }
    }
}
