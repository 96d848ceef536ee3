/*
 * Writes ticket acts (rows of tAct) and returns their ids to the ticket operations. Create serves
 * messages and a new ticket's starting act, and InsertEvent serves the event acts of solver,
 * state, relation and resolution changes. Both end in Insert, whose INSERT ... SELECT reads the
 * act kind's row, so an unknown kind inserts nothing. Every statement runs through Sql on the
 * ambient connection scope, so inside a caller's transaction the act is committed together with
 * the caller's other changes.
 */
using System;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD.Model;
using Mimerex.API.Setting;
using Mimerex.Global;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Creation of the acts of tickets.
    /// </summary>
    public static class Act
    {
        /// <summary>
        /// Operations of the event acts (tAct.ActOperationId of kind 9).
        /// </summary>
        internal enum Operation
        {
            /// <summary>
            /// These values are stored in tAct.ActOperationId, so renumbering one changes the
            /// meaning of acts already recorded.
            /// </summary>
            SolverChanged = 2,
            StateChanged = 3,
            RelationCreated = 8,
            Resolved = 14,
        }

        /// <summary>
        /// Records the act; an e-mail other than the ticket's starting act notifies through the web service (NotifyOnMessageSent).
        /// </summary>
        public static tAct Create(int ticketId, string subject, HtmlTextModel html, tPerson creator, object options, tActKind.ActKind actKind, ActCreateSettings settings)
        {
            int actId = Insert(ticketId, (int)actKind, subject, html, creator, settings.ActCreated, settings.ActTo, settings.ActCc, settings.ShowToRequester, null, null);
            // The starting act is linked from the ticket instead of being notified here;
            // Ticket.Create sends NotifyOnHdTicketCreated for it after its commit.
            if (settings.ActMark == ActMark.ActMarkId.Start)
            {
                Sql.Execute("UPDATE tHdTicket SET liHdTicketStartingActId = @actId WHERE iHdTicketId = @ticketId", "@actId", actId, "@ticketId", ticketId);
            }
            else if (actKind == tActKind.ActKind.Email)
            {
                Ticket.Notify(ws => ws.NotifyOnMessageSent(actId, 0));
            }
            return new tAct { iActId = actId };
        }

        /// <summary>
        /// An event act (kind 9) of the operation, written by the person, with the text when given.
        /// </summary>
        internal static int InsertEvent(int ticketId, int personId, string subject, HtmlTextModel text, Operation operation, int? relationId = null)
        {
            // When GetById returns null, the author still carries the id but has no name or
            // e-mail.
            tPerson author = Common.Person.GetById(personId) ?? new tPerson { iPersonId = personId };
            return Insert(ticketId, (int)tActKind.ActKind.Event, subject, text, author, DateTime.UtcNow, null, null, null, (int)operation, relationId);
        }

        internal static int Insert(int ticketId, int actKindId, string subject, HtmlTextModel text, tPerson from, DateTime created, string to, string cc, bool? showToRequester, int? operationId, int? relationId)
        {
            // A null showToRequester takes the kind's bActKindShowApplicant column, a default
            // created date becomes the current UTC time, the subject is cut to 255 characters, and
            // a non-positive author id is stored as NULL.
            object actId = Sql.Scalar(@"INSERT INTO tAct (liActHdTicketId, liActKindId, dAct, sAct, mActNotice, ActHtml, sActFrom, sActFromEmail, liActFromPersonId,
    sActTo, sActCc, CreatedByPersonId, bActShowApplicant, ActOperationId, RelationId)
SELECT @ticketId, iActKindId, @created, @subject, @text, @html, @from, @fromEmail, @fromId, @to, @cc, @createdBy, "
                + (showToRequester == null ? "bActKindShowApplicant" : "@show") + @", @operationId, @relationId
FROM tActKind WHERE iActKindId = @kindId; SELECT CAST(SCOPE_IDENTITY() AS INT)",
                "@ticketId", ticketId, "@kindId", actKindId, "@created", created == default(DateTime) ? DateTime.UtcNow : created,
                "@subject", StringLib.Trunc(subject, 255), "@text", PlainText(text), "@html", text?.Html, "@from", from?.sPerson, "@fromEmail", from?.sPersonEmail,
                "@fromId", from?.iPersonId > 0 ? from.iPersonId : (int?)null, "@to", to, "@cc", cc,
                "@createdBy", ProviderSetting.ApplicationContextProvider?.GetCurrentPersonId(), "@show", showToRequester,
                "@operationId", operationId, "@relationId", relationId);
            // Null comes back when tActKind has no row with the id, because the SELECT then
            // inserts nothing and SCOPE_IDENTITY gives NULL.
            if (actId == null)
            {
                throw new ArgumentException(string.Format("Unsupported ActKind id {0}.", actKindId));
            }
            return (int)actId;
        }

        internal static string PlainText(HtmlTextModel text)
        {
            // Text wins over HTML; only when Text is null is the text derived by stripping the
            // HTML.
            return text == null ? null : text.Text ?? StringLib.StripHtml(text.Html);
        }
    }
}
