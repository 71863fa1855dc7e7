using System;
using System.Data;
using System.Globalization;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brisalin.LANLEVO.PRD.Service.PCModuleLogic.Tests
{
    /// <summary>
    /// The database that db/setup.sh prepared, reached through the module's own data access,
    /// as the service host sets it up; and a few master rows that every test may use.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// The first id handed out is 1001. Every row a test inserts takes its key from here, so
        /// keys do not repeat within a run.
        /// </summary>
        private static int next = 1000;

        static Db()
        {
            // the plant's servers run in zh-CN (DateTime.ToString() gives yyyy/MM/dd HH:mm:ss)
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("zh-CN");
            // DefaultThreadCurrentCulture only affects threads started later. The thread running
            // this constructor needs CurrentCulture set as well.
            CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
            // The environment variable wins. The literal is used only when it is unset.
            DataManager.ConnectionString = Environment.GetEnvironmentVariable("PC_CONNECTION_STRING")
                ?? "Server=127.0.0.1;Port=3306;User ID=pc;Password=pc;Database=pcmodule";
            DataManager.DataBaseType = DataBaseType.Oracle;
        }

        /// <summary>A fresh id or code suffix, unique within the run.</summary>
        public static int NextId()
        {
            // The lock keeps read-increment-return atomic if two threads ever ask at once.
            lock (typeof(Db)) { return ++next; }
        }

        /// <summary>A user of a fresh account, with its row in TP_MST_User.</summary>
        public static SUserInfo NewUser()
        {
            int id = NextId();
            // Account id and user id are the same fresh number. Each user therefore owns a
            // separate account, which is what keeps tests apart in one database.
            SUserInfo user = new SUserInfo { AccountID = id, UserID = id, UserCode = "U" + id };
            Exec("INSERT INTO TP_MST_User (UserID, UserCode, UserName, AccountID) VALUES (" + id + ", 'U" + id + "', 'User" + id + "', " + id + ")");
            return user;
        }

        /// <summary>Goods of the user's account; its code is "G" + id.</summary>
        public static int NewGoods(SUserInfo user)
        {
            int id = NextId();
            Exec("INSERT INTO TP_MST_Goods (GoodsID, GoodsCode, GoodsName, AccountID) VALUES (" + id + ", 'G" + id + "', 'Goods" + id + "', " + user.AccountID + ")");
            return id;
        }

        public static int Exec(string sql)
        {
            // Each statement runs in its own transaction and is committed at once. The code under
            // test opens its own connections, so it only sees committed rows.
            IDBTransaction db = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                int n = db.ExecuteNonQuery(sql);
                db.Commit();
                return n;
            }
            finally
            {
                // Disconnect runs whether the statement succeeds or throws.
                db.Disconnect();
            }
        }

        public static DataTable Query(string sql)
        {
            IDBConnection db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                return db.GetSqlResultToDt(sql);
            }
            finally
            {
                // Closing the connection also ends any row locks a query such as FOR UPDATE took.
                db.Close();
            }
        }

        public static object Scalar(string sql)
        {
            IDBConnection db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                return db.GetSqlResultToObj(sql);
            }
            finally
            {
                db.Close();
            }
        }
    }
}
