// Stand-in for the modelling framework's SQL Server persistence mappers (not available here): the
// database mapper configured with a connection string, for SQL Server (System.Data.SqlClient) and
// for SQL Server CE (the System.Data.SqlServerCe stand-in, which stores in an SQLite file).
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using Eco.Persistence;

namespace Eco.Data.SqlServer
{
    public class PersistenceMapperSqlServerCe : PersistenceMapperAdo2
    {
        public PersistenceMapperSqlServerCe() { }

        public PersistenceMapperSqlServerCe(string connectionString) { ConnectionString = connectionString; }

        protected override DbConnection CreateConnection() => new SqlCeConnection(ConnectionString);
    }

    public class PersistenceMapperSqlServer : PersistenceMapperAdo2
    {
        public PersistenceMapperSqlServer() { }

        public PersistenceMapperSqlServer(string connectionString) { ConnectionString = connectionString; }

        protected override char ParameterMarker => '@';

        protected override DbConnection CreateConnection() => new SqlConnection(ConnectionString);
    }
}
