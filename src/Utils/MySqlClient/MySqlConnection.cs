/*
 * Puts a MySqlConnector connection behind the IDbConnection interface. Setting
 * ConnectionParameters builds the connector's connection string from host, port, database, user
 * and password. Every IDbConnection member then passes straight through to the wrapped connection.
 */
using System.Data;
using MySqlConnector;

namespace MailMigrator.Utils.MySqlClient
{
    /// <summary>
    /// A plain holder with no defaults; each field is copied into the connection string when the
    /// object is assigned to ConnectionParameters.
    /// </summary>
    public class MySqlConnectionParameters
    {
        public string host;
        public uint port;
        public string database;
        public string user;
        public string password;
    }

    /// <summary>
    /// A MySQL connection set up from MySqlConnectionParameters; the work is handed on to the
    /// MySqlConnector package.
    /// </summary>
    public class MySqlConnection : IDbConnection
    {
        private readonly MySqlConnector.MySqlConnection m_connection = new MySqlConnector.MySqlConnection();
        private MySqlConnectionParameters m_parameters;

        public MySqlConnectionParameters ConnectionParameters
        {
            get { return m_parameters; }
            set
            {
                // m_parameters is stored before the builder reads it, so a null value is kept and
                // then throws NullReferenceException at value.host, leaving the old connection
                // string in place.
                m_parameters = value;
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
                builder.Server = value.host;
                builder.Port = value.port;
                builder.Database = value.database;
                builder.UserID = value.user;
                builder.Password = value.password;
                m_connection.ConnectionString = builder.ConnectionString;
            }
        }

        public string ConnectionString
        {
            get { return m_connection.ConnectionString; }
            // Setting the string directly does not touch m_parameters, so ConnectionParameters
            // keeps returning the last object assigned, even though the live connection no longer
            // uses it.
            set { m_connection.ConnectionString = value; }
        }

        public int ConnectionTimeout { get { return m_connection.ConnectionTimeout; } }

        public string Database { get { return m_connection.Database; } }

        public ConnectionState State { get { return m_connection.State; } }

        public IDbTransaction BeginTransaction() { return m_connection.BeginTransaction(); }

        public IDbTransaction BeginTransaction(IsolationLevel il) { return m_connection.BeginTransaction(il); }

        public void ChangeDatabase(string databaseName) { m_connection.ChangeDatabase(databaseName); }

        public void Close() { m_connection.Close(); }

        public IDbCommand CreateCommand() { return m_connection.CreateCommand(); }

        public void Open() { m_connection.Open(); }

        /// <summary>
        /// Disposes the wrapped connection.
        /// </summary>
        public void Dispose() { m_connection.Dispose(); }
    }
}
