/*
 * Parameter objects for Act.Create, Ticket.ChangeState and Ticket.Create, with no logic of their
 * own.
 */
using System;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.API.SD.Model
{
    /// <summary>
    /// Settings of Act.Create.
    /// </summary>
    public class ActCreateSettings
    {
        /// <summary>
        /// The default value makes Act.Insert use the current UTC time.
        /// </summary>
        public DateTime ActCreated { get; set; }

        /// <summary>
        /// Start makes the act the ticket's starting act and suppresses the e-mail notification in
        /// Act.Create.
        /// </summary>
        public ActMark.ActMarkId? ActMark { get; set; }

        /// <summary>
        /// Null takes the act kind's own visibility to the requester.
        /// </summary>
        public bool? ShowToRequester { get; set; }

        public bool IgnoreRights { get; set; }

        public string ActTo { get; set; }

        public string ActCc { get; set; }

        public bool RemoveServiceMail { get; set; }
    }

    /// <summary>
    /// Settings of Ticket.ChangeState.
    /// </summary>
    public class ChangeTicketStateSettingsModel
    {
        /// <summary>
        /// True skips ChangeState's solver-team check; TicketProcess sets it for its automatic
        /// moves.
        /// </summary>
        public bool IgnoreRights { get; set; }
    }

    /// <summary>
    /// The first act of a new ticket.
    /// </summary>
    public class InitialActSettings
    {
        public string ActTo { get; set; }

        public string ActCc { get; set; }

        public DateTime ActCreated { get; set; }

        public tActKind.ActKind ActKind { get; set; }

        public tPerson ActAuthor { get; set; }
    }

    /// <summary>
    /// A new ticket for Ticket.Create.
    /// </summary>
    public class NewTicketModel
    {
        public tHdTicket Ticket { get; set; }

        public InitialActSettings InitialActModel { get; set; }

        /// <summary>
        /// When true, the requester's name and e-mail from tPerson override the given ones, and the
        /// phone and mobile are copied.
        /// </summary>
        public bool LoadRequesterData { get; set; }

        public HtmlTextModel Description { get; set; }

        public bool IgnoreRequiredColumns { get; set; }
    }
}
