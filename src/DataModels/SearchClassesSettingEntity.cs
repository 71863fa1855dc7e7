using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 排班设置查询条件
    /// </summary>
    public class SearchClassesSettingEntity
    {
        /// <summary>成型工ID</summary>
        public int? UserID { get; set; }

        /// <summary>成型工号</summary>
        public string UserCode { get; set; }

        /// <summary>帐务日期(起)</summary>
        public DateTime? StartAccountDate { get; set; }

        /// <summary>帐务日期(止)</summary>
        public DateTime? EndAccountDate { get; set; }

        /// <summary>备注</summary>
        public string Remarks { get; set; }

        /// <summary>有效标识</summary>
        public int? ValueFlag { get; set; }
    }
}
