using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 成型线
    /// </summary>
    public class GroutingLineEntity
    {
        /// <summary>成型线ID</summary>
        public int? GROUTINGLINEID { get; set; }

        /// <summary>成型线ID(逗号分隔)</summary>
        public string GROUTINGLINEIDS { get; set; }

        /// <summary>帐套ID</summary>
        public int ACCOUNTID { get; set; }

        /// <summary>楼号</summary>
        public string BUILDINGNO { get; set; }

        /// <summary>楼层</summary>
        public string FLOORNO { get; set; }

        /// <summary>成型线编号</summary>
        public string GROUTINGLINENO { get; set; }

        /// <summary>成型线编码</summary>
        public string GROUTINGLINECODE { get; set; }

        /// <summary>成型线名称</summary>
        public string GROUTINGLINENAME { get; set; }

        /// <summary>模具类型ID</summary>
        public int? MOULDTYPEID { get; set; }

        /// <summary>模具数量</summary>
        public decimal? MOULDQUANTITY { get; set; }

        /// <summary>成型工ID</summary>
        public int? USERID { get; set; }

        /// <summary>成型工号</summary>
        public string USERCODE { get; set; }

        /// <summary>班长ID</summary>
        public int? MonitorID { get; set; }

        /// <summary>高压标识</summary>
        public string HIGHPRESSUREFLAG { get; set; }

        /// <summary>成型线状态</summary>
        public int? MouldStatus { get; set; }

        /// <summary>开始使用日期</summary>
        public DateTime? BEGINUSEDDATE { get; set; }

        /// <summary>开始使用日期(止)</summary>
        public DateTime? BEGINUSEDDATEEND { get; set; }

        /// <summary>结束使用日期</summary>
        public DateTime? ENDUSEDDATE { get; set; }

        /// <summary>结束使用日期(止)</summary>
        public DateTime? ENDUSEDDATEEND { get; set; }

        /// <summary>备注</summary>
        public string REMARKS { get; set; }

        /// <summary>有效标识</summary>
        public int? VALUEFLAG { get; set; }

        /// <summary>有效标识(查询用)</summary>
        public string ValueFlag2 { get; set; }

        /// <summary>权限类型</summary>
        public int? Purview { get; set; }

        /// <summary>日报时间</summary>
        public DateTime? DailyTime { get; set; }

        /// <summary>绑定条码标识</summary>
        public int? isYZJ { get; set; }

        /// <summary>绑定条码时间</summary>
        public DateTime? BindBarCodeTime { get; set; }

        /// <summary>绑定条码时间(止)</summary>
        public DateTime? BindBarCodeTimeEnd { get; set; }

        /// <summary>时间戳</summary>
        public DateTime OPTIMESTAMP { get; set; }
    }
}
