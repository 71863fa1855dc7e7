using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 注浆日报查询条件
    /// </summary>
    public class GroutingDailyEntity
    {
        /// <summary>成型线ID</summary>
        public int? GroutingLineID { get; set; }

        /// <summary>注浆日期</summary>
        public DateTime? GroutingDate { get; set; }

        /// <summary>注浆批次</summary>
        public int? GroutingBatchNo { get; set; }
    }
}
