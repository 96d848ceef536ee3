using System;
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
        [Flags]
        public enum TicketRoles
        {
            Solver = 1,
            Operator = 2,
            BusinessOwner = 4,
            Executant = 8,
        }

        public static bool HaveGlobalRole(int personId, RoleBehavior.BehaviorId behavior)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(@"SELECT COUNT(*) FROM tRolePerson rp JOIN tRole r ON r.iRoleId = rp.liRolePersonRoleId
WHERE rp.liRolePersonPersonId = @personId AND r.RoleBehaviorId = @behavior", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@personId", personId);
                command.Parameters.AddWithValue("@behavior", (int)behavior);
                return (int)command.ExecuteScalar() > 0;
            }
        }

        public static bool IsTicketSolverTeamMember(int personId, int ticketId)
        {
            throw new NotImplementedException("issue 5");
        }

        public static bool IsAnySectionSolverTeamMember(int personId)
        {
            throw new NotImplementedException("issue 5");
        }

        public static bool CanReadTicket(int personId, int ticketId)
        {
            throw new NotImplementedException("issue 5");
        }

        public static bool HaveTicketRole(int personId, int? ticketId, int? sectionId, TicketRoles roles)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
