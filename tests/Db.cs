using System;
using System.IO;
using tools;

namespace tools.Tests
{
    /// <summary>
    /// The test database that test.sh makes; TOOLS_TEST_DB overrides its connection string.
    /// </summary>
    static class Db
    {
        public static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("TOOLS_TEST_DB") ?? "Server=localhost;Database=tools_test;Uid=tools;Pwd=tools;";

        static bool s_schema;

        /// <summary>
        /// Points the library's defaults at the test database and applies the shipped catalog
        /// schema once.
        /// </summary>
        public static void Use()
        {
            DBConnection.DefaultProviderName = DBConnection.ProviderName.MySql;
            DBConnection.DefaultConnectionString = ConnectionString;
            MySQLDB.MySqlDB.ConnectionString = ConnectionString;
            lock (typeof(Db))
            {
                if (s_schema) return;
                Sql.ExecuteSQLSentences(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql"));
                s_schema = true;
            }
        }

        public static int Exec(string sql)
        {
            using (DBConnection cn = new DBConnection(DBConnection.ProviderName.MySql, ConnectionString))
                return cn.ExecuteNonQuery(sql);
        }

        public static string Scalar(string sql)
        {
            using (DBConnection cn = new DBConnection(DBConnection.ProviderName.MySql, ConnectionString))
            using (var reader = cn.Query(sql))
                return reader.Read() ? reader[0].ToString() : null;
        }
    }
}
