/*
 * Provides Oracle access behind two interfaces. The factory hands out an OracleDBAccess with or
 * without a transaction, and DataManager holds the process-wide connection string that callers
 * pass to it. Every query method goes through CreateCommand, which opens the connection on first
 * use. In transaction mode, opening begins a transaction, and Commit and Rollback each start a new
 * one at once. A connected object therefore always holds an open transaction, and Disconnect or
 * Close rolls back whatever was not committed. Callers must call Commit before closing to keep
 * their writes.
 */
using System;
using System.Data;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    #region 数据库类型
    /// <summary>
    /// 数据库类型
    /// </summary>
    public enum DataBaseType
    {
        Oracle = 0
    }
    #endregion

    #region 数据管理
    /// <summary>
    /// 服务宿主载入的连接信息和许可信息
    /// </summary>
    public static class DataManager
    {
        /// <summary>数据库连接字符串</summary>
        public static string ConnectionString { get; set; }

        /// <summary>数据库类型</summary>
        public static DataBaseType DataBaseType { get; set; }

        /// <summary>许可信息(由服务宿主载入,本模块不载入)</summary>
        public static DataSet LicDataSet { get; set; }
    }
    #endregion

    #region 数据库接口
    /// <summary>
    /// 数据库连接(无事务)
    /// </summary>
    public interface IDBConnection
    {
        ConnectionState ConnState { get; }
        void Open();
        void Close();
        DataSet ExecStoredProcedure(string procedureName, OracleParameter[] parameters);
        DataSet GetSqlResultToDs(string sql, params OracleParameter[] parameters);
        DataTable GetSqlResultToDt(string sql, params OracleParameter[] parameters);
        string GetSqlResultToStr(string sql, params OracleParameter[] parameters);
        object GetSqlResultToObj(string sql, params OracleParameter[] parameters);
        int ExecuteNonQuery(string sql, params OracleParameter[] parameters);
    }

    /// <summary>
    /// 数据库事务
    /// </summary>
    public interface IDBTransaction : IDBConnection
    {
        void Connect();
        void Disconnect();
        void Commit();
        void Rollback();
    }
    #endregion

    #region 数据库工厂
    public static class ClsDbFactory
    {
        /// <summary>
        /// dbType is ignored: both factory methods build an OracleDBAccess and differ only in the
        /// transaction flag.
        /// </summary>
        public static IDBConnection CreateDBConnection(DataBaseType dbType, string connectionString)
        {
            return new OracleDBAccess(connectionString, false);
        }

        public static IDBTransaction CreateDBTransaction(DataBaseType dbType, string connectionString)
        {
            return new OracleDBAccess(connectionString, true);
        }
    }
    #endregion

    #region Oracle数据库存取
    /// <summary>
    /// Oracle数据库存取:未调用Open/Connect时在首次使用时打开连接;
    /// 事务未提交就断开时回滚
    /// </summary>
    internal class OracleDBAccess : IDBTransaction
    {
        private readonly string connectionString;
        private readonly bool useTransaction;
        /// <summary>
        /// Null until the first Open and again after Disconnect; ConnState reports Closed for null.
        /// </summary>
        private OracleConnection connection;
        private OracleTransaction transaction;

        internal OracleDBAccess(string connectionString, bool useTransaction)
        {
            this.connectionString = connectionString;
            this.useTransaction = useTransaction;
        }

        public ConnectionState ConnState
        {
            get { return connection == null ? ConnectionState.Closed : connection.State; }
        }

        public void Open()
        {
            // The early return lets CreateCommand call Open before every command without opening a
            // second connection or beginning a second transaction.
            if (ConnState == ConnectionState.Open) return;
            connection = new OracleConnection(connectionString);
            connection.Open();
            // The transaction starts as the connection opens, so every command on a transactional
            // object runs inside it from the first statement on.
            if (useTransaction) transaction = connection.BeginTransaction();
        }

        public void Connect()
        {
            Open();
        }

        public void Commit()
        {
            // On a non-transactional object the transaction stays null, so Commit and Rollback do
            // nothing.
            if (transaction == null) return;
            transaction.Commit();
            // Beginning a new transaction right after the commit keeps the object usable; a later
            // Disconnect then discards only work done after this Commit.
            transaction = connection.BeginTransaction();
        }

        public void Rollback()
        {
            // Rollback also does nothing while the connection is not open.
            if (transaction == null || ConnState != ConnectionState.Open) return;
            transaction.Rollback();
            transaction = connection.BeginTransaction();
        }

        public void Close()
        {
            Disconnect();
        }

        public void Disconnect()
        {
            if (connection == null) return;
            // Uncommitted writes are rolled back here, so closing without Commit discards them;
            // the rollback is skipped once the connection is no longer open.
            if (transaction != null && ConnState == ConnectionState.Open) transaction.Rollback();
            transaction = null;
            connection.Close();
            connection.Dispose();
            // Clearing the field lets a later command reopen a fresh connection through Open.
            connection = null;
        }

        private OracleCommand CreateCommand(string sql, OracleParameter[] parameters)
        {
            Open();
            OracleCommand cmd = new OracleCommand(sql, connection);
            // Holds null on a non-transactional object, so the command then runs without a
            // transaction.
            cmd.Transaction = transaction;
            // Null parameters are accepted and give a command with no parameters.
            if (parameters != null) cmd.Parameters.AddRange(parameters);
            return cmd;
        }

        public DataSet ExecStoredProcedure(string procedureName, OracleParameter[] parameters)
        {
            using (OracleCommand cmd = CreateCommand(procedureName, parameters))
            using (OracleDataAdapter adapter = new OracleDataAdapter(cmd))
            {
                // CommandType is set before Fill, so procedureName is executed as a procedure
                // name, not as SQL text.
                cmd.CommandType = CommandType.StoredProcedure;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            }
        }

        public DataSet GetSqlResultToDs(string sql, params OracleParameter[] parameters)
        {
            DataSet ds = new DataSet();
            using (OracleCommand cmd = CreateCommand(sql, parameters))
            using (OracleDataAdapter adapter = new OracleDataAdapter(cmd))
            {
                adapter.Fill(ds);
            }
            // A statement without a result set leaves the DataSet with no tables; adding an empty
            // one lets callers read Tables[0] without checking the count.
            if (ds.Tables.Count == 0) ds.Tables.Add(new DataTable());
            return ds;
        }

        public DataTable GetSqlResultToDt(string sql, params OracleParameter[] parameters)
        {
            DataTable dt = new DataTable();
            using (OracleCommand cmd = CreateCommand(sql, parameters))
            using (OracleDataAdapter adapter = new OracleDataAdapter(cmd))
            {
                adapter.Fill(dt);
            }
            return dt;
        }

        public object GetSqlResultToObj(string sql, params OracleParameter[] parameters)
        {
            using (OracleCommand cmd = CreateCommand(sql, parameters))
            {
                // ExecuteScalar yields the first column of the first row, or null when no row
                // comes back.
                return cmd.ExecuteScalar();
            }
        }

        public string GetSqlResultToStr(string sql, params OracleParameter[] parameters)
        {
            object obj = GetSqlResultToObj(sql, parameters);
            // Both null (no row) and DBNull (a NULL column) become an empty string, so callers
            // cannot tell a missing row from an empty value.
            return obj == null || obj == DBNull.Value ? "" : obj.ToString();
        }

        public int ExecuteNonQuery(string sql, params OracleParameter[] parameters)
        {
            using (OracleCommand cmd = CreateCommand(sql, parameters))
            {
                // Returns the number of rows the statement affected.
                return cmd.ExecuteNonQuery();
            }
        }
    }
    #endregion
}
