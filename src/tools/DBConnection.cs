using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace tools
{
    /// <summary>
    /// One connection to a MySql or MSSql database. The defaults are set once by the caller and
    /// used by every object that builds a DBConnection with no arguments.
    /// </summary>
    public class DBConnection : IDisposable
    {
        public enum ProviderName { MySql, MSSql }

        public static ProviderName DefaultProviderName { get; set; }
        public static string DefaultConnectionString { get; set; }

        private ProviderName m_provider;
        private DbConnection m_connection;

        public ProviderName Provider { get { return m_provider; } }
        public DbConnection Connection { get { return m_connection; } }

        public DBConnection() : this(DefaultProviderName, DefaultConnectionString) { }

        public DBConnection(ProviderName provider, string connectionString)
        {
            m_provider = provider;
            if (provider == ProviderName.MSSql)
                m_connection = new SqlConnection(connectionString);
            else
                m_connection = new MySqlConnection(connectionString);
        }

        public DbCommand Create_DbCommand(string sql)
        {
            DbCommand command = m_connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }

        public DbParameter Create_DbParam(string name, DbType type, object value)
        {
            DbParameter parameter;
            if (m_provider == ProviderName.MSSql)
                parameter = new SqlParameter();
            else
                parameter = new MySqlParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// Opens the connection when it is closed; the reader stays open until the caller closes
        /// it or this connection.
        /// </summary>
        public DbDataReader Query(string sql)
        {
            if (m_connection.State != ConnectionState.Open) m_connection.Open();
            return Create_DbCommand(sql).ExecuteReader();
        }

        /// <summary>
        /// Returns the rows affected, or -1 when the statement fails.
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            try
            {
                if (m_connection.State != ConnectionState.Open) m_connection.Open();
                using (DbCommand command = Create_DbCommand(sql))
                {
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Syslog.Syslog.Send("DBConnection.ExecuteNonQuery() " + e.Message);
                return -1;
            }
        }

        public void Close()
        {
            m_connection.Close();
        }

        public void Dispose()
        {
            m_connection.Dispose();
        }
    }
}
