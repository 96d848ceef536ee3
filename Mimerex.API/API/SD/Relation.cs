/*
 * Links two existing tickets that are not removed by a relation type, and records an event act on
 * each inside one transaction, so the relation and its two acts are committed together.
 */
using System;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Relations between tickets.
    /// </summary>
    public static class Relation
    {
        /// <summary>
        /// Records the relation of the type between two tickets, with an event act on each; returns its id.
        /// </summary>
        public static int Create(int beginTicketId, int endTicketId, int relationTypeId, int personId)
        {
            // Rejected up front, because with equal ids the count in the insert below could only
            // reach 1.
            if (beginTicketId == endTicketId)
            {
                throw new ArgumentException("A ticket cannot be related to itself.");
            }
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                scope.BeginTransaction();
                // The SELECT yields a row only when the type exists and both tickets exist and are
                // not removed; reaching a count of 2 needs the two distinct ids.
                object newId = Sql.Scalar(@"INSERT INTO TicketRelation (BeginHdTicketId, EndHdTicketId, TicketRelationTypeId)
SELECT @beginId, @endId, Id FROM TicketRelationType
WHERE Id = @typeId AND (SELECT COUNT(*) FROM tHdTicket WHERE iHdTicketId IN (@beginId, @endId) AND dHdTicketRemoved IS NULL) = 2; SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    "@beginId", beginTicketId, "@endId", endTicketId, "@typeId", relationTypeId);
                if (newId == null)
                {
                    throw new ArgumentException(string.Format("Ticket id {0} or {1}, or relation type {2} not found.", beginTicketId, endTicketId, relationTypeId));
                }
                int relationId = (int)newId;
                // The type exists at this point because the insert found it, so the subject
                // carries its name.
                string subject = "Relation: " + Sql.Scalar("SELECT Name FROM TicketRelationType WHERE Id = @typeId", "@typeId", relationTypeId);
                // Both ends get the same RelationCreated act by the person, each with the
                // relation's id.
                Act.InsertEvent(beginTicketId, personId, subject, null, Act.Operation.RelationCreated, relationId);
                Act.InsertEvent(endTicketId, personId, subject, null, Act.Operation.RelationCreated, relationId);
                scope.CommitTransaction();
                return relationId;
            }
        }
    }
}
