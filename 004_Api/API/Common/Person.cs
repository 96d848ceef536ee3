using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Persons and their group memberships.
    /// </summary>
    public static class Person
    {
        public static tPerson GetByEmail(string email)
        {
            throw new NotImplementedException("issue 10");
        }

        public static tPerson GetGuest()
        {
            throw new NotImplementedException("issue 10");
        }

        public static tPerson GetById(int personId)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>
        /// The system person (bPersonSystem), the one the product acts as.
        /// </summary>
        public static tPerson GetSystem()
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT TOP 1 iPersonId, sPerson, sPersonEmail FROM tPerson WHERE bPersonSystem = 1 ORDER BY iPersonId", scope.LegacyConnection, scope.LegacyTransaction))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                return reader.Read() ? new tPerson { iPersonId = (int)reader["iPersonId"], sPerson = reader["sPerson"] as string, sPersonEmail = reader["sPersonEmail"] as string } : null;
            }
        }

        public static string GetNameFromMail(string email, string displayName)
        {
            throw new NotImplementedException("issue 5");
        }

        public static int Create(string fullName, string login, string email, string phone, string personalNumber)
        {
            throw new NotImplementedException("issue 10");
        }

        public static void AddToGroup(int personId, int roleId)
        {
            throw new NotImplementedException("issue 10");
        }

        public static bool IsMemberOfGroup(int personId, int roleId)
        {
            throw new NotImplementedException("issue 10");
        }

        public static void RemoveFromGroup(int personId, int roleId)
        {
            throw new NotImplementedException("issue 10");
        }

        public static IEnumerable<dynamic> GetCustomList(string columns, string filterCondition, string sorting)
        {
            throw new NotImplementedException("issue 10");
        }

        public static IEnumerable<int> GetGroupMembership(int personId, bool includeNestedGroups)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
