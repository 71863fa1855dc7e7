/*
 * Gives the accounting date as the database server's current day, read through the caller's
 * transaction rather than from the local clock.
 */
using System;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;

namespace Brisalin.LANLEVO.PRD.Service.CommonModuleLogic
{
    public class CommonModuleLogic
    {
        /// <summary>
        /// 取得帐务日期(数据库当前日期)
        /// </summary>
        /// <param name="dbTransaction">数据库事务</param>
        /// <param name="user">登录用户信息</param>
        /// <returns>帐务日期</returns>
        public static DateTime GetAccountDate(IDBTransaction dbTransaction, SUserInfo user)
        {
            // trunc drops the time of day, so a call at 23:59 yields that day at 00:00.
            return Convert.ToDateTime(dbTransaction.GetSqlResultToObj("select trunc(sysdate) from dual"));
        }
    }
}
