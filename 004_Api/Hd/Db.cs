using System;
using System.Data;
using System.Data.SqlClient;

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

        public static DataRow GetActRow(SqlConnection connection, SqlTransaction transaction, int actId)
        {
            throw new NotImplementedException("issue 8");
        }

        public static int GetDBLocaleId(SqlConnection connection, SqlTransaction transaction)
        {
            throw new NotImplementedException("issue 12");
        }

        public static string GetStandardSenderAddress(SqlConnection connection)
        {
            throw new NotImplementedException("issue 12");
        }

        /// <summary>
        /// The ticket's text of the kind: for Subject its message tag and name.
        /// </summary>
        public static string GetSharedStringByTicket(SqlConnection connection, SqlTransaction transaction, int ticketId, SharedResourceString resource)
        {
            using (SqlCommand command = new SqlCommand("SELECT ISNULL(sHdTicketMessageTag + ' ', '') + ISNULL(sHdTicket, '') FROM tHdTicket WHERE iHdTicketId = @ticketId", connection, transaction))
            {
                command.Parameters.AddWithValue("@ticketId", ticketId);
                return command.ExecuteScalar() as string;
            }
        }
    }
}
