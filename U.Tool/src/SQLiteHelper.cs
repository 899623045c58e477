using System.Data;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace U.SQLLite
{
    /// <summary>
    /// Runs SQL on a SQLite database; the values are bound to the @name parameters in their order in the SQL.
    /// </summary>
    public static class SQLiteHelper
    {
        /// <summary>
        /// Runs the SQL and returns the number of rows changed.
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            using (SqliteCommand command = CreateCommand(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs the SQL and returns the first column of the first row, or null.
        /// </summary>
        public static object ExecuteScalar(string connectionString, string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            using (SqliteCommand command = CreateCommand(connection, sql, values))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs the SQL and returns an open reader; disposing it closes the connection.
        /// </summary>
        public static IDataReader ExecuteReader(string connectionString, string sql, params object[] values)
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            try
            {
                return CreateCommand(connection, sql, values).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, object[] values)
        {
            connection.Open();
            SqliteCommand command = new SqliteCommand(sql, connection);
            int i = 0;
            foreach (Match match in Regex.Matches(sql, @"@\w+"))
            {
                command.Parameters.AddWithValue(match.Value, values[i++]);
            }
            return command;
        }
    }
}
