// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is not served for this
// platform: the members the service calls, over SQLite through Mono.Data.Sqlite, behaving as
// SQL Server Compact does where the service relies on it.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// This stub has only Immediate, while SQL Server Compact's CommitMode also has Deferred and
    /// Default.
    /// </summary>
    public enum CommitMode { Immediate }

    public class SqlCeException : Exception
    {
        public SqlCeException(string message, Exception inner = null) : base(message, inner) { }

        internal static T Wrap<T>(Func<T> action)
        {
            try { return action(); }
            catch (SqliteException e) { throw new SqlCeException(e.Message, e); }
        }
    }

    public class SqlCeConnection : IDisposable
    {
        [DllImport("sqlite3")]
        static extern int sqlite3_enable_shared_cache(int enable);

        // One cache per file for the whole process, so that a connection reading WITH(NOLOCK)
        // sees what another connection's open transaction has written.
        static SqlCeConnection() { sqlite3_enable_shared_cache(1); }

        readonly string path;
        internal SqliteConnection Inner;
        internal SqlCeTransaction Active;
        SqliteConnection autocommit;
        internal readonly List<SqlCeDataReader> Readers = new List<SqlCeDataReader>();

        public SqlCeConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            path = ((string)builder["Data Source"]).Replace('\\', '/');
        }

        public void Open()
        {
            if (!File.Exists(path))
                throw new SqlCeException("The database file cannot be found. [ Data Source = " + path + " ]");
            Inner = OpenInner();
        }

        SqliteConnection OpenInner()
        {
            var inner = new SqliteConnection("Data Source=" + path + ";Version=3");
            return SqlCeException.Wrap(() =>
            {
                inner.Open();
                using (var pragma = new SqliteCommand("PRAGMA read_uncommitted = 1", inner))
                    pragma.ExecuteNonQuery();
                return inner;
            });
        }

        // A command that names no transaction runs in autocommit mode, each statement in a
        // transaction of its own, even while one is open on its connection: here on a second
        // connection to the same file.
        internal SqliteConnection Autocommit => autocommit ?? (autocommit = OpenInner());

        public SqlCeTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            Active = new SqlCeTransaction(this, SqlCeException.Wrap(() => Inner.BeginTransaction(isolationLevel)));
            return Active;
        }

        public void Close()
        {
            Readers.ForEach(r => r.Inner.Dispose());
            Readers.Clear();
            if (autocommit != null) autocommit.Dispose();
            if (Inner != null) Inner.Dispose();
            Inner = autocommit = null;
        }

        public void Dispose() { Close(); }
    }

    public class SqlCeTransaction
    {
        readonly SqlCeConnection connection;
        internal readonly SqliteTransaction Inner;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        public void Commit(CommitMode mode) { End(() => Inner.Commit()); }

        public void Rollback() { End(() => Inner.Rollback()); }

        void End(Action action)
        {
            connection.Active = null;
            SqlCeException.Wrap(() => { action(); return 0; });
        }
    }

    public class SqlCeParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// This stub returns nothing, while SQL Server Compact's AddWithValue returns the added
        /// SqlCeParameter.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            Items.Add(new KeyValuePair<string, object>(parameterName, value));
        }
    }

    public class SqlCeCommand : IDisposable
    {
        static readonly Regex TableHint = new Regex(@"WITH\s*\(\s*(NOLOCK|UPDLOCK)\s*\)", RegexOptions.IgnoreCase);
        static readonly Regex Comment = new Regex(@"--[^\n]*");
        static readonly Regex Insert = new Regex(@"^\s*INSERT\s+INTO\s+\[?(\w+)\]?\s*\(([^)]*)\)\s*VALUES\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Update = new Regex(@"^\s*UPDATE\s+\[?(\w+)\]?\s+SET\s+(.*?)\s+WHERE\s", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Assignment = new Regex(@"^\[?(\w+)\]?\s*=\s*(@\w+)$", RegexOptions.Singleline);

        readonly string commandText;
        readonly SqlCeConnection connection;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            // This stub drops NOLOCK and UPDLOCK table hints before the text reaches SQLite, which
            // has no table hints, whereas SQL Server Compact applies them.
            this.commandText = TableHint.Replace(commandText, "");
            this.connection = connection;
        }

        public SqlCeParameterCollection Parameters { get; } = new SqlCeParameterCollection();

        public SqlCeTransaction Transaction { get; set; }

        public SqlCeDataReader ExecuteReader()
        {
            var reader = new SqlCeDataReader(SqlCeException.Wrap(() => Build().ExecuteReader()));
            connection.Readers.Add(reader);
            return reader;
        }

        public int ExecuteNonQuery()
        {
            return SqlCeException.Wrap(() => { using (var command = Build()) return command.ExecuteNonQuery(); });
        }

        public object ExecuteScalar()
        {
            return SqlCeException.Wrap(() => { using (var command = Build()) return command.ExecuteScalar(); });
        }

        /// <summary>
        /// Dispose does nothing in this stub; SQL Server Compact's command releases its resources
        /// here.
        /// </summary>
        public void Dispose() { }

        // Builds the SQLite command inside the transaction that the command names, with each value
        // converted to the type of the column that it is written to.
        SqliteCommand Build()
        {
            var command = new SqliteCommand(commandText, Transaction == null && connection.Active != null ? connection.Autocommit : connection.Inner);
            if (Transaction != null) command.Transaction = Transaction.Inner;
            var targets = TargetColumnTypes(command.Connection);
            foreach (var item in Parameters.Items)
            {
                string type;
                targets.TryGetValue(item.Key, out type);
                command.Parameters.Add(new SqliteParameter(item.Key, ToColumnType(item.Value, type ?? string.Empty)));
            }
            return command;
        }

        static object ToColumnType(object value, string type)
        {
            if (value is string && type.StartsWith("datetime", StringComparison.OrdinalIgnoreCase))
                value = DateTime.Parse((string)value, CultureInfo.CurrentCulture);
            if (value is string && type.StartsWith("bit", StringComparison.OrdinalIgnoreCase))
                value = bool.Parse((string)value);
            if (value is bool)
                return (bool)value ? 1 : 0;
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            return value ?? DBNull.Value;
        }

        // Maps each parameter that an INSERT or UPDATE writes straight into a column to that
        // column's declared type; parameter names match without regard to case.
        Dictionary<string, string> TargetColumnTypes(SqliteConnection inner)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string sql = Comment.Replace(commandText, "");
            var pairs = new List<KeyValuePair<string, string>>();
            string table;
            Match match = Insert.Match(sql);
            if (match.Success)
            {
                table = match.Groups[1].Value;
                var columns = match.Groups[2].Value.Split(',').Select(c => c.Trim().Trim('[', ']')).ToList();
                var values = SplitTopLevel(match.Groups[3].Value);
                for (int i = 0; i < columns.Count && i < values.Count; i++)
                    pairs.Add(new KeyValuePair<string, string>(columns[i], values[i]));
            }
            else
            {
                match = Update.Match(sql);
                if (!match.Success) return result;
                table = match.Groups[1].Value;
                foreach (string assignment in SplitTopLevel(match.Groups[2].Value))
                {
                    Match set = Assignment.Match(assignment);
                    if (set.Success) pairs.Add(new KeyValuePair<string, string>(set.Groups[1].Value, set.Groups[2].Value));
                }
            }

            var declared = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var info = new SqliteCommand("PRAGMA table_info([" + table + "])", inner))
            using (var reader = info.ExecuteReader())
                while (reader.Read())
                    declared[reader.GetString(1)] = reader.GetString(2);

            foreach (var pair in pairs)
                if (pair.Value.StartsWith("@") && declared.ContainsKey(pair.Key))
                    result[pair.Value] = declared[pair.Key];
            return result;
        }

        static List<string> SplitTopLevel(string list)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < list.Length; i++)
            {
                char c = list[i];
                if (c == '\'') quoted = !quoted;
                else if (!quoted && c == '(') depth++;
                else if (!quoted && c == ')') depth--;
                else if (!quoted && depth == 0 && c == ',')
                {
                    parts.Add(list.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(list.Substring(start).Trim());
            return parts;
        }
    }

    public class SqlCeDataReader
    {
        internal readonly SqliteDataReader Inner;

        internal SqlCeDataReader(SqliteDataReader inner) { Inner = inner; }

        public bool Read() { return SqlCeException.Wrap(() => Inner.Read()); }

        public string GetString(int ordinal) { return (string)Inner.GetValue(ordinal); }

        public bool IsDBNull(int ordinal) { return Inner.IsDBNull(ordinal); }

        /// <summary>
        /// This stub converts whatever SQLite holds, whereas SQL Server Compact's GetInt32 does no
        /// conversion and requires the column to be a 32-bit integer already.
        /// </summary>
        public int GetInt32(int ordinal) { return Convert.ToInt32(Inner.GetValue(ordinal)); }

        // An empty string converts to 0 and to 1900-01-01, as SQL Server Compact converts the ''
        // of COALESCE(column,'') to the column's type.
        public long GetInt64(int ordinal)
        {
            object value = Inner.GetValue(ordinal);
            return "".Equals(value) ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public DateTime GetDateTime(int ordinal)
        {
            object value = Inner.GetValue(ordinal);
            if ("".Equals(value)) return new DateTime(1900, 1, 1);
            return value is DateTime ? (DateTime)value : DateTime.Parse((string)value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert turns SQLite's stored 0 or 1 into false or true; SQL Server Compact's GetBoolean
        /// instead needs a bit column.
        /// </summary>
        public bool GetBoolean(int ordinal) { return Convert.ToBoolean(Inner.GetValue(ordinal)); }
    }

    public class SqlCeEngine : IDisposable
    {
        readonly string connectionString;

        public SqlCeEngine(string connectionString) { this.connectionString = connectionString; }

        // Compacts the file, reclaiming the space of deleted rows.
        public void Shrink()
        {
            using (var connection = new SqlCeConnection(connectionString))
            {
                connection.Open();
                new SqlCeCommand("VACUUM", connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike SQL Server Compact's engine, which releases
        /// its resources.
        /// </summary>
        public void Dispose() { }
    }
}
