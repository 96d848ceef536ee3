/*
 * Runs the help-desk web service's ticket operations end to end against the test database, then
 * checks the rows they leave in tHdTicket, tAct, TicketRelation, tDocument and MailQueue. The
 * constructor builds a service, a requester and an SLA that the requester may use in that service.
 * Tests then add the calling person as a solver with SolverOf, and Dispose removes those solver
 * rows. Small wrappers turn each SOAP operation into a typed call through Service.Call or
 * Service.Text, and Row, LastAct, State and Queued read the results back.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Xml.Linq;
using Mimerex.Context;
using Mimerex.Context.Provider;
using Xunit;
using static Mimerex.Tests.WebService.ServiceDatabase;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// The ticket operations (create, record, assign, change state, resolve, relate, list) on a service, an SLA and a requester
    /// of each test; the calling person (SecretKeyAuth.PersonId 1) is made a solver of the service while a test runs.
    /// </summary>
    public class TicketOperationTests : IDisposable
    {
        /// <summary>
        /// A fixed timestamp passed as the message and ticket creation times, so the stored dAct
        /// can be compared exactly.
        /// </summary>
        private static readonly DateTime Sent = new DateTime(2024, 1, 15, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own suffix. Guid "N" digits
        /// are already lower case, matching what Address produces.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Set once in the constructor. section is still 0 while Section() runs there, which makes
        /// it pick the plain service name.
        /// </summary>
        private readonly int section, requester;
        /// <summary>
        /// Ids of the HdSectionSolver rows that SolverOf adds, in order. Dispose deletes them, and
        /// tests delete an entry early to take the caller's rights away.
        /// </summary>
        private readonly List<int> solverRows = new List<int>();

        public TicketOperationTests()
        {
            // Section() must run before section is assigned, because it checks section == 0 to
            // choose the name without " elsewhere".
            section = Section();
            requester = Person("Requester");
            int sla = Insert("INSERT INTO tSla (sSla) VALUES (@p0)", "SLA " + u);
            // Only the requester gets SLA access in this service. Any other person is refused the
            // SLA and cannot be requested for.
            Insert("INSERT INTO tSlaAccess (liSlaAccessSlaId, liSlaAccessHdSectionId, liSlaAccessPersonId) VALUES (@p0, @p1, @p2)", sla, section, requester);
        }

        public void Dispose()
        {
            // Deletes by row id, so a row a test has already removed simply matches nothing.
            solverRows.ForEach(id => ServiceDatabase.Scalar("DELETE FROM HdSectionSolver WHERE Id = @p0", id));
        }

        [Fact]
        public void CreateTicketRecordsTheTicketAndItsStartingAct()
        {
            // The caller must be a solver of the service to record a ticket.
            SolverOf(section);
            int ticket = CreateTicket("Printer broken", requester);
            // The message tag is "SD" plus the id padded to six digits, e.g. id 42 gives SD000042.
            // The requester is also the person requested for, and the ticket starts in state 1
            // with the named SLA.
            Assert.Equal(new object[] { "SD" + ticket.ToString("D6"), "Printer broken", section, requester, "Requester " + u, Address("Requester"), requester, 1, "SLA " + u },
                Row(@"SELECT sHdTicketMessageTag, sHdTicket, liHdTicketHdSectionId, liHdTicketUserPersonId, sHdTicketUser, sHdTicketUserEmail, RequestedForPersonId,
    TicketStateId, sSla FROM tHdTicket JOIN tSla ON iSlaId = liHdTicketSlaId WHERE iHdTicketId = @p0", ticket));
            // The starting act keeps the given time Sent. The \n in the message is stored as \r\n
            // in the plain text and as <br /> in the HTML, which is built from the text because
            // htmlMessage is empty. The sending person is the caller, id 1.
            Assert.Equal(new object[] { 1, Sent, "Printer broken", "My printer\r\nis broken.", "My printer<br />is broken.", Address("Requester"), 1, Address("hd"), true },
                Row(@"SELECT liActKindId, dAct, sAct, mActNotice, ActHtml, sActFromEmail, liActFromPersonId, sActTo, bActShowApplicant
FROM tAct JOIN tHdTicket ON liHdTicketStartingActId = iActId WHERE iHdTicketId = @p0", ticket));

            // The requester gets exactly one message at priority 20000.
            Assert.Equal(1, Queued(Address("Requester"), 20000));

            // requesterId 0 with a name gives a requester without a person record. An empty
            // slaName leaves the SLA unset, and kind 2 is stored on the starting act.
            int guestTicket = CreateTicket("From outside", 0, "Outsider", slaName: "", actKindId: 2);
            Assert.Equal(new object[] { null, "Outsider", null, 2 }, Row(@"SELECT liHdTicketUserPersonId, sHdTicketUser, liHdTicketSlaId, liActKindId
FROM tHdTicket JOIN tAct ON iActId = liHdTicketStartingActId WHERE iHdTicketId = @p0", guestTicket));
        }

        [Fact]
        public void CreateTicketRefusesWhatTheCodeRefuses()
        {
            // A person with no SLA access in this service.
            int other = Person("Other");
            (string Expected, Func<int> Create)[] refused =
            {
                ("User does not have permission to record a request.", () => CreateTicket("Refused", requester)),
                ("Service not found", () => CreateTicket("Refused", requester, service: "No service " + u)),
                ("SLA not found or user have no access to given SLA.", () => CreateTicket("Refused", other, slaName: "SLA " + u)),
                ("It is not allowed to create notifications and processes records.", () => CreateTicket("Refused", requester, actKindId: 11)),
                ("It is not allowed to create notifications and processes records.", () => CreateTicket("Refused", requester, actKindId: 12)),
                ("Ticket from external requester requires name.", () => CreateTicket("Refused", 0)),
                ("User to which ticket is requested for has no SLA access to given Section.", () => CreateTicket("Refused", requester, requestedFor: other)),
            };
            // Each case must throw a SoapFault whose message contains the expected text.
            for (int i = 0; i < refused.Length; i++)
            {
                // The first case runs before the caller is a solver, so it is refused for lack of
                // permission. Every later case runs with the caller as solver, so it fails on its
                // own specific check.
                if (i == 1)
                {
                    SolverOf(section);
                }
                Assert.Contains(refused[i].Expected, Assert.Throws<SoapFault>(() => refused[i].Create()).Message);
            }
            // None of the refused calls may have left a ticket in the service.
            Assert.Equal(0, ServiceDatabase.Scalar("SELECT COUNT(*) FROM tHdTicket WHERE liHdTicketHdSectionId = @p0", section));
        }

        [Fact]
        public void CreateActRecordsTheActAsItsKindWants()
        {
            SolverOf(section);
            int ticket = CreateTicket("Printer broken", requester);
            // Assigns a solver without notification, so the mail counted below comes from the act
            // alone.
            Assign(ticket, Person("Solver"), false);
            // An empty subject, an outsider's name and address, kind 1, and the applicant hidden.
            int mail = CreateAct(ticket, "", "Any news?", null, "Stranger", Address("stranger"), 1, false);
            // The empty subject becomes the tag plus the ticket subject, the plain text is wrapped
            // in a minimal HTML page, and the trailing space of toEmails is gone. The given time
            // Sent is kept.
            Assert.Equal(new object[] { 1, Sent, "SD" + ticket.ToString("D6") + " Printer broken", "Any news?", "<html><body>Any news?</body></html>", "Stranger", Address("stranger"), 2, Address("hd"), "cc@example.com", false },
                Row("SELECT liActKindId, dAct, sAct, mActNotice, ActHtml, sActFrom, sActFromEmail, liActFromPersonId, sActTo, sActCc, bActShowApplicant FROM tAct WHERE iActId = @p0", mail));
            // The assigned solver is told of the new e-mail act.
            Assert.Equal(1, Queued(Address("Solver")));

            // A kind 5 act created by the requester, with its own subject and HTML.
            int note = CreateAct(ticket, "Checked", "Toner\nis empty", "<p>Toner<br>is empty</p>", null, null, 5, true, requester);
            // For this kind, the sender name comes from the creating person, To and Cc are stored
            // empty, and the HTML is kept as given. dAct is not Sent but a time within the last
            // hour.
            Assert.Equal(new object[] { 5, "Checked", "Toner\r\nis empty", "<p>Toner<br>is empty</p>", "Requester " + u, requester, "", "", true, true },
                Row("SELECT liActKindId, sAct, mActNotice, ActHtml, sActFrom, liActFromPersonId, sActTo, sActCc, bActShowApplicant, dAct > @p1 FROM tAct WHERE iActId = @p0", note, DateTime.UtcNow.AddHours(-1)));
            // The count stays at 1, so this act queues no new message for the solver.
            Assert.Equal(1, Queued(Address("Solver")));

            // Kind 11 is refused, and ticket -1 fails the edit-permission check.
            Assert.Contains("It is not allowed to create notifications", Assert.Throws<SoapFault>(() => CreateAct(ticket, "S", "M", null, null, null, 11, true)).Message);
            Assert.Contains("User does not have permission to edit the request.", Assert.Throws<SoapFault>(() => CreateAct(-1, "S", "M", null, null, null, 5, true)).Message);
        }

        [Fact]
        public void AssignTicketToSolverSetsOrRemovesTheSolverWithTheMessageAndNotifiesWhenAsked()
        {
            SolverOf(section);
            int ticket = CreateTicket("Printer broken", requester);
            int solver = Person("Solver"), other = Person("Other");
            Assign(ticket, solver, true, "Please have a look");
            Assert.Equal(solver, ServiceDatabase.Scalar("SELECT liHdTicketSolverPersonId FROM tHdTicket WHERE iHdTicketId = @p0", ticket));
            // LastAct puts the act kind first. The event act has operation 2, the solver's name in
            // the subject, the message as notice, and "System" as sender with person 1.
            Assert.Equal(new object[] { 9, 2, "Solver: Solver " + u, "Please have a look", "System", 1 }, LastAct(ticket, "ActOperationId, sAct, mActNotice, sActFrom, liActFromPersonId"));
            Assert.Equal(1, Queued(Address("Solver")));

            Assign(ticket, other, false);
            Assert.Equal(other, ServiceDatabase.Scalar("SELECT liHdTicketSolverPersonId FROM tHdTicket WHERE iHdTicketId = @p0", ticket));
            // Reassigning without notification leaves the old solver at one message and queues
            // none for the new one.
            Assert.Equal(new[] { 1, 0 }, new[] { Queued(Address("Solver")), Queued(Address("Other")) });

            // newPersonId 0 removes the solver; both a plain and an HTML message are given.
            Assign(ticket, 0, false, "back", "<b>Back</b>");
            Assert.Equal(DBNull.Value, ServiceDatabase.Scalar("SELECT liHdTicketSolverPersonId FROM tHdTicket WHERE iHdTicketId = @p0", ticket));
            // The notice is "Back", the text of the HTML, not the plain "back".
            Assert.Equal(new object[] { 9, "Solver removed", "Back", "<b>Back</b>" }, LastAct(ticket, "sAct, mActNotice, ActHtml"));
        }

        [Fact]
        public void SetTicketStateMovesTheTicketAlongTheWorkflowOnly()
        {
            SolverOf(section);
            int ticket = CreateTicket("Printer broken", requester);
            // Moves the new ticket to state 2, which the event subject names "In progress", and
            // leaves it unresolved.
            SetState(ticket, 2);
            Assert.Equal(new object[] { 2, null }, Row("SELECT TicketStateId, dHdTicketResolved FROM tHdTicket WHERE iHdTicketId = @p0", ticket));
            Assert.Equal(new object[] { 9, 3, "State: In progress" }, LastAct(ticket, "ActOperationId, sAct"));
            // This move queues no priority 1000 message for the requester.
            Assert.Equal(0, Queued(Address("Requester"), 1000));

            // A move the workflow does not allow throws and leaves the state at 2.
            Assert.Contains("Ticket " + ticket + " can not be moved to state 5", Assert.Throws<SoapFault>(() => SetState(ticket, 5)).Message);
            Assert.Equal(2, ServiceDatabase.Scalar("SELECT TicketStateId FROM tHdTicket WHERE iHdTicketId = @p0", ticket));

            // Moving to 3 queues one priority 1000 message. Moving to 4 sets the resolved time,
            // and moving back to 2 clears it.
            SetState(ticket, 3);
            Assert.Equal(1, Queued(Address("Requester"), 1000));
            SetState(ticket, 4);
            Assert.Equal(true, ServiceDatabase.Scalar("SELECT dHdTicketResolved IS NOT NULL FROM tHdTicket WHERE iHdTicketId = @p0", ticket));
            SetState(ticket, 2);
            Assert.Equal(new object[] { 2, null }, Row("SELECT TicketStateId, dHdTicketResolved FROM tHdTicket WHERE iHdTicketId = @p0", ticket));
        }

        [Fact]
        public void ResolveTicketResolvesAnOpenTicketWithTheSolversComment()
        {
            SolverOf(section);
            int ticket = CreateTicket("Printer broken", requester);
            // Resolving sets state 4 and a current resolved time, records an event act with
            // operation 14 and the message as notice, and mails the requester at priority 1000.
            Service.Call("ResolveTicket", ("ticketId", ticket), ("message", "Toner replaced"));
            Assert.Equal(new object[] { 4, true }, Row("SELECT TicketStateId, dHdTicketResolved > @p1 FROM tHdTicket WHERE iHdTicketId = @p0", ticket, DateTime.UtcNow.AddHours(-1)));
            Assert.Equal(new object[] { 9, 14, "Resolved", "Toner replaced", "System" }, LastAct(ticket, "ActOperationId, sAct, mActNotice, sActFrom"));
            Assert.Equal(1, Queued(Address("Requester"), 1000));
            // Resolving the same ticket a second time fails.
            Assert.Contains("not found or already resolved", Assert.Throws<SoapFault>(() => Service.Call("ResolveTicket", ("ticketId", ticket), ("message", "again"))).Message);
        }

        [Fact]
        public void CreateTicketRelationRelatesTicketsTheCallerMayReadAndSolve()
        {
            SolverOf(section);
            int first = CreateTicket("First", requester), second = CreateTicket("Second", requester);
            // A type 2 relation between two tickets the caller solves.
            int relation = Relate(first, second, 2);
            Assert.Equal(new object[] { first, second, 2 }, Row("SELECT BeginHdTicketId, EndHdTicketId, TicketRelationTypeId FROM TicketRelation WHERE Id = @p0", relation));
            // Two event acts of kind 9 with operation 8 must point at the relation across the two
            // tickets.
            Assert.Equal(2, ServiceDatabase.Scalar("SELECT COUNT(*) FROM tAct WHERE RelationId = @p0 AND liActKindId = 9 AND ActOperationId = 8 AND liActHdTicketId IN (@p1, @p2)", relation, first, second));

            // Type 0 fails as not filled in, and the unknown type 3 fails as not found.
            Assert.Contains("have to be filled in", Assert.Throws<SoapFault>(() => Relate(first, second, 0)).Message);
            Assert.Contains("relation type 3 not found", Assert.Throws<SoapFault>(() => Relate(first, second, 3)).Message);
            // A second service, named with " elsewhere" because section is now set.
            int elsewhere = Section();
            // The caller is a solver here only long enough to create the outsider's ticket; the
            // row is deleted two lines below.
            SolverOf(elsewhere);
            int foreign = CreateTicket("Foreign", 0, "Outsider", "Elsewhere", "Service " + u + " elsewhere");
            ServiceDatabase.Scalar("DELETE FROM HdSectionSolver WHERE Id = @p0", solverRows.Last());
            // Without solver rights in the second service, relating to its ticket is refused, and
            // no relation is stored.
            Assert.Contains("User does not have permission to create ticket relation.", Assert.Throws<SoapFault>(() => Relate(first, foreign, 4)).Message);
            Assert.Equal(0, ServiceDatabase.Scalar("SELECT COUNT(*) FROM TicketRelation WHERE EndHdTicketId = @p0", foreign));
        }

        [Fact]
        public void EvaluateRelatedTicketRulesMovesTicketsWhoseRelatedTicketsAreResolvedUpToTheDepth()
        {
            SolverOf(section);
            // A rule for type 2 relations that moves a ticket from state 1 to state 2. It applies
            // beyond this test's tickets, so finally deletes it.
            int rule = Insert("INSERT INTO RelatedTicketRule (TicketRelationTypeId, TicketStateId, NewTicketStateId) VALUES (2, 1, 2)");
            try
            {
                int child = CreateTicket("Child", requester), otherChild = CreateTicket("Other child", requester), parent = CreateTicket("Parent", requester),
                    grandparent = CreateTicket("Grandparent", requester), blocked = CreateTicket("Blocked", requester);
                // parent has two type 2 children, grandparent has parent as a type 2 child, and
                // parent has a type 4 relation to blocked.
                Relate(parent, child, 2);
                Relate(parent, otherChild, 2);
                Relate(grandparent, parent, 2);
                Relate(parent, blocked, 4);
                Service.Call("ResolveTicket", ("ticketId", child), ("message", "done"));
                // With only one child resolved, the parent stays in state 1.
                Evaluate(child, 0);
                Assert.Equal(1, State(parent));

                Service.Call("ResolveTicket", ("ticketId", otherChild), ("message", "done"));
                // Once both children are resolved, depth 10 still leaves the parent at 1, while
                // depth 9 moves it to 2. The grandparent and the blocked ticket stay at 1.
                Evaluate(child, 10);
                Assert.Equal(1, State(parent));
                Evaluate(child, 9);
                Assert.Equal(new[] { 2, 1, 1 }, new[] { State(parent), State(grandparent), State(blocked) });
                // The state change is recorded as an event act with operation 3 from person 1.
                Assert.Equal(new object[] { 9, 3, "State: In progress", 1 }, LastAct(parent, "ActOperationId, sAct, liActFromPersonId"));

                // The rule now covers type 4 relations from any state (TicketStateId NULL) and
                // moves the ticket to state 4.
                ServiceDatabase.Scalar("UPDATE RelatedTicketRule SET TicketRelationTypeId = 4, TicketStateId = NULL, NewTicketStateId = 4 WHERE Id = @p0", rule);
                Service.Call("ResolveTicket", ("ticketId", parent), ("message", "done"));
                // Resolving the parent moves its type 4 partner into state 4 even at depth 0,
                // while the grandparent stays at 1.
                Evaluate(parent, 0);
                Assert.Equal(new[] { 1, 4 }, new[] { State(grandparent), State(blocked) });
            }
            finally
            {
                ServiceDatabase.Scalar("DELETE FROM RelatedTicketRule WHERE Id = @p0", rule);
            }
        }

        [Fact]
        public void GetTicketListAnswersTheColumnsOfTheTicketsTheCallerMayRead()
        {
            SolverOf(section);
            int first = CreateTicket("First", requester), second = CreateTicket("Second", requester);
            Service.Call("ResolveTicket", ("ticketId", second), ("message", "done"));
            // A name for the service under locale 1029, which LocalizedSection is expected to
            // return.
            ServiceDatabase.Scalar("INSERT INTO HdSectionLocalization (HdSectionId, LocaleId, Name) VALUES (@p0, 1029, @p1)", section, "Sluzba " + u);
            // The filter is raw SQL text limited to this test's service.
            string filter = "liHdTicketHdSectionId = " + section;
            XElement rows = Service.Call("GetTicketList", ("columns", "iHdTicketId, sHdTicket, LocalizedSection, dHdTicketResolved"), ("filterCondition", filter),
                ("sorting", "iHdTicketId DESC"), ("localeId", 1029), ("maxRecord", 10));
            // Sorted by id descending, the resolved second ticket comes first. Each row is
            // compared as its first three values plus whether the last value, dHdTicketResolved,
            // is non-empty.
            Assert.Equal(new[] { second + "|Second|Sluzba " + u + "|True", first + "|First|Sluzba " + u + "|False" },
                rows.Elements().Select(r => string.Join("|", r.Elements().Take(3).Select(v => v.Value)) + "|" + (r.Elements().Last().Value != "")));
            // maxRecord 1 limits the answer to a single row.
            Assert.Single(Service.Call("GetTicketList", ("columns", "iHdTicketId"), ("filterCondition", filter), ("sorting", ""), ("localeId", 0), ("maxRecord", 1)).Elements());

            // Removing the caller's solver row for the service leaves them no visible tickets.
            ServiceDatabase.Scalar("DELETE FROM HdSectionSolver WHERE Id = @p0", solverRows[0]);
            Assert.Empty(Service.Call("GetTicketList", ("columns", "iHdTicketId"), ("filterCondition", filter), ("sorting", ""), ("localeId", 0), ("maxRecord", 10)).Elements());
        }

        [Fact]
        public void GetTicketActListAnswersTheTicketsActs()
        {
            SolverOf(section);
            int ticket = CreateTicket("Printer broken", requester);
            // A kind 6 act by the requester, with no sender name or address given.
            CreateAct(ticket, "Work done", "Cleaned", null, null, null, 6, false, requester);
            // The state change adds an event act.
            SetState(ticket, 2);
            XNamespace ns = "http://www.vendor.example/webservices";
            // Each act is flattened to six elements of the service namespace joined with |.
            // Carriage returns are removed, so \r\n compares as \n.
            Func<int, string[]> acts = mode => Service.Call("GetTicketActList", ("ticketId", ticket), ("displayMode", mode), ("localeId", 0)).Elements()
                .Select(a => string.Join("|", new[] { "ActKind", "Subject", "PlainText", "From", "To", "WorkHours" }.Select(n => a.Element(ns + n).Value.Replace("\r", "")))).ToArray();
            // Display mode 0 lists all three acts in order. The work act's sender is shown as name
            // and address, and its To is empty.
            Assert.Equal(new[]
            {
                "E-mail|Printer broken|My printer\nis broken.|" + Address("Requester") + "|" + Address("hd") + "|0",
                "Work|Work done|Cleaned|Requester " + u + " <" + Address("Requester") + ">||0",
                "Event|State: In progress||System||0",
            }, acts(0));
            // Mode 1 lists two of the acts, and mode 2 lists none.
            Assert.Equal(2, acts(1).Length);
            Assert.Empty(acts(2));
        }

        [Fact]
        public void SendMailHelpersQueueTheMessageAndRecordItsActWithTheDocuments()
        {
            SolverOf(section);
            int ticket = CreateTicket("Printer broken", requester);
            // Points the static context at the test database so the service class can be called
            // directly instead of over SOAP.
            MimerexContext.DbContextProvider = new AsyncDbContextProvider(() => ServiceDatabase.ConnectionString);
            var service = new Helpdesk.HelpdeskWebService();
            string recipients = Address("Requester") + "; " + Address("Boss");
            // Sends HTML to the requester with the boss in Cc. The queued message's recipients are
            // both, joined with "; ", sent from the hd address with the ticket's tag and subject
            // at priority 10000.
            int act = service.SendMail(ticket, null, new[] { Address("Requester") }, new[] { Address("Boss") }, null, "<html><body><p>Fixed.</p></body></html>", true, false);
            Assert.Equal(new object[] { Address("hd"), "SD" + ticket.ToString("D6") + " Printer broken", 10000 }, Row("SELECT Sender, Subject, Priority FROM MailQueue WHERE Recipients = @p0", recipients));
            // The returned id is the new last act: kind 1, from person 1, with the plain text of
            // the HTML as notice.
            Assert.Equal(new object[] { 1, act, "Fixed.", Address("hd"), 1, Address("Requester"), Address("Boss") },
                LastAct(ticket, "iActId, mActNotice, sActFromEmail, liActFromPersonId, sActTo, sActCc"));

            // A message from the requester with an inline image referenced as cid:pic and a text
            // attachment.
            var message = new MailMessage(Address("Requester"), Address("hd"), "Photo " + u, null);
            AlternateView view = AlternateView.CreateAlternateViewFromString("<html><body><img src=\"cid:pic\"></body></html>", null, "text/html");
            view.LinkedResources.Add(new LinkedResource(new MemoryStream(new byte[] { 1, 2, 3 }), "image/png") { ContentId = "pic" });
            message.AlternateViews.Add(view);
            message.Attachments.Add(new Attachment(new MemoryStream(Encoding.ASCII.GetBytes("log")), "log.txt", "text/plain"));
            // Priority 5000 is passed explicitly and must show up in the queue.
            int notification = service.SendMail(message, ticket, true, true, 5000);
            Assert.Equal(5000, ServiceDatabase.Scalar("SELECT Priority FROM MailQueue WHERE Subject = @p0", "Photo " + u));
            // The inline image is stored as a document named after its content id.
            object picture = ServiceDatabase.Scalar("SELECT iDocumentId FROM tDocument WHERE liDocumentActId = @p0 AND sDocument = 'pic'", notification);
            Assert.Equal(new object[] { 11, "Photo " + u, requester, "<html><body><img src=\"[$cid:" + picture + "$]\"></body></html>" },
                LastAct(ticket, "sAct, liActFromPersonId, ActHtml"));
            // Both documents keep their name, content type and bytes. Byte arrays are compared as
            // hex without dashes.
            Assert.Equal("pic|image/png|010203;log.txt|text/plain|6C6F67", string.Join(";", new[] { "pic", "log.txt" }.Select(name => string.Join("|",
                Row("SELECT sDocument, sDocumentContentType, oDocument FROM tDocument WHERE liDocumentActId = @p0 AND sDocument = @p1", notification, name)
                .Select(v => v is byte[] bytes ? BitConverter.ToString(bytes).Replace("-", "") : v)))));

            // A message from the hd address is recorded as a kind 1 act from person 1.
            service.SendMail(new MailMessage(Address("hd"), Address("Requester"), "Reply " + u, "Done."), ticket, true, false);
            Assert.Equal(new object[] { 1, "Reply " + u, 1 }, LastAct(ticket, "sAct, liActFromPersonId"));
        }

        [Fact]
        public void AStartingActInAStateWithAnApprovalSchemaStartsTheApproval()
        {
            SolverOf(section);
            int ticket = CreateTicket("New laptop", requester);
            // The schema id is drawn from 9000 to 9999. The state points at this schema, with the
            // approver at order 1 and the requester at order 2.
            int schema = 9000 + new Random().Next(1000), approver = Person("Approver");
            int state = Insert("INSERT INTO TicketState (Name, ApprovalSchemaId) VALUES (@p0, @p1)", "Approval " + u, schema);
            Insert("INSERT INTO tApprovalSchemaItem (liApprovalSchemaItemApprovalSchemaId, iApprovalSchemaItemOrder, liApprovalSchemaItemPersonId) VALUES (@p0, 1, @p1), (@p0, 2, @p2)",
                schema, approver, requester);
            // Puts the ticket in that state before the act is created.
            ServiceDatabase.Scalar("UPDATE tHdTicket SET TicketStateId = @p0 WHERE iHdTicketId = @p1", state, ticket);
            MimerexContext.DbContextProvider = new AsyncDbContextProvider(() => ServiceDatabase.ConnectionString);

            // Creates an act directly through the helpdesk code, relying on the static context set
            // just above.
            int act = Helpdesk.Act.CreateAct(ticket, 1, "New laptop", "Please.", null, null, null, null, null, Sent, 5, true, true, false);

            // The new act becomes the ticket's starting act.
            Assert.Equal(act, ServiceDatabase.Scalar("SELECT liHdTicketStartingActId FROM tHdTicket WHERE iHdTicketId = @p0", ticket));
            // An approval with the schema is started, and the first row read names the approver.
            Assert.Equal(new object[] { schema, approver }, Row(@"SELECT liHdTicketApprovalApprovalSchemaId, liHdTicketApprovalItemPersonId FROM tHdTicketApproval
JOIN tHdTicketApprovalItem ON liHdTicketApprovalItemHdTicketApprovalId = iHdTicketApprovalId WHERE liHdTicketApprovalHdTicketId = @p0", ticket));
        }

        private int CreateTicket(string subject, int requesterId, string requesterName = null, string message = "My printer\nis broken.", string service = null,
            string slaName = null, int actKindId = 1, int? requestedFor = null)
        {
            // creatorId is 0, the requester's address sends to the hd address, and both times are
            // Sent. The new id comes back as text.
            return int.Parse(Service.Text("CreateTicket", ("creatorId", 0), ("requesterId", requesterId), ("requesterName", requesterName), ("requesterEmail", null),
                ("serviceName", service ?? "Service " + u), ("slaName", slaName), ("subject", subject), ("message", message), ("htmlMessage", ""),
                ("fromEmail", Address("Requester")), ("toEmails", Address("hd")), ("ccEmails", ""), ("messageCreated", Sent), ("ticketCreated", Sent),
                ("actKindId", actKindId), ("requestedForPersonId", requestedFor)));
        }

        private int CreateAct(int ticket, string subject, string message, string html, string senderName, string fromEmail, int kind, bool showApplicant, int creator = 1)
        {
            // toEmails carries a trailing space. creator defaults to 1, the calling person.
            return int.Parse(Service.Text("CreateAct", ("ticketId", ticket), ("creatorId", creator), ("subject", subject), ("message", message), ("htmlMessage", html),
                ("senderName", senderName), ("fromEmail", fromEmail), ("toEmails", Address("hd") + " "), ("ccEmails", "cc@example.com"), ("created", Sent),
                ("actKindId", kind), ("showApplicant", showApplicant)));
        }

        private static void Assign(int ticket, int solver, bool notify, string message = "", string html = "")
        {
            // personId 0 is passed as the acting person.
            Service.Call("AssignTicketToSolver", ("ticketId", ticket), ("newPersonId", solver), ("personId", 0), ("message", message), ("htmlMessage", html), ("sendNotification", notify));
        }

        private static void SetState(int ticket, int state)
        {
            Service.Call("SetTicketState", ("ticketId", ticket), ("personId", 0), ("newStateId", state));
        }

        private static int Relate(int begin, int end, int type)
        {
            return int.Parse(Service.Text("CreateTicketRelation", ("beginTicketId", begin), ("endTicketId", end), ("ticketRelationTypeId", type), ("personId", 0)));
        }

        private static void Evaluate(int ticket, int depth)
        {
            Service.Call("EvaluateRelatedTicketRules", ("ticketId", ticket), ("recursionDepth", depth));
        }

        private static int State(int ticket)
        {
            return (int)ServiceDatabase.Scalar("SELECT TicketStateId FROM tHdTicket WHERE iHdTicketId = @p0", ticket);
        }

        /// <summary>
        /// The kind and the columns of the ticket's last act.
        /// </summary>
        private static object[] LastAct(int ticket, string columns)
        {
            // The act kind is always the first value, so expected arrays start with it.
            return Row("SELECT TOP 1 liActKindId, " + columns + " FROM tAct WHERE liActHdTicketId = @p0 ORDER BY iActId DESC", ticket);
        }

        private int Section()
        {
            // While section is 0, which happens only during the constructor, the name is "Service
            // <u>". Later calls add " elsewhere", which the foreign ticket's service name matches.
            return Insert("INSERT INTO tHdSection (sHdSection, sHdSectionEmail) VALUES (@p0, @p1)", "Service " + u + (section == 0 ? "" : " elsewhere"), Address("hd"));
        }

        private void SolverOf(int sectionId)
        {
            // Person 1 is made a solver, and the row id is kept for Dispose.
            solverRows.Add(Insert("INSERT INTO HdSectionSolver (HdSectionId, PersonId) VALUES (@p0, 1)", sectionId));
        }

        private int Person(string name)
        {
            return Insert("INSERT INTO tPerson (sPerson, sPersonEmail) VALUES (@p0, @p1)", name + " " + u, Address(name));
        }

        private string Address(string name)
        {
            // Lower-cases the name, e.g. Address("Requester") gives requester-<u>@example.com.
            return name.ToLowerInvariant() + "-" + u + "@example.com";
        }

        /// <summary>
        /// The number of queued messages to the address (with the priority).
        /// </summary>
        private static int Queued(string address, int? priority = null)
        {
            // The priority is appended to the SQL as a number, and the address may match anywhere
            // in Recipients.
            return (int)ServiceDatabase.Scalar("SELECT COUNT(*) FROM MailQueue WHERE Recipients LIKE @p0" + (priority == null ? "" : " AND Priority = " + priority), "%" + address + "%");
        }

        private static object[] Row(string sql, params object[] values)
        {
            // Opens its own connection for each read.
            using (var connection = new SqlConnection(ServiceDatabase.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind to @p0, @p1 and so on, in order.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // Fails the test when the query finds no row; only the first row is read.
                    Assert.True(reader.Read());
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    // DBNull becomes null so expected arrays can use null.
                    return row.Select(v => v is DBNull ? null : v).ToArray();
                }
            }
        }
    }
}
