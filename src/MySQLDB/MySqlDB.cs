using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace MySQLDB {
    /// <summary>
    /// One MySql connection built from the ConnectionString setting, which the caller sets once.
    /// </summary>
    public class MySqlDB : IDisposable {
        public static string ConnectionString { get; set; }

        private MySqlConnection m_connection;
        public MySqlConnection Connection { get { return m_connection; } }

        public MySqlDB() {
            m_connection = new MySqlConnection(ConnectionString);
        }

        /// <summary>
        /// Opens the connection when it is closed.
        /// </summary>
        public MySqlDataReader Query(string sql) {
            if (m_connection.State != ConnectionState.Open) m_connection.Open();
            return new MySqlCommand(sql, m_connection).ExecuteReader();
        }

        public void Close() {
            m_connection.Close();
        }

        public void Dispose() {
            m_connection.Dispose();
        }
    }
}
