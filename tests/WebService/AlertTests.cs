/*
 * Calls operations of the running web service through Service.Call and checks the effects in the
 * database (via ServiceDatabase) and in the mail captured by SmtpServer. Each test gets an
 * eight-character suffix u and its own help desk section, and every name, address and ticket tag
 * carries u, so rows left by other tests never match. Tests that create open tickets mark every
 * ticket of their section resolved in a finally block, so those tickets are no longer open for
 * later service runs.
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
    /// SLA alerts (e-mails, summaries, in-app ticket alerts), the settings check and periodic alerts of the started service.
    /// </summary>
    public class AlertTests
    {
        /// <summary>
        /// The suffix is the first 8 hex digits of a new GUID; xUnit creates a new instance for
        /// each test, so each test gets its own u and its own section.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);
        private int section;

        public AlertTests()
        {
            section = Insert("INSERT INTO tHdSection (sHdSection) VALUES (@p0)", "Alerts " + u);
        }

        private string Address(string name)
        {
            return name + "-" + u + "@example.com";
        }

        private int Person(string name, string login = null)
        {
            // The name ends in " " + u, which is what the query in PeriodicAlert matches with LIKE
            // '% u'.
            return Insert("INSERT INTO tPerson (sPerson, sPersonEmail, sPersonLogin) VALUES (@p0, @p1, @p2)", name + " " + u, Address(name), login);
        }

        /// <summary>
        /// An open ticket of the section with its deadline column the given minutes from now.
        /// </summary>
        private int Ticket(string tag, int? solver, string deadline, int minutes, int? requester = null)
        {
            // deadline is a column name pasted into the SQL, so only tHdTicket deadline column
            // names may be passed; a negative minutes value puts that deadline in the past, for
            // example -120 is two hours ago. The tag becomes "#" + u + tag, which the mail
            // subjects repeat.
            return Insert("INSERT INTO tHdTicket (sHdTicketMessageTag, sHdTicket, liHdTicketHdSectionId, liHdTicketSolverPersonId, liHdTicketUserPersonId, " + deadline + ") "
                + "VALUES (@p0, 'Printer broken', @p1, @p2, @p3, DATEADD(minute, @p4, GETUTCDATE()))", "#" + u + tag, section, solver, requester, minutes);
        }

        private static int Rule(int? role, string hours, double value, bool byEmail, string sendTo = null, int severity = 1)
        {
            // hours names the rule column that holds the threshold value; fSummarySendHour is
            // fixed at 7.5, which SendSummaryAlert later turns into today 07:30.
            return Insert("INSERT INTO tSlaAlertRule (liInactiveRoleStringId, " + hours + ", SendByEmail, sSendTo, TicketAlertSeverityId, fSummarySendHour) VALUES (@p0, @p1, @p2, @p3, @p4, 7.5)",
                role, value, byEmail, sendTo, severity);
        }

        private void ResolveTickets()
        {
            ServiceDatabase.Scalar("UPDATE tHdTicket SET dHdTicketResolved = GETUTCDATE() WHERE liHdTicketHdSectionId = @p0", section);
        }

        [Fact]
        public void SendNonSummaryAlertMailsTheSolverAndTheRuleAddressesOnceForEachDeadlineOfATicketPastIt()
        {
            int solver = Person("Solver");
            int late = Ticket("-late", solver, "dHdTicketDeadline", -120);
            Ticket("-early", solver, "dHdTicketDeadline", 300);
            // With a 0-hour threshold, any ticket past its deadline qualifies; sSendTo adds Boss
            // plus an entry that is not an address, and the recipient check below shows that entry
            // is dropped.
            int rule = Rule(1, "fDeadlineExpireHours", 0, true, Address("Boss") + "; not an address");
            try
            {
                using (new SmtpServer())
                {
                    Service.Call("SendNonSummaryAlert", ("nAlertId", rule));
                    // The second run with the deadline unchanged must send nothing, so Single
                    // below finds exactly one mail for Solver.
                    Service.Call("SendNonSummaryAlert", ("nAlertId", rule));

                    MimeMessage mail = SmtpServer.Received(Address("Solver")).Single();
                    Assert.Equal("Deadline exceeded #" + u + "-late", mail.Subject);
                    Assert.Equal(new[] { Address("Solver"), Address("Boss") }, SmtpServer.Recipients(mail));
                    Assert.Equal(SmtpServer.Sender, mail.From.Mailboxes.Single().Address);
                    Assert.StartsWith("The deadline of the request #" + u + "-late [Printer broken] is ", mail.TextBody);
                    Assert.Contains("HdTicket.aspx?id=" + late, mail.TextBody);
                    // tSlaAlert records who was mailed, as the recipients joined by "; ".
                    Assert.Equal(Address("Solver") + "; " + Address("Boss"), ServiceDatabase.Scalar("SELECT sTo FROM tSlaAlert WHERE liHdTicketId = @p0 AND liSlaAlertRuleId = @p1", late, rule));

                    // Moving the deadline to another point in the past makes the next run mail
                    // again, so Boss ends up with two mails for -late.
                    ServiceDatabase.Scalar("UPDATE tHdTicket SET dHdTicketDeadline = DATEADD(minute, -60, GETUTCDATE()) WHERE iHdTicketId = @p0", late);
                    Service.Call("SendNonSummaryAlert", ("nAlertId", rule));

                    Assert.Equal(2, SmtpServer.Received(Address("Boss")).Count(m => m.Subject.EndsWith(u + "-late")));
                }
            }
            finally
            {
                ResolveTickets();
            }
        }

        [Fact]
        public void SendSummaryAlertMailsEachRecipientItsTicketsNearTheInternalTargetAndSetsTheLastSentTime()
        {
            int solver = Person("Solver");
            // The solver's tickets are 30 and 300 minutes from their internal target, and another
            // person's ticket is 10 minutes from it.
            Ticket("-near", solver, "InternalTargetDeadline", 30);
            Ticket("-far", solver, "InternalTargetDeadline", 300);
            Ticket("-other", Person("Other"), "InternalTargetDeadline", 10);
            // With -1, the rule takes tickets whose internal target is up to an hour away, so
            // -near and -other qualify and -far, five hours away, does not.
            int rule = Rule(1, "InternalTargetExpireHours", -1, true, Address("Boss"));
            try
            {
                using (new SmtpServer())
                {
                    Service.Call("SendSummaryAlert", ("nAlertId", rule));

                    // The solver gets only its own qualifying ticket, while Boss, named in
                    // sSendTo, gets every qualifying ticket of the rule.
                    MimeMessage mail = SmtpServer.Received(Address("Solver")).Single();
                    Assert.Equal("Summary of requests near or past their internal target deadline", mail.Subject);
                    Assert.StartsWith("Notification of the internal target deadlines of the following requests:", mail.TextBody);
                    Assert.Contains("#" + u + "-near [Printer broken]", mail.TextBody);
                    Assert.DoesNotContain("-far", mail.TextBody);
                    Assert.DoesNotContain("-other", mail.TextBody);
                    string boss = SmtpServer.Received(Address("Boss")).Single().TextBody;
                    Assert.Contains("-near", boss);
                    Assert.Contains("-other", boss);
                    // dSummaryLastSent is set to today plus the rule's fSummarySendHour of 7.5
                    // hours, not to the moment of sending.
                    Assert.Equal(DateTime.Today.AddHours(7.5), ServiceDatabase.Scalar("SELECT dSummaryLastSent FROM tSlaAlertRule WHERE Id = @p0", rule));
                }
            }
            finally
            {
                ResolveTickets();
            }
        }

        [Fact]
        public void SendCheckSettingsAlertAsksTheAdministrators()
        {
            int admins = Insert("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@p0, 3)", "Admins " + u);
            ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, @p1)", admins, Person("Admin", "admin" + u));
            // This person has a login but no role, so receives nothing.
            Person("User", "user" + u);

            using (new SmtpServer())
            {
                Service.Call("SendCheckSettingsAlert");
            }

            MimeMessage mail = SmtpServer.Received(Address("Admin")).Single();
            Assert.Equal("Service Desk settings check", mail.Subject);
            Assert.Equal("Please check the settings of the Service Desk.", mail.TextBody.Trim());
            // The To header stays empty even though Admin receives the mail.
            Assert.Empty(mail.To);
            Assert.Empty(SmtpServer.Received(Address("User")));
        }

        [Fact]
        public void DisplayTicketAlertRaisesEachTicketsAlertOnceForDeadlineAndRequesterInactivityRules()
        {
            // The deadline is three hours past, the ticket has no solver, and its act has been
            // waiting for the user for two hours, so both one-hour rules below apply.
            int ticket = Ticket("", null, "dHdTicketDeadline", -180);
            Insert("INSERT INTO tAct (liActHdTicketId, liActKindId, dAct, bWaitingForUser) VALUES (@p0, 1, DATEADD(minute, -120, GETUTCDATE()), 1)", ticket);
            int deadline = Rule(1, "fDeadlineExpireHours", 1, false, severity: 2);
            int inactive = Rule(3, "fInactiveHours", 1, false, severity: 3);
            // A rule with no role still runs, but the count of 2 below shows it adds no alert of
            // its own.
            int noView = Rule(null, "fInactiveHours", 1, false, severity: 4);
            try
            {
                Service.Call("DisplayTicketAlert", ("rule", deadline));
                Service.Call("DisplayTicketAlert", ("rule", deadline));
                // Two runs of the deadline rule leave exactly one alert row with the rule's
                // severity 2.
                Assert.Equal(1, ServiceDatabase.Scalar("SELECT COUNT(*) FROM TicketAlert WHERE TicketId = @p0 AND TicketAlertTypeId = 1 AND SeverityId = 2 AND Param1 = 1", ticket));
                Assert.Equal(2, ServiceDatabase.Scalar("SELECT TicketAlertSeverityId FROM tHdTicket WHERE iHdTicketId = @p0", ticket));

                Service.Call("DisplayTicketAlert", ("rule", inactive));
                Service.Call("DisplayTicketAlert", ("rule", noView));
                Assert.Equal(1, ServiceDatabase.Scalar("SELECT COUNT(*) FROM TicketAlert WHERE TicketId = @p0 AND TicketAlertTypeId = 0 AND SeverityId = 3 AND Param1 IS NULL", ticket));
                // After the inactivity rule runs, the ticket's severity is that rule's 3.
                Assert.Equal(3, ServiceDatabase.Scalar("SELECT TicketAlertSeverityId FROM tHdTicket WHERE iHdTicketId = @p0", ticket));
                Assert.Equal(2, ServiceDatabase.Scalar("SELECT COUNT(*) FROM TicketAlert WHERE TicketId = @p0", ticket));
                // Rules that do not send e-mail still record one tSlaAlert row per alert raised,
                // with an empty sTo and a sent time.
                Assert.Equal(2, ServiceDatabase.Scalar("SELECT COUNT(*) FROM tSlaAlert WHERE liHdTicketId = @p0 AND sTo = '' AND dSent IS NOT NULL", ticket));
            }
            finally
            {
                ResolveTickets();
            }
        }

        /// <summary>
        /// Zed is inserted before Amy, so the ORDER BY in the query proves the sorting;
        /// ErrorMessage starts as 'Earlier error' so a test can see whether a run clears it or
        /// replaces it.
        /// </summary>
        private int PeriodicAlert(string recipients)
        {
            Person("Zed");
            Person("Amy");
            return Insert("INSERT INTO PeriodicAlert (Subject, Query, Recipients, ErrorMessage) VALUES (@p0, @p1, @p2, 'Earlier error')", "Alert " + u,
                "SELECT sPerson AS Name, sPersonEmail AS Email FROM tPerson WHERE sPerson LIKE '% " + u + "' ORDER BY sPerson", recipients);
        }

        private static MimeMessage Queued(string address)
        {
            // Periodic alerts are queued rather than mailed, so the message is read back from the
            // Mime column of the MailQueue row for that recipient and parsed.
            return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes((string)ServiceDatabase.Scalar("SELECT Mime FROM MailQueue WHERE Recipients = @p0", address))));
        }

        [Fact]
        public void SendPeriodicAlertQueuesTheQueryResultToEachRecipientAndClearsTheError()
        {
            int alert = PeriodicAlert(Address("A") + "; " + Address("B"));

            using (new SmtpServer())
            {
                Service.Call("SendPeriodicAlert", ("alertId", alert));
            }

            MimeMessage mail = Queued(Address("A"));
            Assert.Equal("Alert " + u, mail.Subject);
            // The text body is a tab-separated header row followed by one row per person; line
            // endings are made CRLF before comparing.
            Assert.Equal("Name\tEmail\r\nAmy " + u + "\t" + Address("Amy") + "\r\nZed " + u + "\t" + Address("Zed"), mail.TextBody.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Assert.Contains("<td>Amy " + u + "</td>", mail.HtmlBody);
            Assert.Equal("Alert " + u, Queued(Address("B")).Subject);
            Assert.Equal(DBNull.Value, ServiceDatabase.Scalar("SELECT ErrorMessage FROM PeriodicAlert WHERE Id = @p0", alert));
        }

        [Fact]
        public void SendPeriodicAlertThatFailsQueuesNothingAndKeepsTheError()
        {
            // The invalid entry makes the whole alert fail: nothing is queued even for A, the
            // error message is replaced and LastSent stays null.
            int alert = PeriodicAlert(Address("A") + "; not an address");

            using (new SmtpServer())
            {
                SoapFault fault = Assert.Throws<SoapFault>(() => Service.Call("SendPeriodicAlert", ("alertId", alert)));
                Assert.Contains("Exception during SendPeriodicAlert", fault.Message);
            }

            Assert.Equal(0, ServiceDatabase.Scalar("SELECT COUNT(*) FROM MailQueue WHERE Recipients = @p0", Address("A")));
            Assert.Equal("The recipient \"not an address\" is not an e-mail address.", ServiceDatabase.Scalar("SELECT ErrorMessage FROM PeriodicAlert WHERE Id = @p0", alert));
            Assert.Equal(DBNull.Value, ServiceDatabase.Scalar("SELECT LastSent FROM PeriodicAlert WHERE Id = @p0", alert));
        }

        [Fact]
        public void NothingIsSentWithoutSmtpSettings()
        {
            int solver = Person("Solver");
            Ticket("", solver, "dHdTicketDeadline", -120);
            int rule = Rule(1, "fDeadlineExpireHours", 0, true);
            int admins = Insert("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@p0, 3)", "Admins " + u);
            ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, @p1)", admins, Person("Admin", "admin" + u));
            int alert = PeriodicAlert(Address("A"));
            int news = Insert("INSERT INTO News (Subject, Text) VALUES (@p0, 'Text')", "News " + u);
            try
            {
                // All five calls below must return without a fault, while the assertions after the
                // block show that nothing was mailed, recorded or queued.
                using (new SmtpServer(false))
                {
                    Service.Call("SendNonSummaryAlert", ("nAlertId", rule));
                    Service.Call("SendSummaryAlert", ("nAlertId", rule));
                    Service.Call("SendCheckSettingsAlert");
                    Service.Call("SendPeriodicAlert", ("alertId", alert));
                    Service.Call("SendNews", ("newsId", news), ("sendToRequesters", false), ("sendToSectionTeam", false), ("specificRecipients", Address("Reader")));
                }

                Assert.Empty(SmtpServer.Received(Address("Solver")));
                // There is no tSlaAlert row and no dSummaryLastSent, so nothing is marked as sent.
                Assert.Equal(0, ServiceDatabase.Scalar("SELECT COUNT(*) FROM tSlaAlert WHERE liSlaAlertRuleId = @p0", rule));
                Assert.Equal(DBNull.Value, ServiceDatabase.Scalar("SELECT dSummaryLastSent FROM tSlaAlertRule WHERE Id = @p0", rule));
                Assert.Empty(SmtpServer.Received(Address("Admin")));
                Assert.Equal(0, ServiceDatabase.Scalar("SELECT COUNT(*) FROM MailQueue WHERE Recipients = @p0", Address("A")));
                Assert.Empty(SmtpServer.Received(Address("Reader")));
            }
            finally
            {
                ResolveTickets();
            }
        }
    }
}
