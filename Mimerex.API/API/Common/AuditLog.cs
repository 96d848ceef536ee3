using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Mimerex.API.Context;
using Mimerex.API.Setting;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.API.Common
{
    /// <summary>
    /// The audit log of the product.
    /// </summary>
    public static class AuditLog
    {
        /// <summary>
        /// Stored as its int value in AuditLog.MessageTypeId: RMMBER is 0 and WsCreatePerson 1, so
        /// inserting a member before another renumbers it.
        /// </summary>
        public enum MessageType
        {
            RMMBER,
            WsCreatePerson,
        }

        /// <summary>
        /// Writes a record of the type, by the current person, with the values as "name: value" lines; appendSystemBlock adds
        /// the application, the computer and the IP address of the caller.
        /// </summary>
        public static void LogAuditRecord(MessageType type, IEnumerable<KeyValuePair<string, string>> values, bool appendSystemBlock = false)
        {
            IApplicationContextProvider context = ProviderSetting.ApplicationContextProvider;
            var lines = values.ToList();
            // Without a context provider the system block is dropped even when asked for.
            if (appendSystemBlock && context != null)
            {
                lines.Add(new KeyValuePair<string, string>("Application", context.GetApplicationName()));
                lines.Add(new KeyValuePair<string, string>("Computer", context.GetUserComputerName()));
                lines.Add(new KeyValuePair<string, string>("IP address", context.GetUserIPAddress()));
            }

            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("INSERT INTO AuditLog (MessageTypeId, PersonId, Message) VALUES (@type, @personId, @message)",
                scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@type", (int)type);
                // Without a context provider the record is written with a NULL person.
                command.Parameters.AddWithValue("@personId", (object)context?.GetCurrentPersonId() ?? DBNull.Value);
                // Example: ("Ticket", "5") and ("State", "Open") give "Ticket: 5" and "State:
                // Open" on separate lines.
                command.Parameters.AddWithValue("@message", string.Join(Environment.NewLine, lines.Select(l => l.Key + ": " + l.Value)));
                command.ExecuteNonQuery();
            }
        }
    }
}
