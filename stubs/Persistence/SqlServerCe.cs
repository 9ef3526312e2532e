// Stand-in for System.Data.SqlServerCe (SQL Server Compact, not available here). It hands on to
// SQLite (Mono.Data.Sqlite): a connection string "Data Source=<file.sdf>; ..." opens that file as
// an SQLite database (other keys such as LCID, Case Sensitive or Password are ignored;
// |DataDirectory| is resolved like ADO.NET does). Parameters may be named with or without '@'.
// SQL is passed through unchanged but for "select top n" and "int identity(1,1) primary key";
// other T-SQL-only syntax fails as SQLite reports it. Results read back as SQL Server CE gives
// them: int for int columns and counts, DateTime for datetime values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Every class routes its work to SQLite. The connection string is read only for its Data
    /// Source, and the connection builds its SqliteConnection on first use. Each execution of a
    /// command builds a new SqliteCommand with the SQL rewritten and the parameters converted. The
    /// reader wraps SQLite's reader and narrows values in GetValue only. A per-thread map from full
    /// file path to the connection holding a transaction makes a second connection's
    /// BeginTransaction on that file become a savepoint inside the first.
    /// </summary>
    internal static class SqlCeConnectionStrings
    {
        /// <summary>The database file named by a SQL Server CE connection string.</summary>
        public static string FileOf(string connectionString)
        {
            var builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString ?? "";
            object value = null;
            foreach (var key in new[] { "Data Source", "DataSource", "datasource" })
                if (builder.TryGetValue(key, out value)) break;
            var file = (value as string ?? "").Trim().Trim('\'', '"');
            const string dataDirectory = "|DataDirectory|";
            if (file.StartsWith(dataDirectory, StringComparison.OrdinalIgnoreCase))
            {
                var dir = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
                file = Path.Combine(dir, file.Substring(dataDirectory.Length).TrimStart('\\', '/'));
            }
            return file;
        }

        public static string ToSqlite(string connectionString)
        {
            var file = FileOf(connectionString);
            if (string.IsNullOrEmpty(file)) throw new ArgumentException("The connection string names no Data Source: " + connectionString);
            // No enlisting in an ambient System.Transactions transaction (the code uses none): an
            // enlisted connection keeps its write lock on the file until that transaction ends.
            return "Data Source=" + file + ";Version=3;Enlist=N;";
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private string _connectionString = "";
        private SqliteConnection _inner;

        public SqlCeConnection() { }

        public SqlCeConnection(string connectionString) { ConnectionString = connectionString; }

        // SQLite locks the whole file for a writer: a connection that begins a transaction while
        // another connection of the same thread holds one on the same file joins it (as a
        // savepoint), where SQL Server CE's finer locks let both go on.
        [ThreadStatic] private static Dictionary<string, SqlCeConnection> _writers;
        private SqlCeConnection _joined;
        private SqlCeTransaction _transaction;
        private int _savepoints;

        internal SqliteConnection Inner => _joined != null ? _joined.Inner : Own;

        private SqliteConnection Own
        {
            get
            {
                if (_inner == null) _inner = new SqliteConnection(SqlCeConnectionStrings.ToSqlite(_connectionString));
                return _inner;
            }
        }

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                if (_inner != null && _inner.State != ConnectionState.Closed) throw new InvalidOperationException("The connection string cannot be changed while the connection is open");
                _inner?.Dispose();
                _inner = null;
                _connectionString = value ?? "";
            }
        }

        public override string Database => "";
        public override string DataSource => SqlCeConnectionStrings.FileOf(_connectionString);
        /// <summary>
        /// The version is a fixed "4.0" plus the SQLite library version, unlike SQL Server CE,
        /// which reports its own engine build here.
        /// </summary>
        public override string ServerVersion => "4.0 (SQLite " + SqliteConnection.SQLiteVersion + ")";
        public override ConnectionState State => _inner?.State ?? ConnectionState.Closed;

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException("SQL Server CE has one database per file");

        /// <summary>Opens the file; like SQL Server CE, a missing file is an error (create it with SqlCeEngine).</summary>
        public override void Open()
        {
            var file = DataSource;
            if (!File.Exists(file)) throw new InvalidOperationException("The database file cannot be found. Check the path to the database. [ Data Source = " + file + " ]");
            Own.Open();
        }

        public override void Close()
        {
            if (_transaction != null) Ended(_transaction);
            _inner?.Close();
        }



        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            var level = isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.Serializable : isolationLevel;
            // SQLite's provider takes ReadCommitted (deferred lock) and Serializable (immediate lock) only.
            var file = Path.GetFullPath(DataSource);
            if (_writers == null) _writers = new Dictionary<string, SqlCeConnection>();
            if (_writers.TryGetValue(file, out var holder) && holder != this && holder._transaction != null)
            {
                // From here on, this connection's commands run on the holder's SQLite connection,
                // so its work is kept only if the holder commits, and the holder's rollback undoes
                // it even after a release. In SQL Server CE the two connections' transactions stay
                // independent.
                _joined = holder;
                var savepoint = "sp" + ++holder._savepoints;
                holder.Exec("savepoint " + savepoint);
                return new SqlCeTransaction(this, holder._transaction.Inner, level, savepoint);
            }
            var inner = Own.BeginTransaction(level == IsolationLevel.ReadCommitted || level == IsolationLevel.ReadUncommitted ? IsolationLevel.ReadCommitted : IsolationLevel.Serializable);
            _writers[file] = this;
            return _transaction = new SqlCeTransaction(this, inner, level, null);
        }

        internal void Exec(string sql)
        {
            using (var command = new SqliteCommand(sql, Inner)) command.ExecuteNonQuery();
        }

        internal void Ended(SqlCeTransaction transaction)
        {
            if (transaction.Savepoint != null) _joined = null;
            else if (_transaction == transaction)
            {
                _transaction = null;
                _writers?.Remove(Path.GetFullPath(DataSource));
            }
        }

        public new SqlCeCommand CreateCommand() => new SqlCeCommand { Connection = this };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_transaction != null) Ended(_transaction);
                _inner?.Dispose();
                _inner = null;
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;
        private readonly IsolationLevel _isolationLevel;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel, string savepoint)
        {
            _connection = connection;
            Inner = inner;
            _isolationLevel = isolationLevel;
            Savepoint = savepoint;
        }

        internal SqliteTransaction Inner { get; }

        /// <summary>Set when this transaction joined another connection's (SqlCeConnection).</summary>
        internal string Savepoint { get; }

        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => _isolationLevel;

        public override void Commit()
        {
            try
            {
                if (Savepoint != null) _connection.Exec("release " + Savepoint);
                else Inner.Commit();
            }
            finally { _connection.Ended(this); }
        }

        public override void Rollback()
        {
            try
            {
                if (Savepoint != null) _connection.Exec("rollback to " + Savepoint + "; release " + Savepoint);
                else Inner.Rollback();
            }
            finally { _connection.Ended(this); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Savepoint == null) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeParameter : DbParameter
    {
        private DbType _dbType = DbType.Object;
        private bool _dbTypeSet;

        public SqlCeParameter() { }

        public SqlCeParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public SqlCeParameter(string parameterName, DbType dbType)
        {
            ParameterName = parameterName;
            DbType = dbType;
        }

        public override DbType DbType { get => _dbType; set { _dbType = value; _dbTypeSet = true; } }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            _dbType = DbType.Object;
            _dbTypeSet = false;
        }

        internal SqliteParameter ToSqlite()
        {
            var name = ParameterName ?? "";
            if (name.Length == 0 || (name[0] != '@' && name[0] != ':' && name[0] != '$')) name = "@" + name;
            var p = new SqliteParameter(name, Value ?? DBNull.Value) { Direction = Direction };
            if (_dbTypeSet) p.DbType = _dbType;
            return p;
        }
    }

    public sealed class SqlCeParameterCollection : DbParameterCollection
    {
        private readonly List<SqlCeParameter> _items = new List<SqlCeParameter>();
        private readonly object _syncRoot = new object();

        public SqlCeParameter Add(SqlCeParameter parameter)
        {
            _items.Add(parameter);
            return parameter;
        }

        public SqlCeParameter Add(string parameterName, object value) => Add(new SqlCeParameter(parameterName, value));



        internal IEnumerable<SqlCeParameter> Items => _items;

        public override int Count => _items.Count;
        public override bool IsFixedSize => false;
        public override bool IsReadOnly => false;
        public override bool IsSynchronized => false;
        public override object SyncRoot => _syncRoot;

        public override int Add(object value)
        {
            _items.Add(Cast(value));
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var v in values) Add(v);
        }

        public override void Clear() => _items.Clear();
        public override bool Contains(object value) => value is SqlCeParameter p && _items.Contains(p);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        public override int IndexOf(object value) => value is SqlCeParameter p ? _items.IndexOf(p) : -1;

        public override int IndexOf(string parameterName)
        {
            var bare = Bare(parameterName);
            return _items.FindIndex(p => string.Equals(Bare(p.ParameterName), bare, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) => _items.Insert(index, Cast(value));
        public override void Remove(object value) => _items.Remove(Cast(value));
        public override void RemoveAt(int index) => _items.RemoveAt(index);

        public override void RemoveAt(string parameterName)
        {
            var i = IndexOf(parameterName);
            if (i >= 0) _items.RemoveAt(i);
        }

        protected override DbParameter GetParameter(int index) => _items[index];

        protected override DbParameter GetParameter(string parameterName)
        {
            var i = IndexOf(parameterName);
            if (i < 0) throw new IndexOutOfRangeException("No parameter named " + parameterName);
            return _items[i];
        }

        protected override void SetParameter(int index, DbParameter value) => _items[index] = Cast(value);

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            var i = IndexOf(parameterName);
            if (i < 0) _items.Add(Cast(value));
            else _items[i] = Cast(value);
        }

        private static string Bare(string name) => (name ?? "").TrimStart('@', ':', '$');

        private static SqlCeParameter Cast(object value) =>
            value as SqlCeParameter ?? throw new InvalidCastException("Only SqlCeParameter objects can be added, not " + value?.GetType().Name);
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;
        private readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();

        public SqlCeCommand() { }

        public SqlCeCommand(string commandText) { CommandText = commandText; }

        public SqlCeCommand(string commandText, SqlCeConnection connection) : this(commandText) { _connection = connection; }

        public SqlCeCommand(string commandText, SqlCeConnection connection, SqlCeTransaction transaction) : this(commandText, connection) { _transaction = transaction; }

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlCeParameterCollection Parameters => _parameters;

        protected override DbConnection DbConnection
        {
            get => _connection;
            set
            {
                if (value != null && !(value is SqlCeConnection)) throw new InvalidCastException("A SqlCeCommand needs a SqlCeConnection");
                _connection = (SqlCeConnection)value;
            }
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;

        protected override DbTransaction DbTransaction
        {
            get => _transaction;
            set
            {
                if (value != null && !(value is SqlCeTransaction)) throw new InvalidCastException("A SqlCeCommand needs a SqlCeTransaction");
                _transaction = (SqlCeTransaction)value;
            }
        }

        public override void Cancel() { }

        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() => new SqlCeParameter();

        private SqliteCommand BuildInner()
        {
            if (_connection == null) throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
            if (CommandType == CommandType.StoredProcedure) throw new NotSupportedException("SQL Server CE does not support stored procedures");
            // TableDirect becomes a plain "select * from" over the command text, where SQL Server
            // CE opens the base table itself.
            var inner = new SqliteCommand(CommandType == CommandType.TableDirect ? "select * from " + CommandText : ToSqlite(CommandText), _connection.Inner);
            if (_transaction != null) inner.Transaction = _transaction.Inner;
            if (CommandTimeout > 0) inner.CommandTimeout = CommandTimeout;
            foreach (var p in _parameters.Items) inner.Parameters.Add(p.ToSqlite());
            return inner;
        }

        /// <summary>"select top n ..." as "select ... limit n" (inside its parentheses), "int identity(1,1) primary key" as SQLite's key that gets values.</summary>
        internal static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql ?? "", @"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)\s+primary\s+key", "integer primary key autoincrement", RegexOptions.IgnoreCase);
            Match top;
            while ((top = Regex.Match(sql, @"\bselect\s+top\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase)).Success)
            {
                int start = top.Index + top.Length, end = sql.Length, depth = 0;
                for (int i = start; i < sql.Length && end == sql.Length; i++)
                    if (sql[i] == '(') depth++;
                    else if (sql[i] == ')' && depth-- == 0) end = i;
                sql = sql.Substring(0, top.Index) + "select " + sql.Substring(start, end - start).TrimEnd().TrimEnd(';') + " limit " + top.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }

        public override int ExecuteNonQuery()
        {
            using (var inner = BuildInner()) return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (var inner = BuildInner()) return inner.ExecuteScalar();
        }



        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var inner = BuildInner();
            return new SqlCeDataReader(inner, inner.ExecuteReader(behavior));
        }
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteCommand _command;
        private readonly DbDataReader _inner;

        internal SqlCeDataReader(SqliteCommand command, DbDataReader inner)
        {
            _command = command;
            _inner = inner;
        }

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => _inner.Depth;
        public override int FieldCount => _inner.FieldCount;
        public override bool HasRows => _inner.HasRows;
        public override bool IsClosed => _inner.IsClosed;
        public override int RecordsAffected => _inner.RecordsAffected;

        public override bool GetBoolean(int ordinal) => _inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _inner.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this, false);
        public override Type GetFieldType(int ordinal) => _inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => _inner.GetName(ordinal);
        public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
        public override string GetString(int ordinal) => _inner.GetString(ordinal);
        public override object GetValue(int ordinal)
        {
            var value = _inner.GetValue(ordinal);
            var declared = (_inner.GetDataTypeName(ordinal) ?? "").ToLowerInvariant();
            if (value is long l && l >= int.MinValue && l <= int.MaxValue && !declared.Contains("bigint") && (declared == "" || declared.Contains("int")))
                return (int)l;
            if (value is string text && (declared.Contains("date") || declared == "" && GetName(ordinal).Contains("(")) && Regex.IsMatch(text, @"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d")
                && DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                return date;
            return value;
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }
        public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
        public override bool NextResult() => _inner.NextResult();
        public override bool Read() => _inner.Read();
        public override DataTable GetSchemaTable() => _inner.GetSchemaTable();

        public override void Close()
        {
            _inner.Close();
            _command.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    /// <summary>Creates SQL Server CE database files (here: empty SQLite files).</summary>
    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine() { }

        public SqlCeEngine(string connectionString) { LocalConnectionString = connectionString; }

        public string LocalConnectionString { get; set; }

        /// <summary>Creates the file named by LocalConnectionString; it must not exist yet.</summary>
        public void CreateDatabase()
        {
            var file = SqlCeConnectionStrings.FileOf(LocalConnectionString);
            if (string.IsNullOrEmpty(file)) throw new ArgumentException("The connection string names no Data Source: " + LocalConnectionString);
            if (File.Exists(file)) throw new InvalidOperationException("The database file already exists. [ File name = " + file + " ]");
            var dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            SqliteConnection.CreateFile(file);
        }

        public void Dispose() { }
    }
}
