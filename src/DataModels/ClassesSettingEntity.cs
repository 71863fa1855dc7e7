using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels.PCModule
{
    /// <summary>
    /// 排班设置
    /// </summary>
    public class ClassesSettingEntity
    {
        /// <summary>排班设置ID</summary>
        public int ClassesSettingID { get; set; }

        /// <summary>帐务日期</summary>
        public DateTime AccountDate { get; set; }

        /// <summary>成型工ID</summary>
        public int UserID { get; set; }

        /// <summary>成型工号</summary>
        public string UserCode { get; set; }

        /// <summary>备注</summary>
        public string Remarks { get; set; }
    }
}
