using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 模具履历
    /// </summary>
    public class GMouldHistoryEntity
    {
        /// <summary>成型线ID</summary>
        public int GROUTINGLINEID { get; set; }

        /// <summary>成型线明细ID</summary>
        public int GROUTINGLINEDETAILID { get; set; }

        /// <summary>成型模具编号</summary>
        public string GROUTINGMOULDCODE { get; set; }

        /// <summary>模具编码</summary>
        public string MouldCode { get; set; }

        /// <summary>产品ID</summary>
        public int GOODSID { get; set; }

        /// <summary>注浆次数</summary>
        public int GROUTINGCOUNT { get; set; }

        /// <summary>开始使用日期</summary>
        public DateTime? BEGINUSEDDATE { get; set; }

        /// <summary>结束使用日期</summary>
        public DateTime? ENDUSEDDATE { get; set; }

        /// <summary>备注</summary>
        public string REMARKS { get; set; }
    }
}
