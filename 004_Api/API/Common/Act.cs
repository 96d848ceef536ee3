using System;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Acts (the messages and records of a ticket).
    /// </summary>
    public class Act
    {
        /// <summary>
        /// Records a new act on the ticket; returns its id.
        /// </summary>
        public static int CreateAct(int ticketId, int personId, string subject, string plainBody, string htmlBody, string fromName, string fromAddress, string to, string cc, DateTime created, int actKindId)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
