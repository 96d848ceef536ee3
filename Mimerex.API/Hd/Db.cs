using System;
using System.Data;
using System.Data.SqlClient;
using Mimerex.API.Common;

namespace Mimerex.Hd
{
    /// <summary>
    /// Database helpers of the Service Desk.
    /// </summary>
    public static class Db
    {
        public enum SharedResourceString
        {
            Subject,
        }

        /// <summary>
        /// The act's tAct row, or null when there is no such act.
        /// </summary>
        public static DataRow GetActRow(SqlConnection connection, SqlTransaction transaction, int actId)
        {
            // Selects every column, so callers read the row by column name.
            using (var adapter = new SqlDataAdapter("SELECT * FROM tAct WHERE iActId = @iActId", connection))
            {
                // The adapter takes only the connection. The transaction must be set on its
                // command, or SqlClient refuses the query while a local transaction is pending.
                adapter.SelectCommand.Transaction = transaction;
                adapter.SelectCommand.Parameters.Add("@iActId", SqlDbType.Int).Value = actId;
                var table = new DataTable();
                adapter.Fill(table);
                return table.Rows.Count > 0 ? table.Rows[0] : null;
            }
        }

        /// <summary>
        /// The database's language (tDb.iDbLocaleId).
        /// </summary>
        public static int GetDBLocaleId(SqlConnection connection, SqlTransaction transaction)
        {
            using (var command = new SqlCommand("SELECT iDbLocaleId FROM tDb", connection, transaction))
            {
                // Reads the first row of tDb. The cast throws when the table is empty or the value
                // is NULL.
                return (int)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The address the Service Desk's own mails (news, alerts) are sent from (tProperty StandardSenderAddress).
        /// </summary>
        public static string GetStandardSenderAddress(SqlConnection connection)
        {
            return DbProperty.GetValue<string>(connection, null, "StandardSenderAddress");
        }

        /// <summary>
        /// The ticket's text of the kind: for Subject its message tag and name.
        /// </summary>
        public static string GetSharedStringByTicket(SqlConnection connection, SqlTransaction transaction, int ticketId, SharedResourceString resource)
        {
            // A NULL tag or name counts as empty, and the space is added only after a tag. For
            // example, tag "[#12]" and name "Printer" give "[#12] Printer".
            using (SqlCommand command = new SqlCommand("SELECT ISNULL(sHdTicketMessageTag + ' ', '') + ISNULL(sHdTicket, '') FROM tHdTicket WHERE iHdTicketId = @ticketId", connection, transaction))
            {
                command.Parameters.AddWithValue("@ticketId", ticketId);
                // Null when there is no such ticket.
                return command.ExecuteScalar() as string;
            }
        }
    }
}
