using System;
using System.Data;
using System.Data.SqlClient;
using Mimerex.API.Common.Model.Database;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.API.Common
{
    /// <summary>
    /// What a person may do: global roles and roles on tickets and sections.
    /// </summary>
    public static class PersonRights
    {
        /// <summary>
        /// Flags can be combined, e.g. Solver | Operator is 3, and HaveTicketRole is then true for
        /// either. The SQL tests the bits 1, 2, 4 and 8 literally, so renumbering breaks it.
        /// </summary>
        [Flags]
        public enum TicketRoles
        {
            Solver = 1,
            Operator = 2,
            BusinessOwner = 4,
            Executant = 8,
        }

        /// <summary>
        /// Whether the person is a member of a group with the behaviour (tRole.RoleBehaviorId).
        /// </summary>
        public static bool HaveGlobalRole(int personId, RoleBehavior.BehaviorId behavior)
        {
            // Only direct memberships count; groups held through tRoleRole are not followed.
            return Exists(@"SELECT COUNT(*) FROM tRolePerson rp JOIN tRole r ON r.iRoleId = rp.liRolePersonRoleId
WHERE rp.liRolePersonPersonId = @personId AND r.RoleBehaviorId = @value", personId, null, null, (int)behavior);
        }

        /// <summary>
        /// Whether the person is the ticket's solver, a member of its solver group, or a solver or operator of its section.
        /// </summary>
        public static bool IsTicketSolverTeamMember(int personId, int ticketId)
        {
            // OnlyRequester = 0 leaves out rows where the person reads the ticket only as its
            // requester.
            return Exists("SELECT COUNT(*) FROM vHdTicketPersonRead WHERE liPersonId = @personId AND liHdTicketId = @ticketId AND OnlyRequester = 0", personId, ticketId, null, 0);
        }

        /// <summary>
        /// Whether the person is a solver or operator of any section that is not removed.
        /// </summary>
        public static bool IsAnySectionSolverTeamMember(int personId)
        {
            return Exists(@"SELECT COUNT(*) FROM tHdSection s WHERE s.dHdSectionRemoved IS NULL
AND (s.iHdSectionId IN (SELECT HdSectionId FROM HdSectionSolver WHERE PersonId = @personId)
    OR s.iHdSectionId IN (SELECT HdSectionId FROM vHdSectionOperator WHERE PersonId = @personId))", personId, null, null, 0);
        }

        /// <summary>
        /// Whether the person may read the ticket: its requester, participants, subscribers and solver team (vHdTicketPersonRead).
        /// </summary>
        public static bool CanReadTicket(int personId, int ticketId)
        {
            return Exists("SELECT COUNT(*) FROM vHdTicketPersonRead WHERE liPersonId = @personId AND liHdTicketId = @ticketId", personId, ticketId, null, 0);
        }

        /// <summary>
        /// Whether the person has one of the roles in the section (sectionId, else the ticket's section): Solver = a solver of the
        /// section or a member of the ticket's solver group, Operator = an operator of the section, BusinessOwner = a manager of the
        /// section, Executant = the ticket's solver.
        /// </summary>
        public static bool HaveTicketRole(int personId, int? ticketId, int? sectionId, TicketRoles roles)
        {
            // sectionId wins over the ticket's section; when both are null, no section matches and
            // the result is false. The ticket is joined even when sectionId is given, so the
            // solver-group and Executant checks still use ticketId.
            return Exists(@"SELECT COUNT(*) FROM tHdSection s
LEFT JOIN tHdTicket t ON t.iHdTicketId = @ticketId
WHERE s.iHdSectionId = ISNULL(@sectionId, t.liHdTicketHdSectionId)
AND ((@value & 1 <> 0 AND (EXISTS (SELECT 1 FROM HdSectionSolver WHERE HdSectionId = s.iHdSectionId AND PersonId = @personId)
        OR EXISTS (SELECT 1 FROM tRolePerson WHERE liRolePersonRoleId = t.SolverGroupRoleId AND liRolePersonPersonId = @personId)))
    OR (@value & 2 <> 0 AND EXISTS (SELECT 1 FROM vHdSectionOperator WHERE HdSectionId = s.iHdSectionId AND PersonId = @personId))
    OR (@value & 4 <> 0 AND EXISTS (SELECT 1 FROM HdSectionManager WHERE HdSectionId = s.iHdSectionId AND PersonId = @personId))
    OR (@value & 8 <> 0 AND t.liHdTicketSolverPersonId = @personId))", personId, ticketId, sectionId, (int)roles);
        }

        /// <summary>
        /// Every query gets all four parameters, with NULL for an absent ticket or section;
        /// parameters a query does not use are ignored.
        /// </summary>
        private static bool Exists(string sql, int personId, int? ticketId, int? sectionId, int value)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(sql, scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.Add("@personId", SqlDbType.Int).Value = personId;
                command.Parameters.Add("@ticketId", SqlDbType.Int).Value = (object)ticketId ?? DBNull.Value;
                command.Parameters.Add("@sectionId", SqlDbType.Int).Value = (object)sectionId ?? DBNull.Value;
                command.Parameters.Add("@value", SqlDbType.Int).Value = value;
                // COUNT(*) always returns one int row, so the cast holds; any match gives true.
                return (int)command.ExecuteScalar() > 0;
            }
        }
    }
}
