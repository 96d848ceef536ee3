/*
 * Checks the e-mail that the help-desk web service queues for ticket events. Each test builds its
 * section, people, ticket and relations directly in the database, calls one notification operation
 * through Service.Call, and reads the resulting MailQueue and tAct rows. Ticket() must run first,
 * because it fills the shared id fields that Act, NewTicket and the assertions depend on. Person
 * names, addresses and message tags all carry the suffix u, so Mail and Queued find only the
 * current test's messages. Every call runs inside With, which supplies an SmtpServer setting when
 * the database has none.
 */
using System;
using Xunit;
using static Mimerex.Tests.WebService.ServiceDatabase;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// The notifications on ticket creation, state change, resolution and messages, read from the mail queue (MailQueue).
    /// </summary>
    public class TicketNotificationTests
    {
        /// <summary>
        /// Eight hex digits of a new GUID. xUnit builds a new instance for each test, so each test
        /// gets its own suffix, and its rows, addresses and tags do not collide with those of other
        /// tests or earlier runs.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Ids set by Ticket(). They stay 0 until it runs, and Act and NewTicket rely on solver,
        /// section and requester already being set.
        /// </summary>
        private int section, requester, solver, subscriber, ticket, act;

        private string Address(string name)
        {
            // The name keeps its case here, e.g. Address("Requester") gives
            // Requester-<u>@example.com. Setup and mail lookups build the same string through this
            // method, so they match.
            return name + "-" + u + "@example.com";
        }

        private int Person(string name)
        {
            // The person is stored as the name plus the suffix, which is the form the expected
            // subjects use, e.g. "Requester " + u.
            return Insert("INSERT INTO tPerson (sPerson, sPersonEmail) VALUES (@p0, @p1)", name + " " + u, Address(name));
        }

        /// <summary>
        /// An e-mail act of the ticket from the person (the requester or the solver).
        /// </summary>
        private int Act(int ticketId, int from, string text, string to = null, string cc = null)
        {
            // The subject is always 'Printer broken' and the kind is always 1. The sender address
            // is the solver's when from is the solver, and the requester's for any other id. from
            // fills both the sending and the creating person, since @p5 is used twice.
            return Insert("INSERT INTO tAct (liActHdTicketId, liActKindId, sAct, mActNotice, sActFromEmail, sActTo, sActCc, liActFromPersonId, CreatedByPersonId) "
                + "VALUES (@p0, 1, 'Printer broken', @p1, @p2, @p3, @p4, @p5, @p5)", ticketId, text, Address(from == solver ? "Solver" : "Requester"), to, cc, from);
        }

        private int NewTicket(string tag, int? solverId, DateTime? resolved = null)
        {
            // The requester's id, name and address come from the fields, so Ticket() must have set
            // section and requester. A null solverId leaves the ticket unassigned, and a null
            // resolved leaves it open.
            int id = Insert("INSERT INTO tHdTicket (sHdTicketMessageTag, sHdTicket, liHdTicketHdSectionId, liHdTicketUserPersonId, sHdTicketUser, sHdTicketUserEmail, liHdTicketSolverPersonId, dHdTicketResolved) "
                + "VALUES (@p0, 'Printer broken', @p1, @p2, @p3, @p4, @p5, @p6)", tag, section, requester, "Requester " + u, Address("Requester"), solverId, resolved);
            // Creates the ticket's first act from the requester and links it as the starting act,
            // which is the act the creation and resolution notifications are called with.
            ServiceDatabase.Scalar("UPDATE tHdTicket SET liHdTicketStartingActId = @p0 WHERE iHdTicketId = @p1", Act(id, requester, "My printer is broken."), id);
            return id;
        }

        /// <summary>
        /// A section (reopening 7 days), its own solver, a requester, the ticket (with the solver or unassigned) and a subscriber of it.
        /// </summary>
        private void Ticket(bool assigned)
        {
            // The section's own address is the hd address. Its 7 reopen days feed the reopen
            // deadline checked in the resolution test.
            section = Insert("INSERT INTO tHdSection (sHdSection, sHdSectionEmail, nHdSectionUserReopenDays) VALUES (@p0, @p1, 7)", "Section " + u, Address("hd"));
            requester = Person("Requester");
            solver = Person("Solver");
            subscriber = Person("Subscriber");
            // Registering the solver as a solver of the section is what lets an unassigned ticket
            // reach them in the creation test.
            ServiceDatabase.Scalar("INSERT INTO HdSectionSolver (HdSectionId, PersonId) VALUES (@p0, @p1)", section, solver);
            // The tag is "#" plus the suffix, so subjects read "#<u> Printer broken".
            ticket = NewTicket("#" + u, assigned ? solver : (int?)null);
            // Reads back the starting act that NewTicket linked.
            act = (int)ServiceDatabase.Scalar("SELECT liHdTicketStartingActId FROM tHdTicket WHERE iHdTicketId = @p0", ticket);
            // The subscriber is attached to the ticket only, so they are neither requester nor
            // solver and show what plain subscribers receive.
            ServiceDatabase.Scalar("INSERT INTO Subscriber (TicketId, PersonId) VALUES (@p0, @p1)", ticket, subscriber);
        }

        private static int Queued(string address)
        {
            // Counts messages whose recipient list contains the address anywhere, so a message
            // with several recipients is counted once for each of them.
            return (int)ServiceDatabase.Scalar("SELECT COUNT(*) FROM MailQueue WHERE Recipients LIKE @p0", "%" + address + "%");
        }

        /// <summary>
        /// The one message queued for exactly these recipients, with this subject: its MIME, quoted-printable undone.
        /// </summary>
        private static string Mail(string recipients, string subject)
        {
            // Exactly one message must match the whole Recipients text. A list such as "a; b"
            // therefore has to be given in the same order and with the same separator.
            Assert.Equal(1, (int)ServiceDatabase.Scalar("SELECT COUNT(*) FROM MailQueue WHERE Recipients = @p0", recipients));
            Assert.Equal(subject, ServiceDatabase.Scalar("SELECT Subject FROM MailQueue WHERE Recipients = @p0", recipients));
            // Only soft line breaks (=\r\n) and encoded equals signs (=3D) are undone, which is
            // enough for the asserted phrases and HTML attributes. Other quoted-printable escapes
            // stay encoded.
            return ((string)ServiceDatabase.Scalar("SELECT Mime FROM MailQueue WHERE Recipients = @p0", recipients)).Replace("=\r\n", "").Replace("=3D", "=");
        }

        /// <summary>
        /// Runs the test with the setting in tProperty, set for it when missing and then removed (SmtpServer: mail is sent only with it).
        /// </summary>
        private static void With(string property, object value, Action test)
        {
            // An existing setting is left with its own value and is not removed afterwards; only a
            // setting this call inserts is deleted.
            bool add = (int)ServiceDatabase.Scalar("SELECT COUNT(*) FROM tProperty WHERE sProperty = @p0", property) == 0;
            if (add)
            {
                // A string value goes to sPropertyValue and an int to iPropertyValue. The as casts
                // leave the other column null.
                ServiceDatabase.Scalar("INSERT INTO tProperty (sProperty, sPropertyValue, iPropertyValue) VALUES (@p0, @p1, @p2)", property, value as string, value as int?);
            }
            try
            {
                test();
            }
            finally
            {
                // Runs in finally, so an assertion failing inside test still removes the inserted
                // setting.
                if (add)
                {
                    ServiceDatabase.Scalar("DELETE FROM tProperty WHERE sProperty = @p0", property);
                }
            }
        }

        [Fact]
        public void NotifyOnHdTicketCreatedConfirmsToTheRequesterAndTellsTheSectionSolversOfAnUnassignedTicket()
        {
            // The ticket starts without a solver, so the creation notice has to go to the
            // section's solvers.
            Ticket(false);
            With("SmtpServer", "127.0.0.1", () =>
            {
                Service.Call("NotifyOnHdTicketCreated", ("actId", act), ("notifyUser", true));

                // The requester's confirmation carries the tag and subject. The solvers' subject
                // adds the requester's name in parentheses.
                string confirmation = Mail(Address("Requester"), "#" + u + " Printer broken");
                Assert.Contains("Your request was recorded. The request ID is #" + u + ".", confirmation);
                Assert.Contains("Service: Section " + u, confirmation);
                string mail = Mail(Address("Solver"), "#" + u + " Printer broken (Requester " + u + ")");
                Assert.Contains("A new request was received.", mail);
                Assert.Contains("My printer is broken.", mail);
                // Subscribers get nothing on creation.
                Assert.Equal(0, Queued(Address("Subscriber")));

                // Assigns the solver and calls again with notifyUser false. Both counts staying at
                // 1 shows this second call queues nothing for either address.
                ServiceDatabase.Scalar("UPDATE tHdTicket SET liHdTicketSolverPersonId = @p0 WHERE iHdTicketId = @p1", solver, ticket);
                Service.Call("NotifyOnHdTicketCreated", ("actId", act), ("notifyUser", false));
                Assert.Equal(1, Queued(Address("Requester")));
                Assert.Equal(1, Queued(Address("Solver")));
            });
        }

        [Fact]
        public void NotifyOnHdTicketStateChangeSendsTheStateTemplateToRequesterAndSubscriberAndRecordsItInTheHistory()
        {
            Ticket(true);
            // The template's placeholders are expected to be filled with the tag, the state name
            // and the comment's text. Its HTML is expected as plain text, with a line break
            // between the paragraph and the comment.
            int state = Insert("INSERT INTO TicketState (Name, SendNotificationForRequester, RequesterTemplate) VALUES (@p0, 1, '<p>[$RequestNumber$] is [$State$].</p>[$Comment$]')", "Waiting " + u);
            int comment = Act(ticket, solver, "Which model is it?");
            With("SmtpServer", "127.0.0.1", () =>
            {
                Service.Call("NotifyOnHdTicketStateChange", ("ticketId", ticket), ("actId", comment), ("isAfterApproval", false), ("stateId", state));

                string mail = Mail(Address("Requester"), "#" + u + " Printer broken");
                Assert.Contains("#" + u + " is Waiting " + u + ".\r\nWhich model is it?", mail);
                Assert.Contains("Which model is it?", Mail(Address("Subscriber"), "#" + u + " Printer broken"));
                // Sending the state mail also writes the requester's name into the comment act's
                // sActTo.
                Assert.Equal("Requester " + u, ServiceDatabase.Scalar("SELECT sActTo FROM tAct WHERE iActId = @p0", comment));

                // Without actId, the call records a kind 11 act of its own, addressed to the
                // requester and titled with the tag and subject.
                Service.Call("NotifyOnHdTicketStateChange", ("ticketId", ticket), ("isAfterApproval", false), ("stateId", state));
                Assert.Equal("#" + u + " Printer broken", ServiceDatabase.Scalar("SELECT sAct FROM tAct WHERE liActHdTicketId = @p0 AND liActKindId = 11 AND sActToEmail = @p1", ticket, Address("Requester")));
            });
        }

        [Fact]
        public void NotifyOnHdTicketStateChangeSendsNothingForAStateThatDoesNotNotifyTheRequester()
        {
            Ticket(true);
            // The state is put on the ticket and no stateId is passed, so the service has to use
            // the ticket's current state.
            int state = Insert("INSERT INTO TicketState (Name, SendNotificationForRequester) VALUES (@p0, 0)", "Silent " + u);
            ServiceDatabase.Scalar("UPDATE tHdTicket SET TicketStateId = @p0 WHERE iHdTicketId = @p1", state, ticket);
            With("SmtpServer", "127.0.0.1", () =>
            {
                Service.Call("NotifyOnHdTicketStateChange", ("ticketId", ticket), ("isAfterApproval", false));

                Assert.Equal(0, Queued(Address("Requester")));
                Assert.Equal(0, Queued(Address("Subscriber")));
                // Nothing is recorded either: the ticket gets no kind 11 act.
                Assert.Equal(0, (int)ServiceDatabase.Scalar("SELECT COUNT(*) FROM tAct WHERE liActHdTicketId = @p0 AND liActKindId = 11", ticket));
            });
        }

        [Fact]
        public void NotifyOnHdTicketResolvedMailsRequesterWithParticipantsThenSubscribersWithTheCancelLink()
        {
            Ticket(true);
            // Ticket() gave the section 7 reopen days, so the resolved time set here plus 7 days
            // gives the deadline in the expected text, printed month first.
            ServiceDatabase.Scalar("UPDATE tHdTicket SET dHdTicketResolved = '2024-03-01 10:00' WHERE iHdTicketId = @p0", ticket);
            // The participant is expected on the same mail as the requester, joined with "; ".
            ServiceDatabase.Scalar("INSERT INTO TicketRequestParticipant (TicketId, PersonId) VALUES (@p0, @p1)", ticket, Person("Participant"));
            With("SmtpServer", "127.0.0.1", () =>
            {
                Service.Call("NotifyOnHdTicketResolved", ("actId", act), ("message", "Replaced the toner."), ("htmlMessage", ""));

                string mail = Mail(Address("Requester") + "; " + Address("Participant"), "#" + u + " Printer broken");
                Assert.Contains("Your request was resolved.\r\n\r\nFinal report:\r\nReplaced the toner.", mail);
                Assert.Contains("You can reopen the request until 03/08/2024", mail);
                // The requester's mail must contain no text with "satisf".
                Assert.DoesNotContain("satisf", mail);
                mail = Mail(Address("Subscriber"), "#" + u + " Printer broken");
                Assert.Contains("The request #" + u + " was resolved.", mail);
                // Subscribers get a separate mail whose unsubscribe link carries the ticket id and
                // the subscriber's person id.
                Assert.Contains("/Ticket/Unsubscribe/" + ticket + "?personId=" + subscriber, mail);
            });
        }

        [Fact]
        public void NotifyOnHdTicketResolvedMailsTheAddressOfAGuestRequester()
        {
            Ticket(true);
            // Removes the requester's person id and leaves only an address, so the mail has to go
            // to that address.
            ServiceDatabase.Scalar("UPDATE tHdTicket SET liHdTicketUserPersonId = NULL, sHdTicketUserEmail = @p0 WHERE iHdTicketId = @p1", Address("Guest"), ticket);
            With("SmtpServer", "127.0.0.1", () =>
            {
                Service.Call("NotifyOnHdTicketResolved", ("actId", act), ("message", "Done."), ("htmlMessage", ""));

                Assert.Contains("Your request was resolved.", Mail(Address("Guest"), "#" + u + " Printer broken"));
            });
        }

        [Fact]
        public void NotifySubscribersOnHdTicketResolvedUsesTheCustomTemplateWhenOneIsDefined()
        {
            Ticket(true);
            // The template is found by this name. It is deleted in finally so it does not outlive
            // the test.
            string name = "NotifyUserOnHdTicketResolved";
            ServiceDatabase.Scalar("INSERT INTO NotificationTemplate (Name, Subject, Body) VALUES (@p0, 'Solved: [$RequestNumber$]', '<p>We solved [$Subject$]:</p>[$Message$][$FeedbackGeneralForm$]')", name);
            try
            {
                With("SmtpServer", "127.0.0.1", () =>
                {
                    Service.Call("NotifySubscribersOnHdTicketResolved", ("actId", act), ("message", "Replaced the toner."), ("htmlMessage", "<p>Replaced the <b>toner</b>.</p>"));

                    string mail = Mail(Address("Subscriber"), "Solved: #" + u);
                    // Subject and body come from the template: [$Subject$] becomes the ticket
                    // subject and [$Message$] the plain message text.
                    Assert.Contains("We solved Printer broken:\r\nReplaced the toner.", mail);
                    Assert.Contains("you are subscribed to the request", mail);
                    // The [$FeedbackGeneralForm$] placeholder must yield no text containing
                    // "Feedback" for a subscriber, and the requester gets no mail from this call.
                    Assert.DoesNotContain("Feedback", mail);
                    Assert.Equal(0, Queued(Address("Requester")));
                });
            }
            finally
            {
                ServiceDatabase.Scalar("DELETE FROM NotificationTemplate WHERE Name = @p0", name);
            }
        }

        [Fact]
        public void NotifyOnMessageSentForwardsTheRequesterMessageToTheSolverAndTheSolverMessageToTheRequester()
        {
            Ticket(true);
            // Both messages go to the section's hd address. The requester's message should reach
            // the solver, and the solver's message should reach the requester.
            int fromRequester = Act(ticket, requester, "It is an HP 2000.", Address("hd"));
            int fromSolver = Act(ticket, solver, "Please restart it.", Address("hd"));
            // ForwardMessageToRequester is given as an int, so it lands in iPropertyValue. The
            // nested With calls keep both settings in place for the whole test.
            With("SmtpServer", "127.0.0.1", () => With("ForwardMessageToRequester", 1, () =>
            {
                Service.Call("NotifyOnMessageSent", ("actId", fromRequester), ("sendNewMessageNotification", 0));

                // Forwards get an "FW: " prefix on the solver-style subject that includes the
                // requester's name.
                string mail = Mail(Address("Solver"), "FW: #" + u + " Printer broken (Requester " + u + ")");
                Assert.Contains("A new message was received in the request #" + u + ".", mail);
                Assert.Contains("It is an HP 2000.", mail);
                Assert.Equal(0, Queued(Address("Requester")));
                // With sendNewMessageNotification 0, the subscriber still gets one message.
                Assert.Equal(1, Queued(Address("Subscriber")));

                Service.Call("NotifyOnMessageSent", ("actId", fromSolver), ("sendNewMessageNotification", 0));

                Assert.Contains("Please restart it.", Mail(Address("Requester"), "FW: #" + u + " Printer broken (Requester " + u + ")"));
                // The solver's count stays at 1, so their own message is not sent back to them.
                Assert.Equal(1, Queued(Address("Solver")));
                // The solver's act gets the requester appended to its To line as "Name" <address>,
                // after the original hd address.
                Assert.Equal(Address("hd") + "; \"Requester " + u + "\" <" + Address("Requester") + ">", ServiceDatabase.Scalar("SELECT sActTo FROM tAct WHERE iActId = @p0", fromSolver));
            }));
        }

        [Fact]
        public void NotifySubscribersOnMessageSentSkipsTheSubscribersTheMessageWasAddressedTo()
        {
            Ticket(true);
            // A second subscriber, who is copied on the message.
            ServiceDatabase.Scalar("INSERT INTO Subscriber (TicketId, PersonId) VALUES (@p0, @p1)", ticket, Person("Copied"));
            // The text contains angle brackets to show escaping in the HTML part. The message is
            // addressed to the requester, with the new subscriber in Cc.
            int message = Act(ticket, solver, "Please restart <it>.", Address("Requester"), Address("Copied"));
            With("SmtpServer", "127.0.0.1", () => With("HTMLNotifications", 1, () =>
            {
                Service.Call("NotifySubscribersOnMessageSent", ("actId", message));

                string mail = Mail(Address("Subscriber"), "#" + u + " Printer broken");
                // The raw text must appear in the plain part and its escaped form in the HTML
                // part, which HTMLNotifications turns on.
                Assert.Contains("A new message was sent in the request #" + u + ".\r\nPlease restart <it>.", mail);
                Assert.Contains("Please restart &lt;it&gt;.", mail);
                // The subscriber in Cc gets no notice.
                Assert.Equal(0, Queued(Address("Copied")));
            }));
        }

        [Fact]
        public void NotifyOnReplyReceivedTellsTheSenderOfTheOriginalMessage()
        {
            Ticket(true);
            // The solver's question goes to the requester, and the requester's reply goes to the
            // hd address.
            int question = Act(ticket, solver, "Which model is it?", Address("Requester"));
            int reply = Act(ticket, requester, "It is an HP 2000.", Address("hd"));
            With("SmtpServer", "127.0.0.1", () =>
            {
                Service.Call("NotifyOnReplyReceived", ("originalActId", question), ("replyActId", reply));

                // The reply is forwarded to the solver, who sent the original act.
                string mail = Mail(Address("Solver"), "FW: #" + u + " Printer broken (Requester " + u + ")");
                Assert.Contains("A reply was received in the request #" + u + ": Reply", mail);
                Assert.Contains("It is an HP 2000.", mail);
            });
        }

        [Fact]
        public void NotifyOnChildOrBlocksResolvedTicketTellsTheParentAndTheBlockedTicketWithTheOpenCounts()
        {
            Ticket(true);
            // A separate solver for the blocked ticket, so its mail can be told apart from the
            // parent's.
            int other = Person("Other");
            // One ticket that is already resolved and one assigned to the other person. Both reuse
            // the section and requester from Ticket().
            int resolved = NewTicket("#c" + u, null, DateTime.UtcNow);
            int blocked = NewTicket("#b" + u, other);
            // The main ticket gets two type 2 relations: one to the resolved ticket and one to a
            // new open ticket. The resolved ticket gets a type 4 relation to the blocked one. The
            // open ticket is why the parent's count below reads 1.
            foreach (var (begin, end, type) in new[] { (ticket, resolved, 2), (ticket, NewTicket("#o" + u, null), 2), (resolved, blocked, 4) })
            {
                ServiceDatabase.Scalar("INSERT INTO TicketRelation (BeginHdTicketId, EndHdTicketId, TicketRelationTypeId) VALUES (@p0, @p1, @p2)", begin, end, type);
            }
            With("SmtpServer", "127.0.0.1", () =>
            {
                Service.Call("NotifyOnChildOrBlocksResolvedTicket", ("resolvedTicketId", resolved));

                // The parent's solver is told of the resolved subordinate request, with 1 open
                // subordinate (the "#o" ticket) and 0 blocking.
                Assert.Contains("The subordinate request #c" + u + " Printer broken was resolved. Open subordinate requests: 1, open blocking requests: 0.",
                    Mail(Address("Solver"), "#" + u + " Printer broken"));
                // The parent's subscriber gets a mail as well.
                Assert.Contains("Printer broken", Mail(Address("Subscriber"), "#" + u + " Printer broken"));
                // The blocked ticket's solver gets a mail with both counts at 0.
                Assert.Contains(", which was blocking this request, was resolved. Open subordinate requests: 0, open blocking requests: 0.",
                    Mail(Address("Other"), "#b" + u + " Printer broken"));
            });
        }
    }
}
