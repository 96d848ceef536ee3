using System.Data.SqlClient;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.API.SD
{
    /// <summary>
    /// A state of the ticket workflow.
    /// </summary>
    public class TicketState
    {
        public bool SendNotificationForRequester { get; private set; }

        /// <summary>
        /// The state, or null when there is none with the id.
        /// </summary>
        public static TicketState GetById(int stateId)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT SendNotificationForRequester FROM TicketState WHERE Id = @id", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@id", stateId);
                // The pattern fails both for no row (null) and for a NULL flag (DBNull), so both
                // give null.
                return command.ExecuteScalar() is bool send ? new TicketState { SendNotificationForRequester = send } : null;
            }
        }
    }
}
