using System;
using System.Collections.Generic;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Lists of tickets.
    /// </summary>
    public static class Tickets
    {
        public static IEnumerable<dynamic> GetCustomTicketList(string columns, string filterCondition, string sorting, int localeId, int maxRecord, int? personId)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
