using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 成型线异动记录
    /// </summary>
    public class GMouldRecordEntity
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

        /// <summary>异动类型</summary>
        public int RESUMETYPE { get; set; }

        /// <summary>异动类型(查询用)</summary>
        public int? GMouldRecordType { get; set; }

        /// <summary>开始日期</summary>
        public DateTime? BEGINDATE { get; set; }

        /// <summary>结束日期</summary>
        public DateTime? ENDDATE { get; set; }

        /// <summary>结束日期(查询起)</summary>
        public DateTime? BEGINDATE2 { get; set; }

        /// <summary>结束日期(查询止)</summary>
        public DateTime? ENDDATE2 { get; set; }

        /// <summary>原因</summary>
        public string RREASON { get; set; }

        /// <summary>备注</summary>
        public string REMARKS { get; set; }
    }
}
