/*
 * Each test builds a fresh section, people and ticket directly in the database and calls one of
 * the service's notification methods. It then reads the queued mails back from MailQueue and
 * checks their recipients, priority, subject, sender and the start of the text. All names and
 * addresses carry a per-instance random suffix, so rows left by other tests never match the
 * exact-recipient queries. The helpers share the section, requester and ticket fields, so Ticket
 * must run before Act, Operators or Subscribe. The constructor makes sure an SmtpServer setting
 * exists, and Dispose removes it only if this instance added it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Xunit;
using static Mimerex.Tests.WebService.ServiceDatabase;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// The notifications on reopening, passing, section and deadline changes and rejected mail, read from the mail queue (MailQueue).
    /// </summary>
    public class TicketChangeNotificationTests : IDisposable
    {
        /// <summary>
        /// These are the MailQueue Priority values the tests expect; Mails asserts that every
        /// message queued for a recipient has the given one.
        /// </summary>
        private const int High = 5000, Normal = 10000, Low = 20000;
        /// <summary>
        /// The kind is Unspecified, so Format sends the value with no offset, and the expected
        /// texts treat it as UTC.
        /// </summary>
        private static readonly DateTime Deadline = new DateTime(2024, 3, 1, 12, 0, 0);
        /// <summary>
        /// Eight hex characters from a new GUID. xUnit creates a new class instance for each test,
        /// so each test gets its own suffix.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly bool smtpAdded;
        private int section, requester, ticket;

        public TicketChangeNotificationTests()
        {
            // Scalar returns null when no SmtpServer row exists.
            if (ServiceDatabase.Scalar("SELECT sPropertyValue FROM tProperty WHERE sProperty = 'SmtpServer'") == null)
            {
                ServiceDatabase.Scalar("INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('SmtpServer', '127.0.0.1')");
                smtpAdded = true;
            }
        }

        public void Dispose()
        {
            if (smtpAdded)
            {
                ServiceDatabase.Scalar("DELETE FROM tProperty WHERE sProperty = 'SmtpServer'");
            }
        }

        private string Address(string name)
        {
            // Joins the name, a hyphen and the suffix in a fixed domain; the tests rebuild the
            // same string to query MailQueue.
            return name + "-" + u + "@example.com";
        }

        private int Person(string name, string timeZone = null)
        {
            // A null time zone is stored as NULL through Scalar's DBNull mapping.
            return Insert("INSERT INTO tPerson (sPerson, sPersonEmail, TimeZoneId) VALUES (@p0, @p1, @p2)", name + " " + u, Address(name), timeZone);
        }

        private int Section(string name, bool notifyOnPassing = true)
        {
            // The fixed phone number is the one the rejection reply quotes. The flag decides
            // whether passing the ticket to another solver sends mail.
            return Insert("INSERT INTO tHdSection (sHdSection, sHdSectionEmail, sHdSectionPhone, bHdSectionNotifySolverOnHdTicketPassed) VALUES (@p0, @p1, '+420 555 123', @p2)",
                name + " " + u, Address(name), notifyOnPassing);
        }

        /// <summary>
        /// A section, a requester (in Prague) and a ticket with the solver (or none) and its starting act from the requester.
        /// </summary>
        private void Ticket(int? solver, bool notifyOnPassing = true)
        {
            section = Section("hd", notifyOnPassing);
            requester = Person("Requester", "Europe/Prague");
            // The tag "#" + u is what subjects and texts quote as the request number.
            ticket = Insert("INSERT INTO tHdTicket (sHdTicketMessageTag, sHdTicket, liHdTicketHdSectionId, liHdTicketUserPersonId, sHdTicketUser, sHdTicketUserEmail, liHdTicketSolverPersonId) "
                + "VALUES (@p0, 'Printer broken', @p1, @p2, @p3, @p4, @p5)", "#" + u, section, requester, "Requester " + u, Address("Requester"), solver);
            // The starting act is added only after the insert, because Act reads the ticket field,
            // which holds the new id only at this point.
            ServiceDatabase.Scalar("UPDATE tHdTicket SET liHdTicketStartingActId = @p0 WHERE iHdTicketId = @p1", Act(requester, "My printer is broken."), ticket);
        }

        private int Act(int from, string text)
        {
            // Each act belongs to the current ticket and is dated now in UTC.
            return Insert("INSERT INTO tAct (liActHdTicketId, liActKindId, sAct, mActNotice, liActFromPersonId, dAct) VALUES (@p0, 8, 'Printer broken', @p1, @p2, GETUTCDATE())", ticket, text, from);
        }

        /// <summary>
        /// The operators of the section for the requester: the members of an operator group.
        /// </summary>
        private void Operators()
        {
            int requesters = Insert("INSERT INTO tRole (sRole) VALUES (@p0)", "Requesters " + u);
            int operators = Insert("INSERT INTO tRole (sRole) VALUES (@p0)", "Operators " + u);
            ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, @p1)", requesters, requester);
            ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, @p1)", operators, Person("Operator"));
            // Links the section to the requester role and the operator role. The requester is in
            // the first role, and only the new Operator person is in the second.
            ServiceDatabase.Scalar("INSERT INTO HdSectionOperator (HdSectionId, RequesterRoleId, OperatorRoleId) VALUES (@p0, @p1, @p2)", section, requesters, operators);
        }

        private void Subscribe(int person)
        {
            ServiceDatabase.Scalar("INSERT INTO Subscriber (TicketId, PersonId) VALUES (@p0, @p1)", ticket, person);
        }

        private static int Queued(string recipients)
        {
            // Counts exact matches only, so a mail to "A; B" is not counted for A alone.
            return (int)ServiceDatabase.Scalar("SELECT COUNT(*) FROM MailQueue WHERE Recipients = @p0", recipients);
        }

        /// <summary>
        /// The messages queued for exactly these recipients, oldest first, each of the priority (their line breaks \n).
        /// </summary>
        private static List<MimeMessage> Mails(string recipients, int priority)
        {
            var mails = new List<MimeMessage>();
            object id = 0;
            // Walks the queue by ascending Id, each step asking for the smallest Id above the last
            // one. MIN over no rows gives NULL, read as DBNull, which ends the loop.
            while ((id = ServiceDatabase.Scalar("SELECT MIN(Id) FROM MailQueue WHERE Recipients = @p0 AND Id > @p1", recipients, id)) != DBNull.Value)
            {
                Assert.Equal(priority, (int)ServiceDatabase.Scalar("SELECT Priority FROM MailQueue WHERE Id = @p0", id));
                // The stored MIME uses CRLF; turning it into LF lets the assertions write line
                // breaks as \n.
                mails.Add(MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(((string)ServiceDatabase.Scalar("SELECT Mime FROM MailQueue WHERE Id = @p0", id)).Replace("\r\n", "\n")))));
            }
            return mails;
        }

        private static MimeMessage Mail(string recipients, int priority)
        {
            // Single fails the test if zero or several mails are queued for these recipients.
            return Mails(recipients, priority).Single();
        }

        [Fact]
        public void NotifyOnHdTicketUserOpenMailsTheSolverAndWhenAskedTheSubscribers()
        {
            Ticket(Person("Solver"));
            Subscribe(Person("Subscriber"));

            // Sends a new act by the requester; sendToSubscribers true adds the subscriber mail
            // checked last.
            Service.Call("NotifyOnHdTicketUserOpen", ("actId", Act(requester, "Still broken")), ("message", "Still broken"), ("sendToSubscribers", true));

            MimeMessage mail = Mail(Address("Solver"), Low);
            // The solver's subject puts the requester's name in parentheses after the tag and the
            // title.
            Assert.Equal("#" + u + " Printer broken (Requester " + u + ")", mail.Subject);
            Assert.Equal(Address("hd"), mail.From.Mailboxes.Single().Address);
            Assert.StartsWith("The request was opened again by the requester.\n\nReason:\nStill broken", mail.TextBody);
            Assert.Contains("Request number: #" + u, mail.TextBody);
            Assert.StartsWith("The request #" + u + " was opened again.", Mail(Address("Subscriber"), Low).TextBody);
        }

        [Fact]
        public void AnOutOfOfficeSolverHandsTheReopenedTicketToTheOperators()
        {
            int solver = Person("Solver");
            ServiceDatabase.Scalar("UPDATE tPerson SET IsOutOfOffice = 1 WHERE iPersonId = @p0", solver);
            Ticket(solver);
            Operators();

            Service.Call("NotifyOnHdTicketUserOpen", ("actId", Act(requester, "Still broken")), ("message", "Still broken"), ("sendToSubscribers", false));

            // The solver still gets exactly one mail, while the section's operators get theirs at
            // Normal rather than Low priority.
            Assert.Equal(1, Queued(Address("Solver")));
            MimeMessage mail = Mail(Address("Operator"), Normal);
            Assert.StartsWith("The request was opened again. Its solver is out of office.\n\nReason:\nStill broken", mail.TextBody);
        }

        [Fact]
        public void NotifyOnHdTicketSolverOpenMailsTheRequesterWithTheParticipantsThenTheSubscribers()
        {
            int solver = Person("Solver");
            Ticket(solver);
            ServiceDatabase.Scalar("INSERT INTO TicketRequestParticipant (TicketId, PersonId) VALUES (@p0, @p1)", ticket, Person("Participant"));
            Subscribe(Person("Subscriber"));

            Service.Call("NotifyOnHdTicketSolverOpen", ("actId", Act(solver, "Not fixed yet")), ("message", "Not fixed yet"));

            // The requester and the participant share one message whose recipients field joins
            // both addresses with "; ".
            MimeMessage mail = Mail(Address("Requester") + "; " + Address("Participant"), Low);
            // Unlike the solver's subject, the requester's subject has no name after the title.
            Assert.Equal("#" + u + " Printer broken", mail.Subject);
            Assert.StartsWith("Your request was opened again.\n\nReason:\nNot fixed yet", mail.TextBody);
            Assert.Equal(1, Queued(Address("Subscriber")));
        }

        [Fact]
        public void AGuestRequesterIsToldOfTheReopeningAndTheDeadline()
        {
            int solver = Person("Solver");
            Ticket(solver);
            // Drops the person link but keeps a name and an email, so mail can only go to the
            // stored guest address.
            ServiceDatabase.Scalar("UPDATE tHdTicket SET liHdTicketUserPersonId = NULL, sHdTicketUser = 'Guest', sHdTicketUserEmail = @p0 WHERE iHdTicketId = @p1", Address("Guest"), ticket);
            int act = Act(solver, "Not fixed yet");

            Service.Call("NotifyOnHdTicketSolverOpen", ("actId", act), ("message", "Not fixed yet"));
            Assert.StartsWith("Your request was opened again.", Mail(Address("Guest"), Low).TextBody);
            Service.Call("NotifyOnHdTicketDeadlineChanged", ("actId", act), ("oldDeadline", DateTime.MinValue), ("newDeadline", Deadline), ("message", "Parts ordered"));
            // One mail comes from the reopening and one from the deadline change.
            Assert.Equal(2, Queued(Address("Guest")));
        }

        [Fact]
        public void NotifySubscribersOnHdTicketOpenMailsEachSubscriberButNotTheAuthorOfTheAct()
        {
            int solver = Person("Solver");
            Ticket(solver);
            int author = Person("Author");
            Subscribe(Person("Subscriber"));
            Subscribe(author);
            // The author and the solver are subscribed too, to show that neither of them gets the
            // subscriber mail.
            Subscribe(solver);

            Service.Call("NotifySubscribersOnHdTicketOpen", ("actId", Act(author, "Reopened")), ("message", "Reopened"));

            MimeMessage mail = Mail(Address("Subscriber"), Low);
            Assert.StartsWith("The request #" + u + " was opened again.\n\nReason:\nReopened", mail.TextBody);
            Assert.Contains("You receive this message because you are subscribed to the request.", mail.TextBody);
            Assert.Equal(0, Queued(Address("Author")));
            Assert.Equal(0, Queued(Address("Solver")));
        }

        [Fact]
        public void NotifyOnHdTicketPassedMailsThePreviousAndTheNewSolver()
        {
            int previous = Person("Previous"), next = Person("Next");
            Ticket(next);

            // Group ids are 0 and the act is by an unrelated manager; both solvers get their mail
            // at High priority.
            Service.Call("NotifyOnHdTicketPassed", ("actId", Act(Person("Manager"), "Passed")), ("oldSolverPersonId", previous), ("newSolverPersonId", next),
                ("oldSolverGroupId", 0), ("newSolverGroupId", 0), ("message", "Please take over"));

            Assert.StartsWith("The request was passed to someone else.", Mail(Address("Previous"), High).TextBody);
            MimeMessage mail = Mail(Address("Next"), High);
            Assert.Equal("#" + u + " Printer broken (Requester " + u + ")", mail.Subject);
            Assert.StartsWith("The request was passed to you.The previous solver was Previous " + u + ". \n\nMessage:\nPlease take over", mail.TextBody);
            // The new solver's mail quotes the text of the starting act created by Ticket.
            Assert.Contains("My printer is broken.", mail.TextBody);
        }

        [Fact]
        public void NotifyOnHdTicketPassedBackToTheOperatorsMailsThemAndSavesTheMailToTheTicket()
        {
            int previous = Person("Previous");
            // The ticket has no solver, so passing it with newSolverPersonId 0 sends it back to
            // the section's operators.
            Ticket(null);
            Operators();

            Service.Call("NotifyOnHdTicketPassed", ("actId", Act(Person("Manager"), "Returned")), ("oldSolverPersonId", previous), ("newSolverPersonId", 0),
                ("oldSolverGroupId", 0), ("newSolverGroupId", 0), ("message", "Not mine"));

            Assert.StartsWith("The request was returned to the operator.", Mail(Address("Previous"), High).TextBody);
            Assert.StartsWith("The request was returned to the operator.The previous solver was Previous " + u + ".", Mail(Address("Operator"), High).TextBody);
            // The service also records the operator mail as an act of the ticket, with the
            // operator among its recipients.
            Assert.Equal(1, (int)ServiceDatabase.Scalar("SELECT COUNT(*) FROM tAct WHERE liActHdTicketId = @p0 AND sActToEmail LIKE @p1", ticket, "%" + Address("Operator") + "%"));
        }

        [Fact]
        public void ASectionThatDoesNotNotifyOnPassingQueuesNothing()
        {
            int previous = Person("Previous"), next = Person("Next");
            // This is the same passing as the earlier test, but in a section with notification
            // switched off, so neither solver gets mail.
            Ticket(next, false);

            Service.Call("NotifyOnHdTicketPassed", ("actId", Act(Person("Manager"), "Passed")), ("oldSolverPersonId", previous), ("newSolverPersonId", next),
                ("oldSolverGroupId", 0), ("newSolverGroupId", 0), ("message", "Please take over"));

            Assert.Equal(0, Queued(Address("Previous")));
            Assert.Equal(0, Queued(Address("Next")));
        }

        [Fact]
        public void NotifyOnHdTicketHdSectionChangedMailsTheSolverOfTheTicketInItsNewSection()
        {
            int solver = Person("Solver");
            Ticket(solver);
            int network = Section("Network");
            // The ticket is moved before the call, and the mail goes out from the new section's
            // address.
            ServiceDatabase.Scalar("UPDATE tHdTicket SET liHdTicketHdSectionId = @p0 WHERE iHdTicketId = @p1", network, ticket);

            Service.Call("NotifyOnHdTicketHdSectionChanged", ("actId", Act(Person("Manager"), "Moved")), ("oldHdSectionId", section), ("newHdSectionId", network), ("message", "Wrong service"));

            MimeMessage mail = Mail(Address("Solver"), High);
            Assert.Equal(Address("Network"), mail.From.Mailboxes.Single().Address);
            Assert.StartsWith("The request was moved to the service Network " + u + ". \n\nMessage:\nWrong service", mail.TextBody);
        }

        [Fact]
        public void NotifyOnHdTicketDeadlineChangedTellsTheRequesterAndParticipantsOfASetChangedAndCancelledDeadlineThenTheSubscribers()
        {
            int solver = Person("Solver");
            Ticket(solver);
            ServiceDatabase.Scalar("INSERT INTO TicketRequestParticipant (TicketId, PersonId) VALUES (@p0, @p1)", ticket, Person("Participant"));
            Subscribe(Person("Subscriber"));
            int act = Act(solver, "Deadline");

            // An old deadline of MinValue means there was none before, so this call reports a new
            // deadline. The next call reports a one-day change, and the third, with MinValue as
            // the new deadline, reports a cancellation.
            Service.Call("NotifyOnHdTicketDeadlineChanged", ("actId", act), ("oldDeadline", DateTime.MinValue), ("newDeadline", Deadline), ("message", "Parts ordered"));
            Service.Call("NotifyOnHdTicketDeadlineChanged", ("actId", act), ("oldDeadline", Deadline), ("newDeadline", Deadline.AddDays(1)), ("message", "Parts late"));
            Service.Call("NotifyOnHdTicketDeadlineChanged", ("actId", act), ("oldDeadline", Deadline.AddDays(1)), ("newDeadline", DateTime.MinValue), ("message", "No parts"));

            string[] texts = Mails(Address("Requester") + "; " + Address("Participant"), High).Select(m => m.TextBody).ToArray();
            Assert.Equal(3, texts.Length);
            // The requester's zone shows the 12:00 deadline as 13:00, and the second text shows
            // one day later.
            Assert.StartsWith("Your request will be solved by 03/01/2024 13:00. \n\nMessage:\nParts ordered", texts[0]);
            Assert.StartsWith("The deadline of your request was changed to 03/02/2024 13:00. \n\nMessage:\nParts late", texts[1]);
            Assert.StartsWith("The deadline of your request was canceled.\n\nMessage:\nNo parts", texts[2]);
            // Subscribers get one mail per call, three in all.
            Assert.Equal(3, Queued(Address("Subscriber")));
        }

        [Fact]
        public void NotifySubscribersOnHdTicketDeadlineChangedTellsEachSubscriberTheDeadlineInHisTimeZone()
        {
            Ticket(Person("Solver"));
            // New York is five hours behind UTC at the deadline, so 12:00 is expected as 07:00
            // below.
            Subscribe(Person("Subscriber", "America/New_York"));
            int act = Act(requester, "Deadline");

            Service.Call("NotifySubscribersOnHdTicketDeadlineChanged", ("actId", act), ("newDeadline", Deadline), ("message", "Parts ordered"));
            // MinValue as the new deadline means a cancellation, which gives the second text.
            Service.Call("NotifySubscribersOnHdTicketDeadlineChanged", ("actId", act), ("newDeadline", DateTime.MinValue), ("message", "No parts"));

            string[] texts = Mails(Address("Subscriber"), Low).Select(m => m.TextBody).ToArray();
            Assert.StartsWith("The deadline of the request #" + u + " was changed to 03/01/2024 07:00.\n\nMessage:\nParts ordered", texts[0]);
            Assert.StartsWith("The deadline of the request #" + u + " was canceled.", texts[1]);
        }

        [Fact]
        public void NotifyUserOnMessageRejectedRepliesToTheSender()
        {
            section = Section("hd");

            // A mail sent to the section's address, whose subject already carries both reply and
            // forward prefixes.
            Service.Call("NotifyUserOnMessageRejected", ("hdSectionId", section), ("fromName", "Stranger"), ("fromEmail", Address("Stranger")), ("mailTo", Address("hd")),
                ("mailSent", "2024-01-15 10:00"), ("mailMessageId", "<m1@example.com>"), ("mailSubject", "Re: FW: Printer"), ("mailBody", "Fix it"));

            MimeMessage mail = Mail(Address("Stranger"), Low);
            // The Re: and FW: prefixes collapse into a single "RE: ".
            Assert.Equal("RE: Printer", mail.Subject);
            Assert.Equal("auto-replied", mail.Headers["Auto-Submitted"]);
            // MimeKit's InReplyTo gives the id without the angle brackets that were sent in
            // mailMessageId.
            Assert.Equal("m1@example.com", mail.InReplyTo);
            // The reply quotes the section's name and the phone number set by Section.
            Assert.StartsWith("Your request was rejected because you are not permitted to use this service.\n\nhd " + u + "\nPhone: +420 555 123", mail.TextBody);
            Assert.Contains("Fix it", mail.TextBody);
        }

        [Fact]
        public void NotifyUserOnOpenRejectedRepliesOnceAfterTheReopeningPeriodAndRecordsTheReply()
        {
            Ticket(null);
            // Reopening is allowed for five days and the ticket was resolved thirty days ago, so
            // any reopening mail is refused.
            ServiceDatabase.Scalar("UPDATE tHdSection SET nHdSectionUserReopenDays = 5 WHERE iHdSectionId = @p0", section);
            ServiceDatabase.Scalar("UPDATE tHdTicket SET dHdTicketResolved = DATEADD(d, -30, GETUTCDATE()) WHERE iHdTicketId = @p0", ticket);
            // Two calls from the requester show that only one reply is sent; the third comes from
            // the section's own address, which gets no reply.
            foreach (string sender in new[] { "Requester", "Requester", "hd" })
            {
                Service.Call("NotifyUserOnOpenRejected", ("ticketId", ticket), ("hdSectionId", section), ("fromName", "Requester"), ("fromEmail", Address(sender)),
                    ("mailTo", Address("hd")), ("mailSent", "2024-01-15 10:00"), ("mailMessageId", "<m2@example.com>"), ("mailSubject", "RE: #" + u + " Printer broken"),
                    ("mailBody", "Broken again"), ("ticketMark", "#new" + u));
            }

            MimeMessage mail = Mail(Address("Requester"), Normal);
            Assert.Equal("RE: #" + u + " Printer broken", mail.Subject);
            // The reply names the new ticket mark that was passed as ticketMark.
            Assert.StartsWith("The request cannot be opened again. Your message was recorded as the new request #new" + u + ".", mail.TextBody);
            Assert.Equal(0, Queued(Address("hd")));
            // The reply is recorded as an act of kind 1 addressed to the requester, carrying the
            // auto-replied marker.
            Assert.Equal("auto-replied", ServiceDatabase.Scalar("SELECT sActAutoSubmitted FROM tAct WHERE liActHdTicketId = @p0 AND liActKindId = 1 AND sActToEmail = @p1", ticket, Address("Requester")));
        }
    }
}
