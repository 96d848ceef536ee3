using System;
using System.Data.SqlClient;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// The started service's database ("mimerex"), read and written through the SQL Server stand-in.
    /// </summary>
    public static class ServiceDatabase
    {
        public static string ConnectionString =>
            "Data Source=127.0.0.1," + (Environment.GetEnvironmentVariable("MIMEREX_TDS_PORT") ?? "14330") + ";Initial Catalog=mimerex;User ID=sa;Password=sa;";

        /// <summary>
        /// Runs the INSERT and returns the identity it made.
        /// </summary>
        public static int Insert(string sql, params object[] values)
        {
            // SCOPE_IDENTITY only sees an identity made in the same batch, which is why it is
            // appended to this command. It comes back as a decimal, hence Convert rather than a
            // cast. If the statement made no identity, the NULL result makes the conversion fail.
            return Convert.ToInt32(Scalar(sql + "; SELECT SCOPE_IDENTITY()", values));
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind by position to @p0, @p1, and so on. Null is mapped to DBNull so
                    // it reaches SQL as NULL instead of leaving the parameter without a value.
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                // First column of the first row; null when there are no rows, DBNull for an SQL
                // NULL.
                return command.ExecuteScalar();
            }
        }
    }
}
