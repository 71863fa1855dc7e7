/*
 * Holds the shared enums for service result statuses, a timestamp-check return code and record
 * types. Success is 0, so a ServiceResultEntity whose Status was never set reads as Success.
 */
namespace Brisalin.LANLEVO.PRD.Basics.BaseResources
{
    /// <summary>
    /// 常量定义
    /// </summary>
    public static class Constant
    {
        #region 服务结果状态
        /// <summary>
        /// 服务处理结果状态(默认值为成功)
        /// </summary>
        public enum ServiceResultStatus
        {
            Success = 0,
            Fail = -1,
            Logical = -2,
            EXCEPTION_NO_DATA = -3
        }
        #endregion

        #region 返回值
        /// <summary>
        /// The single code, -500, lies outside the 0 to -3 range of ServiceResultStatus, so the two
        /// sets of values cannot overlap.
        /// </summary>
        public enum ReturnValue
        {
            /// <summary>时间戳检查错误(数据已被他人更新)</summary>
            CS_OPTIMESTAMPCHECK_ERROR = -500
        }
        #endregion

        #region 模具异动类型
        /// <summary>
        /// 成型线异动记录类型(TP_PC_GMouldRecord.GMouldRecordType)
        /// </summary>
        public enum GMouldRecordType
        {
            /// <summary>换模</summary>
            MouldChange = 3,
            /// <summary>整线变产</summary>
            LineProductChange = 6
        }
        #endregion
    }
}
