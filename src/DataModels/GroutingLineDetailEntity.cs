using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 成型线明细(模位)
    /// </summary>
    public class GroutingLineDetailEntity
    {
        /// <summary>成型线明细ID</summary>
        public int GROUTINGLINEDETAILID { get; set; }

        /// <summary>成型线ID</summary>
        public int GROUTINGLINEID { get; set; }

        /// <summary>成型模具编号</summary>
        public string GROUTINGMOULDCODE { get; set; }

        /// <summary>模具编码</summary>
        public string MOULDCODE { get; set; }

        /// <summary>产品ID</summary>
        public int GOODSID { get; set; }

        /// <summary>注浆次数</summary>
        public int GROUTINGCOUNT { get; set; }

        /// <summary>模具状态</summary>
        public int MOULDSTATUS { get; set; }

        /// <summary>开始使用日期</summary>
        public DateTime BEGINUSEDDATE { get; set; }

        /// <summary>备注</summary>
        public string REMARKS { get; set; }

        /// <summary>有效标识</summary>
        public int VALUEFLAG { get; set; }

        /// <summary>帐套ID</summary>
        public int ACCOUNTID { get; set; }

        /// <summary>创建者</summary>
        public int CREATEUSERID { get; set; }

        /// <summary>创建时间</summary>
        public DateTime CREATETIME { get; set; }

        /// <summary>时间戳</summary>
        public DateTime OPTIMESTAMP { get; set; }
    }
}
