using System.Linq;
using Mimerex.API.SD.Model;
using Mimerex.API.Setting;

namespace Mimerex.API.SD
{
    /// <summary>
    /// The ticket workflow rules.
    /// </summary>
    public static class TicketProcess
    {
        private const int MaxRecursionDepth = 10;

        /// <summary>
        /// Moves the open ticket by the first related-ticket rule (RelatedTicketRule) that applies and its process allows, then
        /// evaluates the tickets whose rules depend on it (its parents, the tickets it blocks) one level deeper, up to MaxRecursionDepth.
        /// </summary>
        public static void EvaluateRelatedTicketRules(int ticketId, int recursionDepth)
        {
            // The limit stops cycles of relations from recursing forever. Depths up to and
            // including MaxRecursionDepth are evaluated.
            if (recursionDepth > MaxRecursionDepth)
            {
                return;
            }
            // Relation type 4 is matched on the ticket as its end ticket, and every other type on
            // the ticket as its begin ticket.
            const string related = "FROM TicketRelation x WHERE x.TicketRelationTypeId = r.TicketRelationTypeId AND CASE r.TicketRelationTypeId WHEN 4 THEN x.EndHdTicketId ELSE x.BeginHdTicketId END = t.iHdTicketId";
            // A rule applies when the ticket is open, the rule's state is null or the ticket's,
            // and the ticket has a relation of the rule's type. Every ticket on the other side of
            // those relations must also be resolved or removed. Rules are tried in Id order.
            var states = Sql.Rows(@"SELECT r.NewTicketStateId FROM RelatedTicketRule r
JOIN tHdTicket t ON t.iHdTicketId = @ticketId AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL
WHERE (r.TicketStateId IS NULL OR r.TicketStateId = t.TicketStateId)
AND EXISTS (SELECT 1 " + related + @")
AND NOT EXISTS (SELECT 1 " + related + @" AND EXISTS (SELECT 1 FROM tHdTicket o
    WHERE o.iHdTicketId = CASE r.TicketRelationTypeId WHEN 4 THEN x.BeginHdTicketId ELSE x.EndHdTicketId END AND o.dHdTicketResolved IS NULL AND o.dHdTicketRemoved IS NULL))
ORDER BY r.Id", "@ticketId", ticketId);
            var settings = new ChangeTicketStateSettingsModel { IgnoreRights = true };
            // FirstOrDefault stops at the first ChangeState that returns true, so a later rule is
            // tried only when the earlier moves are refused.
            states.FirstOrDefault(s => Ticket.ChangeState(ticketId, (int)s["NewTicketStateId"], ProviderSetting.ApplicationContextProvider.PersonSystemId, settings));
            // Linked tickets are evaluated whether or not this ticket moved. UNION drops duplicate
            // ids.
            foreach (var linked in Sql.Rows(@"SELECT BeginHdTicketId AS Id FROM TicketRelation WHERE EndHdTicketId = @ticketId AND TicketRelationTypeId = 2
UNION SELECT EndHdTicketId FROM TicketRelation WHERE BeginHdTicketId = @ticketId AND TicketRelationTypeId = 4", "@ticketId", ticketId))
            {
                EvaluateRelatedTicketRules((int)linked["Id"], recursionDepth + 1);
            }
        }
    }
}
