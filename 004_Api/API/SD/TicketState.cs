using System;

namespace Mimerex.API.SD
{
    /// <summary>
    /// A state of the ticket workflow.
    /// </summary>
    public class TicketState
    {
        public bool SendNotificationForRequester { get; private set; }

        public static TicketState GetById(int stateId)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
