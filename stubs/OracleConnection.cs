// Stand-in for Oracle's driver Oracle.DataAccess: hands on to PostgreSQL through Npgsql.
using System.Data.Common;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    public class OracleConnection
    {
        private readonly NpgsqlConnection connection;

        public OracleConnection(string connectionString)
        {
            connection = new NpgsqlConnection(connectionString);
        }

        public void Open()
        {
            connection.Open();
        }

        public DbCommand CreateCommand()
        {
            return connection.CreateCommand();
        }
    }
}
