// Stand-in for ODP.NET (Oracle.DataAccess.Client), which is not served here.
// It holds only the members that the project calls and hands the work on to MySqlConnector,
// against MariaDB in Oracle mode (sql_mode=ORACLE, and EMPTY_STRING_IS_NULL as Oracle stores ''
// as NULL). It rewrites the Oracle forms that MariaDB lacks (:name placeholders, DELETE without
// FROM, listagg ... within group, one-argument to_char) and binds parameters by name as the
// project's code expects. trunc() and to_date() come from oracle_functions.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Oracle.DataAccess.Client
{
    public enum OracleDbType
    {
        Blob,
        Char,
        Date,
        Decimal,
        Int32,
        Int64,
        NVarchar2,
        RefCursor,
        TimeStamp,
        Varchar2
    }

    public class OracleParameter : DbParameter
    {
        public OracleParameter(string parameterName, object obj)
        {
            ParameterName = parameterName;
            Value = obj;
            Direction = ParameterDirection.Input;
            // Only DateTime gets Date here, and every other value, numbers included, is typed
            // Varchar2; ODP.NET instead infers the OracleDbType from the value's .NET type, such
            // as Int32 for an int.
            OracleDbType = obj is DateTime ? OracleDbType.Date : OracleDbType.Varchar2;
        }

        public OracleParameter(string parameterName, OracleDbType type, object obj, ParameterDirection direction)
        {
            ParameterName = parameterName;
            OracleDbType = type;
            Value = obj;
            Direction = direction;
        }

        public OracleParameter(string parameterName, OracleDbType type, ParameterDirection direction)
            : this(parameterName, type, null, direction)
        {
        }

        public OracleParameter(string parameterName, OracleDbType type, int size, object obj, ParameterDirection direction)
            : this(parameterName, type, obj, direction)
        {
            Size = size;
        }

        public OracleDbType OracleDbType { get; set; }
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { }

        /// <summary>The name as the database knows it: without Oracle's leading colon.</summary>
        internal string BareName
        {
            get { return (ParameterName ?? "").TrimStart(':', '@').Trim(); }
        }

        /// <summary>The value converted as Oracle converts it for this code.</summary>
        internal object DbValue()
        {
            object v = Value;
            if (v == null || v == DBNull.Value) return DBNull.Value;
            if (v is string s && s.Length == 0) return DBNull.Value;
            if (v is DateTime d && (OracleDbType == OracleDbType.Varchar2 || OracleDbType == OracleDbType.NVarchar2 || OracleDbType == OracleDbType.Char))
                return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (v is bool b) return b ? 1 : 0;
            if (v is Enum) return Convert.ToInt32(v);
            return v;
        }
    }

    public class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        public OracleConnection(string connectionString)
        {
            Inner = new MySqlConnection(connectionString);
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        public void Open()
        {
            Inner.Open();
            using (MySqlCommand cmd = new MySqlCommand("SET SESSION sql_mode='ORACLE,EMPTY_STRING_IS_NULL'", Inner))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            Inner.Close();
        }

        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(this, Inner.BeginTransaction());
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class OracleTransaction : IDisposable
    {
        internal readonly MySqlTransaction Inner;

        internal OracleTransaction(OracleConnection connection, MySqlTransaction inner)
        {
            Connection = connection;
            Inner = inner;
        }

        public OracleConnection Connection { get; private set; }

        public void Commit()
        {
            Inner.Commit();
        }

        public void Rollback()
        {
            Inner.Rollback();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class OracleCommand : IDisposable
    {
        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            CommandType = CommandType.Text;
            Parameters = new List<OracleParameter>();
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public OracleConnection Connection { get; set; }
        public OracleTransaction Transaction { get; set; }
        /// <summary>
        /// A plain List takes the place of ODP.NET's OracleParameterCollection, so Add returns
        /// nothing and there is no overload or indexer by name.
        /// </summary>
        public List<OracleParameter> Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            using (MySqlCommand cmd = Build())
            {
                int n = cmd.ExecuteNonQuery();
                CopyBack(cmd);
                return n;
            }
        }

        public object ExecuteScalar()
        {
            using (MySqlCommand cmd = Build())
            {
                return cmd.ExecuteScalar();
            }
        }

        internal int Fill(DataSet ds)
        {
            using (MySqlCommand cmd = Build())
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
            {
                int n = adapter.Fill(ds);
                CopyBack(cmd);
                return n;
            }
        }

        internal int Fill(DataTable dt)
        {
            using (MySqlCommand cmd = Build())
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
            {
                return adapter.Fill(dt);
            }
        }

        /// <summary>
        /// Does nothing, unlike ODP.NET, whose OracleCommand releases its resources on Dispose;
        /// each MySqlCommand built here is disposed after its own call instead.
        /// </summary>
        public void Dispose()
        {
        }

        private MySqlCommand Build()
        {
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = Connection.Inner;
            cmd.Transaction = Transaction == null ? null : Transaction.Inner;
            if (CommandType == CommandType.StoredProcedure)
            {
                // ref cursors are not passed: the procedure's result sets stand for them, in order
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = CommandText;
                foreach (OracleParameter p in Parameters)
                {
                    if (p.OracleDbType == OracleDbType.RefCursor) continue;
                    MySqlParameter mp = new MySqlParameter("@" + p.BareName, p.DbValue());
                    mp.Direction = p.Direction;
                    cmd.Parameters.Add(mp);
                }
                return cmd;
            }
            cmd.CommandText = Rewrite(CommandText, Parameters, cmd);
            return cmd;
        }

        private void CopyBack(MySqlCommand cmd)
        {
            if (cmd.CommandType != CommandType.StoredProcedure) return;
            foreach (OracleParameter p in Parameters)
            {
                if (p.OracleDbType == OracleDbType.RefCursor || p.Direction == ParameterDirection.Input) continue;
                p.Value = cmd.Parameters["@" + p.BareName].Value;
            }
        }

        private static readonly Regex Placeholder = new Regex(@"(?<![:\w]):([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);
        private static readonly Regex DeleteWithoutFrom = new Regex(@"^(\s*delete)\s+(?!from\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ListAgg = new Regex(@"listagg\s*\((?<expr>(?>[^()]+|\((?<d>)|\)(?<-d>))*?)\s*,\s*(?<sep>'[^']*')\s*\)\s*within\s+group\s*\(\s*order\s+by\s+(?<order>(?>[^()]+|\((?<d>)|\)(?<-d>))*)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ToCharOneArg = new Regex(@"\bto_char\s*\((?<expr>[^(),]+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Rewrites the Oracle forms that MariaDB lacks, outside quoted literals, and binds each
        /// :name placeholder to the parameter of that name (case-insensitive; unused ones are left out).
        /// </summary>
        private static string Rewrite(string sql, List<OracleParameter> parameters, MySqlCommand cmd)
        {
            // Binding here is always by name, so the order of Parameters does not matter; ODP.NET
            // binds by position unless the command's BindByName is set.
            Dictionary<string, OracleParameter> byName = new Dictionary<string, OracleParameter>(StringComparer.OrdinalIgnoreCase);
            foreach (OracleParameter p in parameters)
            {
                if (!byName.ContainsKey(p.BareName)) byName.Add(p.BareName, p);
            }
            StringBuilder sb = new StringBuilder();
            string[] parts = sql.Split('\'');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) sb.Append('\'');
                if (i % 2 == 1) { sb.Append(parts[i]); continue; }
                sb.Append(Placeholder.Replace(parts[i], m =>
                {
                    string name = m.Groups[1].Value;
                    OracleParameter p;
                    if (!byName.TryGetValue(name, out p))
                        throw new InvalidOperationException("ORA-01008: not all variables bound (" + name + ")");
                    string bound = "@p_" + name.ToLowerInvariant();
                    if (!cmd.Parameters.Contains(bound)) cmd.Parameters.AddWithValue(bound, p.DbValue());
                    return bound;
                }));
            }
            string text = ToCharOneArg.Replace(DeleteWithoutFrom.Replace(sb.ToString(), "$1 FROM "), "cast(${expr} as char)");
            return ListAgg.Replace(text, m => "group_concat(" + m.Groups["expr"].Value + " order by " + m.Groups["order"].Value + " separator " + m.Groups["sep"].Value + ")");
        }
    }

    public class OracleDataAdapter : IDisposable
    {
        private readonly OracleCommand command;

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            command = selectCommand;
        }

        public int Fill(DataSet dataSet)
        {
            return command.Fill(dataSet);
        }

        public int Fill(DataTable dataTable)
        {
            return command.Fill(dataTable);
        }

        /// <summary>
        /// Empty here, while ODP.NET's OracleDataAdapter frees its resources on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
