using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 成型线变产查询条件
    /// </summary>
    public class GetLineChangeEntity
    {
        /// <summary>楼号</summary>
        public string BuildingNo { get; set; }

        /// <summary>楼层</summary>
        public string FloorNo { get; set; }

        /// <summary>成型线编号</summary>
        public string GroutingLineNo { get; set; }

        /// <summary>成型线编码</summary>
        public string GroutingLineCode { get; set; }

        /// <summary>开始日期</summary>
        public DateTime? BeginDate { get; set; }

        /// <summary>结束日期</summary>
        public DateTime? EndDate { get; set; }

        /// <summary>变产后产品编码</summary>
        public string GoodSCodeA { get; set; }

        /// <summary>变产前产品编码</summary>
        public string GoodsCodeB { get; set; }
    }
}
