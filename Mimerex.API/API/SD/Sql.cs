using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Statements of the ticket operations on the ambient connection and transaction; parameters are given as name, value pairs.
    /// </summary>
    internal static class Sql
    {
        public static int Execute(string sql, params object[] parameters)
        {
            // Each call takes the ambient scope, so the statements of one operation share its
            // connection and open transaction.
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (SqlCommand command = Command(scope, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first column of the first row; null for no row or NULL.
        /// </summary>
        public static object Scalar(string sql, params object[] parameters)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (SqlCommand command = Command(scope, sql, parameters))
            {
                object value = command.ExecuteScalar();
                // DBNull becomes null so callers can use null checks and ??; no row already gives
                // null from ExecuteScalar.
                return value == DBNull.Value ? null : value;
            }
        }

        /// <summary>
        /// The rows as dictionaries of column name and value (null for NULL).
        /// </summary>
        public static List<IDictionary<string, object>> Rows(string sql, params object[] parameters)
        {
            var rows = new List<IDictionary<string, object>>();
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (SqlCommand command = Command(scope, sql, parameters))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // ExpandoObject lets a row be read by key or as dynamic
                    // (Tickets.GetCustomTicketList). A repeated column name keeps the last value.
                    IDictionary<string, object> row = new System.Dynamic.ExpandoObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        private static SqlCommand Command(IConnectionScope scope, string sql, object[] parameters)
        {
            var command = new SqlCommand(sql, scope.LegacyConnection, scope.LegacyTransaction);
            // The array alternates name and value, so an odd length makes parameters[i + 1] throw
            // IndexOutOfRangeException.
            for (int i = 0; i < parameters.Length; i += 2)
            {
                // Null is sent as DBNull so the parameter still counts as supplied.
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            }
            return command;
        }
    }
}
