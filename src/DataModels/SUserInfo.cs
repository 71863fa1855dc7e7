/*
 * Holds the calling user's account ID, user ID and code for service calls.
 */
namespace Brisalin.LANLEVO.PRD.Service.DataModels
{
    /// <summary>
    /// 登录用户信息
    /// </summary>
    public class SUserInfo
    {
        public int AccountID { get; set; }
        public int UserID { get; set; }
        public string UserCode { get; set; }
    }
}
