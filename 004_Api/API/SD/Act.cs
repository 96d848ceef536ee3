using System;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD.Model;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Creation of the acts of tickets.
    /// </summary>
    public static class Act
    {
        public static tAct Create(int ticketId, string subject, HtmlTextModel html, tPerson creator, object options, tActKind.ActKind actKind, ActCreateSettings settings)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
