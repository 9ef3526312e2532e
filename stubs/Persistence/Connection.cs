// Stand-in for the modelling framework's database connection layer (not available here): a
// provider-neutral database with queries (read rows one at a time: Open, Eof, Next, FieldByName)
// and exec queries (ExecSql), parameters written as :name in the SQL. AdoDatabase does the real
// work over any ADO.NET DbConnection (SQL Server CE stand-in = SQLite, SQL Server).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Eco.Persistence.Connection
{
    public interface IDatabase : IDisposable
    {
        bool Connected { get; }
        bool InTransaction { get; }
        void Open();
        void Close();
        void StartTransaction();
        void Commit();
        void RollBack();
        IQuery GetQuery();
        void ReleaseQuery(IQuery query);
        IExecQuery GetExecQuery();
        void ReleaseExecQuery(IExecQuery query);
    }

    /// <summary>A named parameter of a query (the SQL names it :Name).</summary>
    public interface IQueryParameter
    {
        string Name { get; }
        DbType DbType { get; set; }
        object Value { get; set; }
    }

    /// <summary>One column of the current row; Value is null for SQL NULL.</summary>
    public interface IField
    {
        string Name { get; }
        object Value { get; }
        int AsInt32 { get; }
        string AsString { get; }
        DateTime AsDateTime { get; }
    }

    public interface IExecQuery
    {
        string SqlText { get; }
        void AssignSqlText(string sql);
        IQueryParameter ParamByName(string name);
        /// <summary>Runs the statement; returns the number of rows affected.</summary>
        int ExecSql();
    }

    public interface IQuery : IExecQuery
    {
        void Open();
        void Close();
        bool Eof { get; }
        void Next();
        int FieldCount { get; }
        /// <summary>The name of a column of the result (also when there is no current row).</summary>
        string FieldName(int index);
        IField FieldByName(string name);
        IField this[int index] { get; }
    }

    /// <summary>IDatabase over an ADO.NET connection. Opens itself on first use.</summary>
    public class AdoDatabase : IDatabase
    {
        private DbTransaction _transaction;

        public AdoDatabase(DbConnection connection)
        {
            DbConnection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public DbConnection DbConnection { get; }

        /// <summary>The character parameters get in the SQL sent to the provider (':' is kept as written).</summary>
        public char ParameterMarker { get; set; } = ':';

        /// <summary>
        /// The table prefix of this database in a file that several share (the mapper's TablePrefix):
        /// a table that the SQL names without it gets it.
        /// </summary>
        public string TablePrefix { get; set; } = "";

        public DbTransaction Transaction => _transaction;

        public bool Connected => DbConnection.State == ConnectionState.Open;

        public bool InTransaction => _transaction != null;

        public void Open()
        {
            if (!Connected) DbConnection.Open();
        }

        public void Close()
        {
            if (_transaction != null) RollBack();
            if (Connected) DbConnection.Close();
        }

        public void StartTransaction()
        {
            Open();
            if (_transaction != null) throw new InvalidOperationException("A transaction is already started on this database connection");
            _transaction = DbConnection.BeginTransaction();
        }

        public void Commit()
        {
            if (_transaction == null) return;
            try { _transaction.Commit(); }
            finally { _transaction.Dispose(); _transaction = null; }
        }

        public void RollBack()
        {
            if (_transaction == null) return;
            try { _transaction.Rollback(); }
            finally { _transaction.Dispose(); _transaction = null; }
        }

        public IQuery GetQuery() => new AdoQuery(this);

        public void ReleaseQuery(IQuery query) => (query as IDisposable)?.Dispose();

        public IExecQuery GetExecQuery() => new AdoQuery(this);

        public void ReleaseExecQuery(IExecQuery query) => (query as IDisposable)?.Dispose();

        public void Dispose()
        {
            Close();
            DbConnection.Dispose();
        }

        internal DbCommand CreateCommand(string sql, IEnumerable<AdoParameter> parameters)
        {
            Open();
            var command = DbConnection.CreateCommand();
            command.Transaction = _transaction;
            if (!string.IsNullOrEmpty(TablePrefix))
                sql = Regex.Replace(sql, @"\b(from|into|update|table|join)(\s*\[?)(\w+)", m =>
                    m.Groups[3].Value.StartsWith(TablePrefix, StringComparison.OrdinalIgnoreCase) || m.Groups[3].Value.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)
                        ? m.Value : m.Groups[1].Value + m.Groups[2].Value + TablePrefix + m.Groups[3].Value, RegexOptions.IgnoreCase);
            command.CommandText = ParameterMarker == ':' ? sql : Regex.Replace(sql, @"(?<![:\w]):(\w+)", ParameterMarker + "$1");
            foreach (var p in parameters)
            {
                var dbp = command.CreateParameter();
                dbp.ParameterName = ParameterMarker + p.Name;
                if (p.DbTypeSet) dbp.DbType = p.DbType;
                dbp.Value = p.Value ?? DBNull.Value;
                command.Parameters.Add(dbp);
            }
            return command;
        }
    }

    internal class AdoParameter : IQueryParameter
    {
        private DbType _dbType = DbType.Object;

        public AdoParameter(string name) { Name = name; }

        public string Name { get; }
        public bool DbTypeSet { get; private set; }
        public DbType DbType { get => _dbType; set { _dbType = value; DbTypeSet = true; } }
        public object Value { get; set; }
    }

    internal class AdoField : IField
    {
        public AdoField(string name, object value)
        {
            Name = name;
            Value = value is DBNull ? null : value;
        }

        public string Name { get; }
        public object Value { get; }
        public int AsInt32 => Value == null ? 0 : Convert.ToInt32(Value);
        public string AsString => Value == null ? null : Convert.ToString(Value);
        public DateTime AsDateTime => Value == null ? DateTime.MinValue : Convert.ToDateTime(Value);
    }

    /// <summary>Query and exec query over one command; a query holds the current row after Open/Next.</summary>
    internal class AdoQuery : IQuery, IDisposable
    {
        private readonly AdoDatabase _database;
        private readonly List<AdoParameter> _parameters = new List<AdoParameter>();
        private DbCommand _command;
        private DbDataReader _reader;
        private AdoField[] _row;

        public AdoQuery(AdoDatabase database) { _database = database; }

        public string SqlText { get; private set; }

        public void AssignSqlText(string sql)
        {
            Close();
            SqlText = sql;
            // Parameters already set keep their values while the new text still names them.
            var names = new HashSet<string>(Regex.Matches(sql ?? "", @"(?<![:\w]):(\w+)").Cast<Match>().Select(m => m.Groups[1].Value), StringComparer.OrdinalIgnoreCase);
            _parameters.RemoveAll(p => !names.Contains(p.Name));
        }

        public IQueryParameter ParamByName(string name)
        {
            var p = _parameters.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (p == null)
            {
                p = new AdoParameter(name);
                _parameters.Add(p);
            }
            return p;
        }

        public int ExecSql()
        {
            Close();
            using (var command = _database.CreateCommand(SqlText, _parameters))
                return command.ExecuteNonQuery();
        }

        public void Open()
        {
            Close();
            _command = _database.CreateCommand(SqlText, _parameters);
            _reader = _command.ExecuteReader();
            Next();
        }

        public void Close()
        {
            _reader?.Dispose();
            _reader = null;
            _command?.Dispose();
            _command = null;
            _row = null;
        }

        public bool Eof => _row == null;

        public void Next()
        {
            if (_reader != null && _reader.Read())
            {
                var row = new AdoField[_reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                    row[i] = new AdoField(_reader.GetName(i), _reader.GetValue(i));
                _row = row;
            }
            else
                _row = null;
        }

        public int FieldCount => _row?.Length ?? _reader?.FieldCount ?? 0;

        public string FieldName(int index) => _row != null ? _row[index].Name : _reader?.GetName(index);

        public IField FieldByName(string name)
        {
            if (_row == null) throw new InvalidOperationException("No current row (Eof) reading field " + name);
            return _row.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Field not found: " + name);
        }

        public IField this[int index]
        {
            get
            {
                if (_row == null) throw new InvalidOperationException("No current row (Eof) reading field " + index);
                return _row[index];
            }
        }

        public void Dispose() => Close();
    }
}
