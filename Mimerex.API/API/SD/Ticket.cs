/*
 * Runs the ticket operations that change tHdTicket: creating a ticket, changing its solver, moving
 * it between states and resolving it, and also builds the requester's state notification text.
 * Each change opens a transaction on the ambient connection scope, writes the ticket and an act
 * through Sql and Act, commits, and only then calls Notify, so the web service sees committed
 * data. TicketProcess drives ChangeState with IgnoreRights for its rule-based moves.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.ExternService.WebService;
using Mimerex.API.SD.Model;
using Mimerex.API.Setting;
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.Global;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Ticket operations; they trigger the web service's notifications through ProviderSetting.WebServiceInstance.
    /// </summary>
    public static class Ticket
    {
        [Flags]
        public enum ChangeSolverFlags
        {
            None = 0,
            /// <summary>Called by the web service's client: no notification.</summary>
            ByApi = 1,
        }

        [Flags]
        public enum ResolveFlags
        {
            /// <summary>
            /// This flag puts the description on the resolution act as its text.
            /// </summary>
            AddActCommentSolverResolve = 1,
        }

        /// <summary>
        /// The requester's notification of the ticket's state: the state's RequesterTemplate (else its name) with [$RequestNumber$],
        /// [$Subject$], [$State$] and [$Comment$] (the comment act's message) filled in; HTML, or its text when html is false.
        /// </summary>
        public static string GetChangeStateTemplate(int ticketId, int stateId, int localeId, bool html, object options, bool isAfterApproval, int? commentActId)
        {
            string template;
            // One row joins the ticket with the state by id and, when an id is given, with the
            // comment act; ISNULL supplies the default template, so Template is never NULL.
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(@"SELECT ISNULL(s.RequesterTemplate, '[$RequestNumber$] [$Subject$]: [$State$]<br />[$Comment$]') AS Template,
    t.sHdTicketMessageTag, t.sHdTicket, s.Name, a.ActHtml, a.mActNotice
FROM tHdTicket t JOIN TicketState s ON s.Id = @stateId LEFT JOIN tAct a ON a.iActId = @actId
WHERE t.iHdTicketId = @ticketId", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@stateId", stateId);
                command.Parameters.AddWithValue("@actId", (object)commentActId ?? DBNull.Value);
                command.Parameters.AddWithValue("@ticketId", ticketId);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // No row means the ticket or the state does not exist; a missing act only
                    // leaves the comment NULL.
                    if (!reader.Read())
                    {
                        return string.Empty;
                    }
                    string comment = reader["ActHtml"] as string;
                    // Each value is HTML-encoded before it replaces its placeholder, and the
                    // comment is the body of the act's HTML, else its encoded notice. For example,
                    // the default template with tag SD000042, subject Printer and state Resolved
                    // gives "SD000042 Printer: Resolved<br />" followed by the comment.
                    template = reader["Template"].ToString().Replace("[$RequestNumber$]", StringLib.HtmlEncode2(reader["sHdTicketMessageTag"] as string, false))
                        .Replace("[$Subject$]", StringLib.HtmlEncode2(reader["sHdTicket"] as string, false)).Replace("[$State$]", StringLib.HtmlEncode2(reader["Name"] as string, false))
                        .Replace("[$Comment$]", string.IsNullOrEmpty(comment) ? StringLib.HtmlEncode2(reader["mActNotice"] as string, true) : StringLib.ExtractBody(comment));
                }
            }
            // Stripping happens after filling, so markup from the template and from the comment's
            // body is removed together.
            return html ? template : StringLib.StripHtml(template);
        }

        /// <summary>
        /// Records the ticket in its section's process's initial state, with the requester's SLA in the section when none is given
        /// and the requester's data when asked, and its starting act; notifies through the web service (NotifyOnHdTicketCreated).
        /// </summary>
        public static tHdTicket Create(NewTicketModel model)
        {
            tHdTicket ticket = model.Ticket;
            InitialActSettings initialAct = model.InitialActModel;
            int actId;
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                scope.BeginTransaction();
                // The requester is kept only for a positive id that is not the guest's; otherwise
                // the SLA lookup and the person join below match nothing.
                int? requesterId = ticket.liHdTicketUserPersonId > 0 && ticket.liHdTicketUserPersonId != Common.Person.GetGuest().iPersonId ? ticket.liHdTicketUserPersonId : (int?)null;
                // One INSERT ... SELECT reads from the section, so a missing section inserts
                // nothing. The SLA is the given one, else the lowest SLA id that vSlaAccess lists
                // for the requester and section, else NULL. The state is the lowest-id initial
                // state of the section's process. With @load 0 the person join matches nothing, so
                // the given name and e-mail are kept and the phone and mobile stay NULL.
                object ticketId = Sql.Scalar(@"INSERT INTO tHdTicket (sHdTicket, liHdTicketHdSectionId, liHdTicketSlaId, liHdTicketUserPersonId, sHdTicketUser, sHdTicketUserEmail,
    sHdTicketUserPhone, sHdTicketUserMobile, RequestedForPersonId, TicketStateId, dHdTicketReceived)
SELECT @subject, s.iHdSectionId,
    COALESCE(@slaId, (SELECT TOP 1 liSlaAccessSlaId FROM vSlaAccess WHERE liSlaAccessPersonId = @requesterId AND liSlaAccessHdSectionId = s.iHdSectionId ORDER BY liSlaAccessSlaId)),
    @requesterId, ISNULL(p.sPerson, @name), ISNULL(p.sPersonEmail, @email), p.sPersonPhone, p.sPersonMobile, @requestedFor,
    (SELECT TOP 1 Id FROM TicketState WHERE TicketProcessId = s.TicketProcessId AND IsInitial = 1 ORDER BY Id), @received
FROM tHdSection s
LEFT JOIN tPerson p ON p.iPersonId = @requesterId AND @load = 1
WHERE s.iHdSectionId = @sectionId; SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    "@subject", ticket.sHdTicket, "@sectionId", ticket.liHdTicketHdSectionId, "@slaId", ticket.liHdTicketSlaId > 0 ? ticket.liHdTicketSlaId : (int?)null,
                    "@requesterId", requesterId, "@name", ticket.sHdTicketUser, "@email", ticket.sHdTicketUserEmail, "@requestedFor", ticket.RequestedForPersonId,
                    "@received", ticket.dHdTicketReceived, "@load", model.LoadRequesterData);
                if (ticketId == null)
                {
                    throw new ArgumentException(string.Format("Service {0} not found.", ticket.liHdTicketHdSectionId));
                }
                ticket.iHdTicketId = (int)ticketId;
                // The message tag needs the new id, so it takes a second statement; D6 pads the id
                // to six digits, so id 42 gives SD000042 and id 1234567 gives SD1234567.
                Sql.Execute("UPDATE tHdTicket SET sHdTicketMessageTag = @tag WHERE iHdTicketId = @ticketId", "@tag", "SD" + ticket.iHdTicketId.ToString("D6"), "@ticketId", ticket.iHdTicketId);
                // Act.Create with the Start mark sets liHdTicketStartingActId and sends no e-mail
                // notification; the description becomes the act's text and HTML.
                actId = Act.Create(ticket.iHdTicketId, ticket.sHdTicket, model.Description, initialAct.ActAuthor, null, initialAct.ActKind, new ActCreateSettings
                {
                    ActCreated = initialAct.ActCreated,
                    ActMark = ActMark.ActMarkId.Start,
                    IgnoreRights = true,
                    ActTo = initialAct.ActTo,
                    ActCc = initialAct.ActCc,
                }).iActId;
                scope.CommitTransaction();
            }
            // This call sits outside the using block, so the service is told only after the
            // commit.
            Notify(ws => ws.NotifyOnHdTicketCreated(actId, true));
            return ticket;
        }

        /// <summary>
        /// Sets the ticket's solver (none for null) and records it with the message; notifies through the web service
        /// (NotifyOnHdTicketPassed) unless called with ByApi.
        /// </summary>
        public static void ChangeSolver(int ticketId, int? newSolverId, HtmlTextModel message, object options, int personId, ChangeSolverFlags flags)
        {
            int actId;
            IDictionary<string, object> old;
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                scope.BeginTransaction();
                // The old solver and group are read inside the transaction before the update, for
                // the notification; a removed ticket counts as not found.
                old = Sql.Rows("SELECT liHdTicketSolverPersonId, SolverGroupRoleId FROM tHdTicket WHERE iHdTicketId = @ticketId AND dHdTicketRemoved IS NULL", "@ticketId", ticketId).FirstOrDefault();
                if (old == null)
                {
                    throw new ArgumentException(string.Format("Ticket id {0} not found.", ticketId));
                }
                string subject = "Solver removed";
                // A named solver must be a person who is not removed; otherwise the exception
                // comes before any update.
                if (newSolverId != null)
                {
                    subject = "Solver: " + (Sql.Scalar("SELECT sPerson FROM tPerson WHERE iPersonId = @personId AND dPersonRemoved IS NULL", "@personId", newSolverId)
                        ?? throw new ArgumentException(string.Format("Person id {0} not found.", newSolverId)));
                }
                // A null id stores NULL, which removes the solver.
                Sql.Execute("UPDATE tHdTicket SET liHdTicketSolverPersonId = @solverId WHERE iHdTicketId = @ticketId", "@solverId", newSolverId, "@ticketId", ticketId);
                actId = Act.InsertEvent(ticketId, personId, subject, message, Act.Operation.SolverChanged);
                scope.CommitTransaction();
            }
            if (!flags.HasFlag(ChangeSolverFlags.ByApi))
            {
                // The group is not changed here, so the old group is passed as both the old and
                // the new group; missing ids are sent as 0.
                int group = old["SolverGroupRoleId"] as int? ?? 0;
                Notify(ws => ws.NotifyOnHdTicketPassed(actId, old["liHdTicketSolverPersonId"] as int? ?? 0, newSolverId ?? 0, group, group, Act.PlainText(message), message?.Html));
            }
        }

        /// <summary>
        /// Moves the open or resolved ticket to the state when its process has that move (TicketStateTransition), records it and
        /// notifies through the web service (NotifyOnHdTicketStateChange); false when the move is not allowed. A resolved state
        /// resolves the ticket, another state reopens it.
        /// </summary>
        public static bool ChangeState(int ticketId, int newStateId, int personId, ChangeTicketStateSettingsModel model)
        {
            int actId = 0;
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                scope.BeginTransaction();
                // Without IgnoreRights the person must be in the ticket's solver team. The update
                // matches only a ticket that is not removed and whose current state has a
                // transition to the new one, so an unknown state or a disallowed move changes no
                // row. A resolved target keeps an earlier resolution time or sets the current one;
                // any other target sets dHdTicketResolved to NULL because the CASE has no ELSE,
                // and that reopens the ticket.
                if ((model?.IgnoreRights == true || Common.PersonRights.IsTicketSolverTeamMember(personId, ticketId)) && Sql.Execute(@"UPDATE tHdTicket
SET TicketStateId = @stateId,
    dHdTicketResolved = CASE WHEN (SELECT IsResolved FROM TicketState WHERE Id = @stateId) = 1 THEN ISNULL(dHdTicketResolved, GETUTCDATE()) END
WHERE iHdTicketId = @ticketId AND dHdTicketRemoved IS NULL
AND EXISTS (SELECT 1 FROM TicketStateTransition WHERE FromTicketStateId = TicketStateId AND ToTicketStateId = @stateId)", "@stateId", newStateId, "@ticketId", ticketId) > 0)
                {
                    // This runs only after a row has changed, so actId stays 0 for a refused move
                    // and also serves as the result.
                    actId = Act.InsertEvent(ticketId, personId, "State: " + Sql.Scalar("SELECT Name FROM TicketState WHERE Id = @stateId", "@stateId", newStateId), null, Act.Operation.StateChanged);
                }
                // The transaction is committed in both cases; a refused move has written nothing.
                scope.CommitTransaction();
            }
            if (actId != 0)
            {
                Notify(ws => ws.NotifyOnHdTicketStateChange(ticketId, actId, false, newStateId));
            }
            return actId != 0;
        }

        /// <summary>
        /// Resolves the open ticket (its process's resolved state), with the description as the solver's comment when asked;
        /// notifies through the web service (NotifyOnHdTicketResolved).
        /// </summary>
        public static void Resolve(int ticketId, int personId, HtmlTextModel description, object options, object settings, ResolveFlags flags)
        {
            int actId;
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                scope.BeginTransaction();
                // Only an unresolved ticket that is not removed matches. It gets the lowest-id
                // resolved state of its section's process, or keeps its current state when that
                // process has none.
                if (Sql.Execute(@"UPDATE tHdTicket
SET dHdTicketResolved = GETUTCDATE(),
    TicketStateId = ISNULL((SELECT TOP 1 st.Id FROM TicketState st JOIN tHdSection s ON s.TicketProcessId = st.TicketProcessId
        WHERE s.iHdSectionId = liHdTicketHdSectionId AND st.IsResolved = 1 ORDER BY st.Id), TicketStateId)
WHERE iHdTicketId = @ticketId AND dHdTicketResolved IS NULL AND dHdTicketRemoved IS NULL", "@ticketId", ticketId) == 0)
                {
                    // Thrown when no row was updated and before the commit, so no act is recorded.
                    throw new InvalidOperationException(string.Format("Ticket id {0} not found or already resolved.", ticketId));
                }
                actId = Act.InsertEvent(ticketId, personId, "Resolved", flags.HasFlag(ResolveFlags.AddActCommentSolverResolve) ? description : null, Act.Operation.Resolved);
                scope.CommitTransaction();
            }
            // The description is sent even when the flag kept it off the act.
            Notify(ws => ws.NotifyOnHdTicketResolved(actId, Act.PlainText(description), description?.Html));
        }
   
        /// <summary>
        /// Calls the web service's notification of the operation (after its transaction is committed).
        /// </summary>
        internal static void Notify(Action<ISDWebService> notification)
        {
            // Without a web service instance the operations still change the data but notify no
            // one; an exception from the service reaches the caller after the change is already
            // committed.
            if (ProviderSetting.WebServiceInstance != null)
            {
                notification(ProviderSetting.WebServiceInstance);
            }
        }
    }
}
