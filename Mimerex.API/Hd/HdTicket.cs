using System;
using System.Data.SqlClient;

namespace Mimerex.Hd
{
    /// <summary>
    /// Ticket look-ups and workflow helpers.
    /// </summary>
    public static class HdTicket
    {
        /// <summary>
        /// FindTicket returns this when no tag matches, so 0 cannot stand for a real ticket.
        /// </summary>
        public const int TICKET_NOT_EXIST = 0;

        /// <summary>
        /// Whether the ticket exists and is not removed.
        /// </summary>
        public static bool IsExistingTicket(SqlConnection connection, SqlTransaction transaction, int ticketId)
        {
            // COUNT(*) comes back as int, hence the direct cast.
            return (int)Scalar("SELECT COUNT(*) FROM tHdTicket WHERE iHdTicketId = @ticketId AND dHdTicketRemoved IS NULL", connection, transaction, "@ticketId", ticketId) > 0;
        }

        /// <summary>
        /// Starts the ticket's approval when the state has an approval schema (TicketState.ApprovalSchemaId): the approval, with one
        /// item for each approver of the schema's first step.
        /// </summary>
        public static void EnterApprovalDuringChangeState(SqlConnection connection, SqlTransaction transaction, int ticketId, int stateId)
        {
            // A missing state row and a NULL ApprovalSchemaId both fail the pattern, and then no
            // approval is started.
            if (!(Scalar("SELECT ApprovalSchemaId FROM TicketState WHERE Id = @stateId", connection, transaction, "@stateId", stateId) is int schemaId))
            {
                return;
            }

            // schemaId is an int, so it goes into the SQL text as a number. SCOPE_IDENTITY gives
            // the id of the approval just inserted, and the cast returns it as int.
            object approvalId = Scalar(@"INSERT INTO tHdTicketApproval (liHdTicketApprovalHdTicketId, liHdTicketApprovalApprovalSchemaId, dHdTicketApprovalStarted)
VALUES (@ticketId, " + schemaId + ", GETUTCDATE()); SELECT CAST(SCOPE_IDENTITY() AS INT)", connection, transaction, "@ticketId", ticketId);
            // Only the items of the lowest order are inserted. For example, orders 1, 1, 2 give
            // two items. A schema without items leaves the approval with none.
            Scalar(@"INSERT INTO tHdTicketApprovalItem (liHdTicketApprovalItemHdTicketApprovalId, liHdTicketApprovalItemApprovalSchemaItemId, liHdTicketApprovalItemPersonId)
SELECT @approvalId, iApprovalSchemaItemId, liApprovalSchemaItemPersonId FROM tApprovalSchemaItem
WHERE liApprovalSchemaItemApprovalSchemaId = " + schemaId + @" AND iApprovalSchemaItemOrder =
    (SELECT MIN(iApprovalSchemaItemOrder) FROM tApprovalSchemaItem WHERE liApprovalSchemaItemApprovalSchemaId = " + schemaId + ")",
                connection, transaction, "@approvalId", approvalId);
        }

        public static int? GetCurrentStateId(SqlConnection connection, SqlTransaction transaction, int ticketId)
        {
            using (SqlCommand command = new SqlCommand("SELECT TicketStateId FROM tHdTicket WHERE iHdTicketId = @ticketId", connection, transaction))
            {
                command.Parameters.AddWithValue("@ticketId", ticketId);
                // Null both for a missing ticket and for a NULL state, since DBNull is not an
                // int?.
                return command.ExecuteScalar() as int?;
            }
        }

        /// <summary>
        /// The state the ticket moves to when a solver takes it: TicketState.AssignToSolverStateId of its state, else its state; 0 when it has none.
        /// </summary>
        public static int GetTicketStateAfterAssignToSolver(SqlConnection connection, SqlTransaction transaction, int ticketId)
        {
            // The LEFT JOIN keeps the ticket when its state has no TicketState row. A missing
            // ticket or a NULL state gives 0.
            return Scalar(@"SELECT ISNULL(s.AssignToSolverStateId, t.TicketStateId)
FROM tHdTicket t LEFT JOIN TicketState s ON s.Id = t.TicketStateId
WHERE t.iHdTicketId = @ticketId", connection, transaction, "@ticketId", ticketId) as int? ?? 0;
        }

        /// <summary>
        /// The (not removed) ticket whose message tag the text contains (the longest such tag); TICKET_NOT_EXIST when there is none.
        /// </summary>
        public static int FindTicket(string text, SqlConnection connection, SqlTransaction transaction)
        {
            // The longest tag wins, so a tag contained in a longer one cannot take its match.
            // Equal lengths go to the highest id, and empty tags are excluded.
            return Scalar(@"SELECT TOP 1 iHdTicketId FROM tHdTicket
WHERE dHdTicketRemoved IS NULL AND sHdTicketMessageTag <> '' AND CHARINDEX(sHdTicketMessageTag, @text) > 0
ORDER BY LEN(sHdTicketMessageTag) DESC, iHdTicketId DESC", connection, transaction, "@text", text ?? string.Empty) as int? ?? TICKET_NOT_EXIST;
        }

        private static object Scalar(string sql, SqlConnection connection, SqlTransaction transaction, string name, object value)
        {
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.AddWithValue(name, value);
                return command.ExecuteScalar();
            }
        }
    }
}
