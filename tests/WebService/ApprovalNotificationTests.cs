/*
 * Drives the service's approval notification calls and checks what they put into the MailQueue
 * table. Each test seeds its own section, people, ticket with a starting act, and a one-step
 * approval through the private helpers. Every name and address carries the per-instance suffix, so
 * recipient queries match only this test's rows. Ticket must run before Item, because Item reads
 * the approval and schema item ids that Ticket stores in fields. After the service call, Queued
 * counts mails per recipient address, and Mail parses the single queued MIME message with MimeKit
 * so the test can assert on subject, sender, body and attachments.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Xunit;
using static Mimerex.Tests.WebService.ServiceDatabase;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// The approval notifications, read from the mail queue (MailQueue) of the started service.
    /// </summary>
    public class ApprovalNotificationTests
    {
        /// <summary>
        /// Eight hex characters of a new GUID. xUnit creates a new instance for each test, so each
        /// test gets its own suffix, used in names, addresses and the message tag.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Ids set by Ticket and read by Item and the tests; they stay zero until Ticket runs.
        /// </summary>
        private int section, requester, ticket, approval, schemaItem;

        private string Address(string name)
        {
            // Two people given the same name get the same address, which the deputy and mailbox
            // cases use to share an address on purpose.
            return name + "-" + u + "@example.com";
        }

        private int Person(string name, string address = null)
        {
            // An explicit address lets a person share someone else's address; otherwise it is
            // derived from the name. The display name gets the suffix, which is why expected texts
            // read "Approver " followed by the suffix.
            return Insert("INSERT INTO tPerson (sPerson, sPersonEmail) VALUES (@p0, @p1)", name + " " + u, address ?? Address(name));
        }

        private int Role(params int[] members)
        {
            // Creates a group with the suffixed name and adds each given person id as a member;
            // with no arguments the group stays empty.
            int role = Insert("INSERT INTO tRole (sRole) VALUES (@p0)", "Group " + u);
            foreach (int member in members)
            {
                ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, @p1)", role, member);
            }
            return role;
        }

        /// <summary>
        /// A section, a requester and a ticket (solver, solver group or neither) with its starting act and an approval of one step.
        /// </summary>
        private void Ticket(int? solver, int? solverGroup = null)
        {
            // The section's address is Address("hd"). The tests expect it as the sender of
            // notifications and never as a recipient.
            section = Insert("INSERT INTO tHdSection (sHdSection, sHdSectionEmail) VALUES (@p0, @p1)", "Section " + u, Address("hd"));
            requester = Person("Requester");
            // Solver and solver group are nullable, so a null leaves that column NULL. The message
            // tag "#" plus the suffix is what the expected subjects start with.
            ticket = Insert("INSERT INTO tHdTicket (sHdTicketMessageTag, sHdTicket, liHdTicketHdSectionId, liHdTicketUserPersonId, liHdTicketSolverPersonId, SolverGroupRoleId, dHdTicket) "
                + "VALUES (@p0, 'Printer broken', @p1, @p2, @p3, @p4, '2024-01-15 10:00')", "#" + u, section, requester, solver, solverGroup);
            // The starting act holds the requester's text that the notifications quote. It is
            // inserted before the update below, which points the ticket at it.
            int act = Insert("INSERT INTO tAct (liActHdTicketId, liActKindId, sAct, mActNotice, sActFrom, sActFromEmail, liActFromPersonId) VALUES (@p0, 1, 'Printer broken', 'My printer is broken.', 'Requester', @p1, @p2)",
                ticket, Address("Requester"), requester);
            ServiceDatabase.Scalar("UPDATE tHdTicket SET liHdTicketStartingActId = @p0 WHERE iHdTicketId = @p1", act, ticket);
            // The section id doubles as the approval schema id. The schema item of order 1 below
            // is inserted under the same id, so that single step belongs to this approval.
            approval = Insert("INSERT INTO tHdTicketApproval (liHdTicketApprovalHdTicketId, liHdTicketApprovalApprovalSchemaId, dHdTicketApprovalStarted) VALUES (@p0, @p1, GETUTCDATE())", ticket, section);
            schemaItem = Insert("INSERT INTO tApprovalSchemaItem (liApprovalSchemaItemApprovalSchemaId, iApprovalSchemaItemOrder, AuthorityRequester) VALUES (@p0, 1, 1)", section);
        }

        private int Item(int approver, int? result = null, string notes = null)
        {
            // A null result is stored as 0, which the tests use for an item nobody has decided
            // yet.
            return Insert("INSERT INTO tHdTicketApprovalItem (liHdTicketApprovalItemHdTicketApprovalId, liHdTicketApprovalItemApprovalSchemaItemId, liHdTicketApprovalItemPersonId, "
                + "liHdTicketApprovalItemHdTicketApprovalItemResultId, mHdTicketApprovalItemNotes) VALUES (@p0, @p1, @p2, @p3, @p4)", approval, schemaItem, approver, result ?? 0, notes);
        }

        private static int Queued(string address)
        {
            // Recipients is compared as a whole value, so each count covers rows addressed to
            // exactly this one address.
            return (int)ServiceDatabase.Scalar("SELECT COUNT(*) FROM MailQueue WHERE Recipients = @p0", address);
        }

        private static MimeMessage Mail(string address)
        {
            // Exactly one queued row is required, so a duplicate mail fails here instead of one
            // row being picked at random.
            Assert.Equal(1, Queued(address));
            string mime = (string)ServiceDatabase.Scalar("SELECT Mime FROM MailQueue WHERE Recipients = @p0", address);
            // Every mail checked through this helper must have been queued with priority 1000.
            Assert.Equal(1000, (int)ServiceDatabase.Scalar("SELECT Priority FROM MailQueue WHERE Recipients = @p0", address));
            // The stored MIME text is turned back into UTF-8 bytes and parsed by MimeKit.
            return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mime)));
        }

        [Fact]
        public void NotifyOnHdTicketApprovalItemMailsEachApproverOfTheStepOncePerAddressButNoSectionMailbox()
        {
            Ticket(null);
            int first = Item(Person("Approver"));
            // The deputy shares the approver's address; Mail later requires one row for it,
            // proving the address is mailed only once.
            Item(Person("Deputy", Address("Approver")));
            Item(Person("Other"));
            // A person whose address is the section mailbox; the test expects nothing queued for
            // that address.
            Item(Person("Mailbox", Address("hd")));

            // Only the first item's id is passed, yet the other approvers of the same step are
            // expected to be mailed as well.
            Service.Call("NotifyOnHdTicketApprovalItem", ("ticketApprovalItemId", first), ("personId", 0));

            MimeMessage mail = Mail(Address("Approver"));
            Assert.Equal("For approval: #" + u + " Printer broken", mail.Subject);
            Assert.Equal(Address("hd"), mail.From.Mailboxes.Single().Address);
            Assert.Contains("My printer is broken.", mail.TextBody);
            // The body must carry no image parts.
            Assert.Empty(mail.BodyParts.Where(p => p.ContentType.MediaType == "image"));
            Assert.Equal(1, Queued(Address("Other")));
            Assert.Equal(0, Queued(Address("hd")));
        }

        [Fact]
        public void NotifyOnHdTicketAcceptedMailsTheSolverTheNoteTicketTableInHisTimeZoneAndDocuments()
        {
            int solver = Person("Solver");
            // The time zone is set before the call so that the ticket table is rendered in it.
            ServiceDatabase.Scalar("UPDATE tPerson SET TimeZoneId = 'Europe/Prague' WHERE iPersonId = @p0", solver);
            Ticket(solver);
            // The item's notes are expected to appear under "Comment:" in the mail.
            int item = Item(Person("Approver"), 1, "Fine by me");
            // The document is tied to the approval item and is expected as the mail's only
            // attachment.
            ServiceDatabase.Scalar("INSERT INTO tDocument (HdTicketApprovalItemId, sDocument, sDocumentContentType, oDocument) VALUES (@p0, 'offer.txt', 'text/plain', @p1)", item, Encoding.ASCII.GetBytes("offer"));

            Service.Call("NotifyOnHdTicketAccepted", ("ticketApprovalItemId", item));

            MimeMessage mail = Mail(Address("Solver"));
            Assert.Equal("#" + u + " Printer broken (Requester " + u + ")", mail.Subject);
            Assert.StartsWith("The request was accepted.", mail.TextBody);
            Assert.Contains("Comment:\nFine by me", mail.TextBody);
            Assert.Contains("Request number: #" + u, mail.TextBody);
            // The expected time is one hour later than the stored dHdTicket value, so the table
            // shows the time converted into the solver's zone.
            Assert.Contains("Created: 01/15/2024 11:00", mail.TextBody);
            Assert.Contains("Original message", mail.TextBody);
            Assert.Equal("offer.txt", mail.Attachments.Single().ContentDisposition.FileName);
        }

        [Fact]
        public void NotifyOnHdTicketRejectedMailsTheSolverGroupWhenTheTicketHasNoSolver()
        {
            // The ticket has no solver but a group of two members, so both members must be mailed.
            Ticket(null, Role(Person("Member"), Person("Colleague")));
            int item = Item(Person("Approver"), 2, "Too expensive");

            Service.Call("NotifyOnHdTicketRejected", ("ticketApprovalItemId", item));

            Assert.Contains("Too expensive", Mail(Address("Member")).TextBody);
            Assert.Equal(1, Queued(Address("Colleague")));
            // The approver who rejected is not among the recipients.
            Assert.Equal(0, Queued(Address("Approver")));
        }

        [Fact]
        public void NotifyOnHdTicketExpiredMailsTheSectionOperatorsOfATicketWithoutSolverOrGroup()
        {
            Ticket(null);
            int requesters = Role(requester);
            int operators = Role(Person("Operator"));
            // HdSectionOperator pairs a requester group, here holding the ticket's requester, with
            // an operator group; its members are the ones expected to be mailed.
            ServiceDatabase.Scalar("INSERT INTO HdSectionOperator (HdSectionId, RequesterRoleId, OperatorRoleId) VALUES (@p0, @p1, @p2)", section, requesters, operators);

            Service.Call("NotifyOnHdTicketExpired", ("ticketId", ticket));

            Assert.StartsWith("The approval of the request has expired.", Mail(Address("Operator")).TextBody);
        }

        [Fact]
        public void NotifyOnHdTicketApprovalCanceledMailsTheSolver()
        {
            Ticket(Person("Solver"));

            Service.Call("NotifyOnHdTicketApprovalCanceled", ("ticketId", ticket));

            Assert.StartsWith("The approval of the request was canceled.", Mail(Address("Solver")).TextBody);
        }

        [Fact]
        public void NotifyOnHdTicketApprovalItemFinishedMailsTheOtherApproversOfTheStep()
        {
            Ticket(null);
            int decided = Item(Person("Approver"), 1);
            Item(Person("Other"));
            Item(Person("Mailbox", Address("hd")));

            Service.Call("NotifyOnHdTicketApprovalItemFinished", ("ticketApprovalItemId", decided));

            MimeMessage mail = Mail(Address("Other"));
            Assert.Equal("For approval: #" + u + " Printer broken", mail.Subject);
            Assert.Contains("The matter was approved by Approver " + u + ".", mail.TextBody);
            Assert.Contains("My printer is broken.", mail.TextBody);
            // The person whose decision triggered the call is not told about it.
            Assert.Equal(0, Queued(Address("Approver")));
            Assert.Equal(0, Queued(Address("hd")));
        }

        [Fact]
        public void NotifyOnHdTicketApprovalItemFinishedSendsNothingForAnUndecidedItemOrOneDecidedByTheSystem()
        {
            Ticket(null);
            int undecided = Item(Person("Approver"));
            Item(Person("Other"));
            // The system person is found by bPersonSystem = 1; an item it decided is the second
            // case that must produce no mail.
            int system = Item((int)ServiceDatabase.Scalar("SELECT iPersonId FROM tPerson WHERE bPersonSystem = 1"), 1);

            Service.Call("NotifyOnHdTicketApprovalItemFinished", ("ticketApprovalItemId", undecided));
            Service.Call("NotifyOnHdTicketApprovalItemFinished", ("ticketApprovalItemId", system));

            // Neither call may reach the other approver.
            Assert.Equal(0, Queued(Address("Other")));
        }

        [Fact]
        public void NothingIsQueuedWithoutSmtpSettings()
        {
            // The current SmtpServer value is kept so it can be restored; it is null when the
            // property is absent.
            string server = (string)ServiceDatabase.Scalar("SELECT sPropertyValue FROM tProperty WHERE sProperty = 'SmtpServer'");
            ServiceDatabase.Scalar("DELETE FROM tProperty WHERE sProperty = 'SmtpServer'");
            try
            {
                Ticket(Person("Solver"));
                int item = Item(Person("Approver"), 1);

                Service.Call("NotifyOnHdTicketAccepted", ("ticketApprovalItemId", item));
                // Both an accept and an approval-item call run without the setting, and neither
                // may queue anything.
                Service.Call("NotifyOnHdTicketApprovalItem", ("ticketApprovalItemId", item), ("personId", 0));

                Assert.Equal(0, Queued(Address("Solver")));
                Assert.Equal(0, Queued(Address("Approver")));
            }
            finally
            {
                // The finally block restores the setting even when an assertion fails, so later
                // tests can still queue mail.
                if (server != null)
                {
                    ServiceDatabase.Scalar("INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('SmtpServer', @p0)", server);
                }
            }
        }
    }
}
