/*
 * Creates a new, unopened ADO.NET connection for the provider named by a lower-case type string,
 * and the caller disposes it.
 */
using System.Data;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using System.Data.SqlClient;

namespace Obrevik.DataServer.Core.DataLoaders
{
    public class DatabaseConnectionFactory
    {
        public IDbConnection GetDbConnection(string connectionString, string type)
        {
            switch (type)
            {
                case "mysql":
                    return new MySqlConnection(connectionString);
                // MariaDB is served by the same MySQL client as mysql.
                case "mariadb":
                    return new MySqlConnection(connectionString);
                case "mssql":
                    return new SqlConnection(connectionString);
                case "oracle":
                    return new OracleConnection(connectionString);
                case "postgresql":
                    return new NpgsqlConnection(connectionString);
                default:
                    // Matching is case-sensitive, so "MySQL" or a null type gives null rather than
                    // an exception.
                    return null;
            }
        }
    }
}
