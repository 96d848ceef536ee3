/*
 * Reads, creates and deletes the person groups in tRole with hand-built SqlCommands on the ambient
 * connection scope and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Mimerex.API.Common.Model.Database;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Groups of persons (tRole).
    /// </summary>
    public static class Role
    {
        /// <summary>
        /// Returns all groups sorted by name; a NULL description comes back as null.
        /// </summary>
        public static IEnumerable<tRole> GetAll()
        {
            var roles = new List<tRole>();
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT iRoleId, sRole, sDesc FROM tRole ORDER BY sRole", scope.LegacyConnection, scope.LegacyTransaction))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    roles.Add(new tRole { iRoleId = (int)reader["iRoleId"], sRole = (string)reader["sRole"], sDesc = reader["sDesc"] as string });
                }
            }
            return roles;
        }

        /// <summary>
        /// Inserts the group and returns its new identity from SCOPE_IDENTITY; a null description
        /// is stored as NULL.
        /// </summary>
        public static int Create(string name, string description)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("INSERT INTO tRole (sRole, sDesc) VALUES (@name, @desc); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@desc", (object)description ?? DBNull.Value);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Deletes the group with its memberships: its persons and member groups, and its places in other groups.
        /// </summary>
        public static void Delete(int roleId)
        {
            // The three deletes share one transaction, so once it is committed the group and its
            // memberships are gone together.
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                scope.BeginTransaction();
                // Membership rows are deleted first, both where the group contains others and
                // where it is a member, so none is left pointing at the deleted group.
                using (var command = new SqlCommand(@"DELETE FROM tRolePerson WHERE liRolePersonRoleId = @roleId;
DELETE FROM tRoleRole WHERE liRoleRoleRoleId = @roleId OR liRoleRoleMemberRoleId = @roleId;
DELETE FROM tRole WHERE iRoleId = @roleId", scope.LegacyConnection, scope.LegacyTransaction))
                {
                    command.Parameters.AddWithValue("@roleId", roleId);
                    // An unknown id deletes nothing and raises no error.
                    command.ExecuteNonQuery();
                }
                scope.CommitTransaction();
            }
        }
    }
}
