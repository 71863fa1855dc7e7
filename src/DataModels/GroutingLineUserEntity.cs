using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 成型线成型工
    /// </summary>
    public class GroutingLineUserEntity
    {
        /// <summary>用户ID</summary>
        public int USERID { get; set; }

        /// <summary>备注</summary>
        public string REMARK { get; set; }
    }
}
