/*
 * Plain property bags for rows of the product's tables, with no behaviour of their own. Person.Get
 * fills tPerson from the tPerson columns of the same names, and Act.CreateAct passes one as the
 * author of a new act.
 */
using System;

namespace Mimerex.API.Common.Model.Database
{
    public class tAct
    {
        public int iActId { get; set; }
    }

    public class tActKind
    {
        /// <summary>
        /// The numbers are set explicitly, so their order here does not matter: Notification is 11
        /// although it follows InterProcessCommunication, which is 12, and no kind has the value 0.
        /// </summary>
        public enum ActKind
        {
            Email = 1,
            Telephone = 2,
            PersonalVisit = 3,
            RemoteSupport = 4,
            Note = 5,
            Work = 6,
            Chat = 7,
            Comment = 8,
            Event = 9,
            Message = 10,
            InterProcessCommunication = 12,
            Notification = 11,
        }
    }

    public class tHdTicket
    {
        public int iHdTicketId { get; set; }

        public int liHdTicketUserPersonId { get; set; }

        public string sHdTicketUser { get; set; }

        public string sHdTicketUserEmail { get; set; }

        public int liHdTicketHdSectionId { get; set; }

        public int liHdTicketSlaId { get; set; }

        public string sHdTicket { get; set; }

        public DateTime dHdTicketReceived { get; set; }

        /// <summary>
        /// This is the only nullable id of the class, so a ticket may carry no value here.
        /// </summary>
        public int? RequestedForPersonId { get; set; }
    }

    public class tPerson
    {
        public int iPersonId { get; set; }

        public string sPerson { get; set; }

        public string sPersonEmail { get; set; }
    }

    public class tRole
    {
        public int iRoleId { get; set; }

        public string sRole { get; set; }

        public string sDesc { get; set; }
    }
}
