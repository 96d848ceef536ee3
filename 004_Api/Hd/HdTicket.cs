using System;
using System.Data.SqlClient;

namespace Mimerex.Hd
{
    /// <summary>
    /// Ticket look-ups and workflow helpers.
    /// </summary>
    public static class HdTicket
    {
        public const int TICKET_NOT_EXIST = 0;

        public static bool IsExistingTicket(SqlConnection connection, SqlTransaction transaction, int ticketId)
        {
            throw new NotImplementedException("issue 5");
        }

        public static void EnterApprovalDuringChangeState(SqlConnection connection, SqlTransaction transaction, int ticketId, int stateId)
        {
            throw new NotImplementedException("issue 9");
        }

        public static int? GetCurrentStateId(SqlConnection connection, SqlTransaction transaction, int ticketId)
        {
            using (SqlCommand command = new SqlCommand("SELECT TicketStateId FROM tHdTicket WHERE iHdTicketId = @ticketId", connection, transaction))
            {
                command.Parameters.AddWithValue("@ticketId", ticketId);
                return command.ExecuteScalar() as int?;
            }
        }

        public static int GetTicketStateAfterAssignToSolver(SqlConnection connection, SqlTransaction transaction, int ticketId)
        {
            throw new NotImplementedException("issue 5");
        }

        public static int FindTicket(string text, SqlConnection connection, SqlTransaction transaction)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
