using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Reading and writing single columns of a record.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The tables whose columns may be read or written, with the column that identifies their records.
        /// </summary>
        private static readonly Dictionary<string, string> KeyColumns = new Dictionary<string, string>
        {
            { "tHdTicket", "iHdTicketId" },
            { "tHdTicketCust", "liHdTicketId" },
            { "TicketForeignKeyInfo", "liHdTicketId" },
            { "tHdSection", "iHdSectionId" },
            { "tPerson", "iPersonId" },
            { "tPersonCust", "liPersonId" },
            { "PersonForeignKeyInfo", "liPersonId" },
            { "tRole", "iRoleId" },
        };

        /// <summary>
        /// Writes the value, converted to the column's type (an empty value writes NULL), into the column of the record.
        /// </summary>
        public static void WriteColumn(int recordId, string table, string column, string value)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                // The type is read first because it also throws for a table outside KeyColumns or
                // an unknown column, before either name goes into the UPDATE.
                Type type = GetColumnType(scope, table, column);
                object converted = DBNull.Value;
                if (!string.IsNullOrEmpty(value))
                {
                    // Bit columns also accept integers: "0" gives false and any other integer
                    // true, e.g. "2". Other text goes through the type converter, so "True" works
                    // and "yes" throws.
                    converted = type == typeof(bool) && int.TryParse(value, out int number)
                        ? number != 0
                        : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
                }
                // When no record has recordId, nothing is updated and no error is raised.
                using (var command = new SqlCommand($"UPDATE [{table}] SET [{column}] = @value WHERE [{KeyColumns[table]}] = @recordId", scope.LegacyConnection, scope.LegacyTransaction))
                {
                    command.Parameters.AddWithValue("@value", converted);
                    command.Parameters.Add("@recordId", SqlDbType.Int).Value = recordId;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The column's value of the record as text (invariant culture), or null when the record has none.
        /// </summary>
        public static string ReadColumn(int recordId, string table, string column)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                // Called for its checks: it throws for a forbidden table or unknown column before
                // the names go into the query.
                GetColumnType(scope, table, column);
                using (var command = new SqlCommand($"SELECT [{column}] FROM [{table}] WHERE [{KeyColumns[table]}] = @recordId", scope.LegacyConnection, scope.LegacyTransaction))
                {
                    command.Parameters.Add("@recordId", SqlDbType.Int).Value = recordId;
                    object value = command.ExecuteScalar();
                    // ExecuteScalar gives null when no record matches and DBNull for a NULL
                    // column; both become null.
                    return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// The type of the column; the table must be one of KeyColumns and the column one of its columns, named exactly as the schema names it.
        /// </summary>
        private static Type GetColumnType(IConnectionScope scope, string table, string column)
        {
            if (table == null || !KeyColumns.ContainsKey(table))
            {
                throw new ArgumentException("Unrecognized or forbidden table.", nameof(table));
            }
            // TOP 0 returns the column metadata without reading any rows.
            using (var command = new SqlCommand($"SELECT TOP 0 * FROM [{table}]", scope.LegacyConnection, scope.LegacyTransaction))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Ordinal, case-sensitive comparison: "sperson" does not match "sPerson".
                    if (reader.GetName(i) == column)
                    {
                        return reader.GetFieldType(i);
                    }
                }
            }
            throw new ArgumentException("Unknown column " + column + " of " + table + ".", nameof(column));
        }
    }
}
