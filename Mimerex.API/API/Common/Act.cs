using System;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;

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
            // The sender is built from the arguments alone, with no person record read; both
            // bodies travel together in one HtmlTextModel.
            return SD.Act.Insert(ticketId, actKindId, subject, new HtmlTextModel(htmlBody, plainBody),
                new tPerson { iPersonId = personId, sPerson = fromName, sPersonEmail = fromAddress }, created, to, cc, null, null, null);
        }
    }
}
