using System;

namespace Mimerex.API.SD
{
    /// <summary>
    /// The ticket workflow rules.
    /// </summary>
    public static class TicketProcess
    {
        public static void EvaluateRelatedTicketRules(int ticketId, int recursionDepth)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
