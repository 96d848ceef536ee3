using System;
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Groups of persons (tRole).
    /// </summary>
    public static class Role
    {
        public static IEnumerable<tRole> GetAll()
        {
            throw new NotImplementedException("issue 10");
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
