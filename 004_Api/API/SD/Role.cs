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
        public static IEnumerable<tRole> GetAll()
        {
            var roles = new List<tRole>();
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT iRoleId, sRole, sDesc FROM tRole", scope.LegacyConnection, scope.LegacyTransaction))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    roles.Add(new tRole { iRoleId = (int)reader["iRoleId"], sRole = (string)reader["sRole"], sDesc = reader["sDesc"] as string });
                }
            }
            return roles;
        }

        public static int Create(string name, string description)
        {
            throw new NotImplementedException("issue 10");
        }

        public static void Delete(int roleId)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
