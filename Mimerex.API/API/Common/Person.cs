/*
 * Reads and writes persons and their group memberships in tPerson, tRolePerson and tRoleRole. Each
 * method opens its own connection scope from MimerexContext and runs on that scope's legacy
 * connection and transaction. The single-person lookups go through Get, which picks the lowest
 * matching iPersonId or gives null. Membership can be read flat, or widened by walking the
 * group-in-group links of tRoleRole in memory, and IsMemberOfGroup relies on the widened form.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Persons and their group memberships.
    /// </summary>
    public static class Person
    {
        public static tPerson GetByEmail(string email)
        {
            // Both stored addresses are compared in lower case, and removed persons are skipped.
            return Get("(LOWER(sPersonEmail) = LOWER(@value) OR LOWER(Email2) = LOWER(@value)) AND dPersonRemoved IS NULL", email);
        }

        public static tPerson GetGuest()
        {
            // Get still binds @value, here as DBNull, even though this condition does not use it.
            return Get("bPersonGuest = 1 AND dPersonRemoved IS NULL", null);
        }

        public static tPerson GetById(int personId)
        {
            // Unlike the other lookups, this one does not filter on dPersonRemoved, so a removed
            // person is returned too.
            return Get("iPersonId = @value", personId);
        }

        /// <summary>
        /// The system person (tPerson.bPersonSystem), under which the application itself works.
        /// </summary>
        public static tPerson GetSystem()
        {
            // Unlike the other lookups, a missing system person throws instead of returning null.
            return Get("bPersonSystem = 1 AND dPersonRemoved IS NULL", null)
                ?? throw new InvalidOperationException("The database has no system person (tPerson.bPersonSystem = 1).");
        }

        /// <summary>
        /// The name of the (not removed) person with the e-mail address (sPersonEmail or Email2, in any case), else the display name, else the address.
        /// </summary>
        public static string GetNameFromMail(string email, string displayName)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(
                "SELECT TOP 1 sPerson FROM tPerson WHERE dPersonRemoved IS NULL AND (LOWER(sPersonEmail) = LOWER(@email) OR LOWER(Email2) = LOWER(@email)) ORDER BY iPersonId",
                scope.LegacyConnection, scope.LegacyTransaction))
            {
                // A null address is bound as an empty string rather than as NULL.
                command.Parameters.AddWithValue("@email", email ?? string.Empty);
                // With no matching person, a display name of "Support" is returned as it is, while
                // a null or blank display name falls back to the address itself.
                return command.ExecuteScalar() as string ?? (string.IsNullOrWhiteSpace(displayName) ? email : displayName);
            }
        }

        public static int Create(string fullName, string login, string email, string phone, string personalNumber)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(@"INSERT INTO tPerson (sPerson, sPersonLogin, sPersonEmail, sPersonPhone, sPersonPersonalNumber)
VALUES (@name, @login, @email, @phone, @personalNumber);
SELECT CAST(SCOPE_IDENTITY() AS INT)", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@name", fullName);
                command.Parameters.AddWithValue("@login", (object)login ?? DBNull.Value);
                command.Parameters.AddWithValue("@email", (object)email ?? DBNull.Value);
                command.Parameters.AddWithValue("@phone", (object)phone ?? DBNull.Value);
                command.Parameters.AddWithValue("@personalNumber", (object)personalNumber ?? DBNull.Value);
                // SCOPE_IDENTITY in the same batch gives the id that this INSERT created.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public static void AddToGroup(int personId, int roleId)
        {
            // The NOT EXISTS guard makes a second call for the same pair add nothing.
            Sql.Execute(@"INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId)
SELECT @roleId, @personId WHERE NOT EXISTS (SELECT 1 FROM tRolePerson WHERE liRolePersonRoleId = @roleId AND liRolePersonPersonId = @personId)",
                "@personId", personId, "@roleId", roleId);
        }

        /// <summary>
        /// Whether the person is a member of the group, directly or through the groups it holds.
        /// </summary>
        public static bool IsMemberOfGroup(int personId, int roleId)
        {
            // Nested groups count: if the person is in group 5 and group 5 is a member of group 7,
            // the call for group 7 is true.
            return GetGroupMembership(personId, true).Contains(roleId);
        }

        public static void RemoveFromGroup(int personId, int roleId)
        {
            // Only the direct link is removed, so membership through a holding group stays.
            Sql.Execute("DELETE FROM tRolePerson WHERE liRolePersonRoleId = @roleId AND liRolePersonPersonId = @personId", "@personId", personId, "@roleId", roleId);
        }

        /// <summary>
        /// The values of the columns (of tPerson and tPersonCust) of the persons that the condition (without WHERE) selects,
        /// in the order (without ORDER BY); one dictionary of column name and value per person.
        /// </summary>
        public static IEnumerable<dynamic> GetCustomList(string columns, string filterCondition, string sorting)
        {
            // The three arguments are SQL fragments placed into the text as they are, and a blank
            // filter or sorting leaves out WHERE or ORDER BY. The LEFT JOIN keeps persons that
            // have no tPersonCust row.
            string sql = "SELECT " + columns + " FROM tPerson LEFT JOIN tPersonCust ON liPersonId = iPersonId"
                + (string.IsNullOrWhiteSpace(filterCondition) ? "" : " WHERE " + filterCondition)
                + (string.IsNullOrWhiteSpace(sorting) ? "" : " ORDER BY " + sorting);
            return Sql.Rows(sql);
        }

        /// <summary>
        /// The ids of the groups the person is a member of; with includeNestedGroups also of the groups that hold those groups.
        /// </summary>
        public static IEnumerable<int> GetGroupMembership(int personId, bool includeNestedGroups)
        {
            // The list also serves as the queue of the walk further down, so it grows while it is
            // read.
            var groups = new List<int>();
            var parents = new List<Tuple<int, int>>();
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                using (var command = new SqlCommand("SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @personId", scope.LegacyConnection, scope.LegacyTransaction))
                {
                    command.Parameters.AddWithValue("@personId", personId);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            groups.Add((int)reader[0]);
                        }
                    }
                }
                if (!includeNestedGroups)
                {
                    // The flat case returns before tRoleRole is read, and Distinct drops duplicate
                    // rows.
                    return groups.Distinct().ToList();
                }
                // The whole link table is loaded once, and the walk then runs in memory after the
                // scope closes.
                using (var command = new SqlCommand("SELECT liRoleRoleMemberRoleId, liRoleRoleRoleId FROM tRoleRole", scope.LegacyConnection, scope.LegacyTransaction))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        parents.Add(Tuple.Create((int)reader[0], (int)reader[1]));
                    }
                }
            }
            // all.Add returns false for an id already seen, which stops cycles. For links 5→7, 7→9
            // and 9→5 with a start of {5}, the walk adds 7, then 9, then skips 5, giving {5, 7,
            // 9}.
            var all = new HashSet<int>(groups);
            // groups.Count is read on every pass, so parents that were appended are walked in
            // turn.
            for (int i = 0; i < groups.Count; i++)
            {
                foreach (var parent in parents.Where(p => p.Item1 == groups[i] && all.Add(p.Item2)))
                {
                    groups.Add(parent.Item2);
                }
            }
            // A HashSet is returned as a list, so the order of the ids should not be relied on.
            return all.ToList();
        }

        private static tPerson Get(string condition, object value)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT TOP 1 iPersonId, sPerson, sPersonEmail FROM tPerson WHERE " + condition + " ORDER BY iPersonId", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@value", value ?? DBNull.Value);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // Name and email are read with "as string", so a NULL column gives null.
                    return reader.Read()
                        ? new tPerson { iPersonId = (int)reader["iPersonId"], sPerson = reader["sPerson"] as string, sPersonEmail = reader["sPersonEmail"] as string }
                        : null;
                }
            }
        }
    }
}
