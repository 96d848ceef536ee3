/*
 * Drives SendNews and SendProviderNews and inspects what a local SMTP server receives. Each test
 * instance draws a suffix u, which Person and Address put into every name and mailbox so that mail
 * from other runs cannot match. News builds an item whose HTML refers to an inline picture through
 * a cid placeholder and which also carries a text document. Sending runs inside a using SmtpServer
 * block. The provider test also creates a second database, rewrites web.config to declare two
 * tenants, waits until the service reacts, and restores the file in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MimeKit;
using Xunit;
using static Mimerex.Tests.WebService.ServiceDatabase;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// News mailed through the SMTP server as blind copies: a section's news, and a provider's news to every tenant.
    /// </summary>
    public class NewsTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own suffix.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        private string Address(string name)
        {
            // The name comes first, then a hyphen and u, then the fixed domain, so sorting the
            // addresses sorts them by name.
            return name + "-" + u + "@example.com";
        }

        private int Person(string name, string login = null)
        {
            // Stores the name with u appended, the mailbox from Address and an optional login, and
            // returns the new person id.
            return Insert("INSERT INTO tPerson (sPerson, sPersonEmail, sPersonLogin) VALUES (@p0, @p1, @p2)", name + " " + u, Address(name), login);
        }

        /// <summary>
        /// A news item with a picture in its HTML and a document.
        /// </summary>
        private int News()
        {
            // HtmlText starts empty because the picture's document id is known only after its
            // insert.
            int news = Insert("INSERT INTO News (Subject, Text, HtmlText) VALUES (@p0, 'Tonight the mail server is down.', '')", "Outage " + u);
            // Both document rows point at the news through NewsId, the picture as image/png and
            // the document as text/plain.
            int picture = Insert("INSERT INTO tDocument (NewsId, sDocument, sDocumentContentType, oDocument) VALUES (@p0, 'map.png', 'image/png', @p1)", news, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            Insert("INSERT INTO tDocument (NewsId, sDocument, sDocumentContentType, oDocument) VALUES (@p0, 'plan.txt', 'text/plain', @p1)", news, Encoding.ASCII.GetBytes("plan"));
            // The img src holds the [$cid:id$] placeholder with the picture's document id, which
            // the mailed HTML must turn into a real cid: reference.
            ServiceDatabase.Scalar("UPDATE News SET HtmlText = @p0 WHERE Id = @p1", "<p>Tonight the mail server is <b>down</b>.</p><img src=\"[$cid:" + picture + "$]\">", news);
            return news;
        }

        [Fact]
        public void SendNewsMailsTheSectionsRequestersTeamAndExtraRecipientsAsBlindCopies()
        {
            int section = Insert("INSERT INTO tHdSection (sHdSection) VALUES (@p0)", "News " + u);
            int other = Insert("INSERT INTO tHdSection (sHdSection) VALUES (@p0)", "Other " + u);
            int sla = Insert("INSERT INTO tSla (sSla) VALUES (@p0)", "SLA " + u);
            // Requester reaches the news section through SLA access, while Stranger reaches only
            // the other section and must get nothing.
            ServiceDatabase.Scalar("INSERT INTO tSlaAccess (liSlaAccessSlaId, liSlaAccessHdSectionId, liSlaAccessPersonId) VALUES (@p0, @p1, @p2)", sla, section, Person("Requester"));
            ServiceDatabase.Scalar("INSERT INTO tSlaAccess (liSlaAccessSlaId, liSlaAccessHdSectionId, liSlaAccessPersonId) VALUES (@p0, @p1, @p2)", sla, other, Person("Stranger"));
            // Solver and Manager are the section team and are reached through the solver and
            // manager tables.
            ServiceDatabase.Scalar("INSERT INTO HdSectionSolver (HdSectionId, PersonId) VALUES (@p0, @p1)", section, Person("Solver"));
            ServiceDatabase.Scalar("INSERT INTO HdSectionManager (HdSectionId, PersonId) VALUES (@p0, @p1)", section, Person("Manager"));
            int news = News();
            ServiceDatabase.Scalar("INSERT INTO NewsHdSection (NewsId, HdSectionId) VALUES (@p0, @p1)", news, section);

            using (new SmtpServer())
            {
                // Extra recipients are separated by ';', and one is given with a display name
                // while the other is a bare address.
                Service.Call("SendNews", ("newsId", news), ("sendToRequesters", true), ("sendToSectionTeam", true), ("specificRecipients", "Carl <" + Address("Carl") + ">;" + Address("Dave")));
            }

            // All recipients share one message, which is found through the requester's mailbox.
            MimeMessage mail = SmtpServer.Received(Address("Requester")).Single();
            // The sorted envelope recipients are exactly the five expected mailboxes, Stranger is
            // missing and To is empty, so every copy is blind.
            Assert.Equal(new[] { "Carl", "Dave", "Manager", "Requester", "Solver" }.Select(Address), SmtpServer.Recipients(mail).OrderBy(a => a));
            Assert.Empty(mail.To);
            Assert.Equal(SmtpServer.Sender, mail.From.Mailboxes.Single().Address);
            Assert.Equal("Outage " + u, mail.Subject);
            // The plain-text body links to the news page by its id.
            Assert.Contains("/News/" + news, mail.TextBody);
            Assert.Contains("<b>down</b>", mail.HtmlBody);
            // The placeholder has become a cid reference, the picture is the only body part with a
            // Content-Id, and the text document is the only attachment.
            Assert.Matches("<img src=\"cid:[^\"]+\">", mail.HtmlBody);
            Assert.Equal("image/png", mail.BodyParts.OfType<MimePart>().Single(p => p.ContentId != null).ContentType.MimeType);
            Assert.Equal("plan.txt", mail.Attachments.Single().ContentDisposition.FileName);
        }

        [Fact]
        public void SendNewsSendsAtMostAHundredBlindCopiesAMessageAndTheTextOfAPlainNewsEncoded()
        {
            // This news has no HtmlText, so its HTML body is built from Text with < and & escaped
            // and CRLF turned into <br />.
            int news = Insert("INSERT INTO News (Subject, Text) VALUES (@p0, @p1)", "Plain " + u, "Use a<b & c\r\nthen d");
            // With 150 readers the mail must split: 100 recipients in the first message and the
            // other 50 in a second one.
            string[] readers = Enumerable.Range(0, 150).Select(i => Address("Reader" + i)).ToArray();

            using (new SmtpServer())
            {
                // The readers are joined with "; " and end with ';', so the parser has to cope
                // with spaces and an empty last entry.
                Service.Call("SendNews", ("newsId", news), ("sendToRequesters", false), ("sendToSectionTeam", false), ("specificRecipients", string.Join("; ", readers) + ";"));
            }

            MimeMessage first = SmtpServer.Received(readers[0]).Single();
            // Recipients keep the input order: readers 0 to 99 get the first message, and readers
            // 100 to 149 the message that reaches the last reader.
            Assert.Equal(readers.Take(100), SmtpServer.Recipients(first));
            Assert.Equal(readers.Skip(100), SmtpServer.Recipients(SmtpServer.Received(readers[149]).Single()));
            Assert.Contains("Use a&lt;b &amp; c<br />then d", first.HtmlBody);
        }

        /// <summary>
        /// Runs T-SQL on the tenant's database through the stand-in.
        /// </summary>
        private static object Tenant(string sql, params object[] values)
        {
            // Targets the tenant database by replacing "=mimerex;" in the shared connection
            // string; the values bind to @p0, @p1 and so on in order, and the first column of the
            // first row is returned.
            using (var connection = new System.Data.SqlClient.SqlConnection(ServiceDatabase.ConnectionString.Replace("=mimerex;", "=mimerex_tenant;")))
            using (var command = new System.Data.SqlClient.SqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Waits until the service has restarted after a change of web.config: SendProviderNews refuses sendTo 3 only when multitenant.
        /// </summary>
        private static void WaitForMultitenancy(int news, bool on)
        {
            // Each round sends provider news with sendTo 3 and counts it as refused only if the
            // fault names that parameter value; any other fault counts as not refused.
            for (int i = 0; ; i++)
            {
                bool refused = false;
                try
                {
                    Service.Call("SendProviderNews", ("newsId", news), ("sendTo", 3));
                }
                catch (Exception e)
                {
                    // while the service restarts, nginx answers with an error page
                    refused = e.Message.Contains("Unrecognized value for parameter 'sendTo'.");
                }
                // Returns as soon as the refusal matches the wanted mode: refused when
                // multitenancy is on, accepted when it is off.
                if (refused == on)
                {
                    return;
                }
                // The check runs for i from 0 to 60 with a one-second sleep between rounds, so
                // after about a minute the test fails instead of waiting forever.
                Assert.True(i < 60, "The service did not take the changed web.config.");
                Thread.Sleep(1000);
            }
        }

        [Fact]
        public void SendProviderNewsMailsTheAdministratorsOrUsersOfEveryTenantOnlyWhenMultitenant()
        {
            int news = News();
            // In the main database the provider's admin group gets behaviour 3 and a member with a
            // login.
            int admins = Insert("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@p0, 3)", "Admins " + u);
            ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, @p1)", admins, Person("ProviderAdmin", "padmin" + u));
            string root = SmtpServer.Root;
            // Runs the SqlServer tool through dotnet to create mimerex_tenant on PostgreSQL and
            // load the helpdesk schema and data scripts; the port comes from MIMEREX_PG_PORT, or
            // 54330 if that is unset.
            using (Process load = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --pg \"Host=127.0.0.1;Port={1};Username=postgres\" --create mimerex_tenant --script \"{2}\" --script \"{3}\"",
                Path.Combine(root, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll"), Environment.GetEnvironmentVariable("MIMEREX_PG_PORT") ?? "54330",
                Path.Combine(root, "Mimerex.Helpdesk", "Database", "Schema.sql"), Path.Combine(root, "Mimerex.Helpdesk", "Database", "Data.sql"))) { UseShellExecute = false }))
            {
                load.WaitForExit();
                // A non-zero exit stops the test before any tenant rows are written.
                Assert.Equal(0, load.ExitCode);
            }
            // The tenant gets the web address used in its links, an admin role, three people of
            // whom only two have logins, and a membership linking role id 1 to the person with
            // login admin.
            Tenant("INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('WebAppUrl', 'http://tenant.example.com')");
            Tenant("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES ('Admins', 3)");
            Tenant("INSERT INTO tPerson (sPerson, sPersonEmail, sPersonLogin) VALUES ('Admin', @p0, 'admin'), ('User', @p1, 'user'), ('No login', @p2, NULL)", Address("Admin"), Address("User"), Address("NoLogin"));
            Tenant("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) SELECT 1, iPersonId FROM tPerson WHERE sPersonLogin = 'admin'");

            string webConfig = Path.Combine(root, "Mimerex.Helpdesk", "site", "web.config");
            // The original text is kept so that finally can restore it exactly.
            string original = File.ReadAllText(webConfig);
            using (new SmtpServer())
            {
                // While web.config is still unchanged, sendTo 1 reaches nobody, not even the
                // provider's admin.
                Service.Call("SendProviderNews", ("newsId", news), ("sendTo", 1));
                Assert.Empty(SmtpServer.Received(Address("ProviderAdmin")));
                try
                {
                    // Declares a mimerexTenants section with the provider on this database and a
                    // second tenant on mimerex_tenant.
                    string tenants = "<configSections><section name=\"mimerexTenants\" type=\"Mimerex.Global.Connection.TenantsSection, Mimerex.API\" /></configSections><mimerexTenants>"
                        + "<add id=\"1\" name=\"Provider\" hostName=\"127.0.0.1\" connectionString=\"" + ServiceDatabase.ConnectionString + "\" />"
                        + "<add id=\"2\" name=\"Tenant\" hostName=\"tenant.localhost\" connectionString=\"" + ServiceDatabase.ConnectionString.Replace("=mimerex;", "=mimerex_tenant;") + "\" /></mimerexTenants>";
                    // The section is inserted right after <configuration> because configSections
                    // has to be the first child there.
                    File.WriteAllText(webConfig, original.Replace("<configuration>", "<configuration>" + tenants));
                    // Waits until sendTo 3 is refused, which signals that the service now runs
                    // multitenant.
                    WaitForMultitenancy(news, true);

                    Service.Call("SendProviderNews", ("newsId", news), ("sendTo", 1));
                    MimeMessage mail = SmtpServer.Received(Address("Admin")).Single();
                    Assert.Equal("Outage " + u, mail.Subject);
                    // The link is built from the tenant's WebAppUrl and names the provider with
                    // providerId=1.
                    Assert.Contains("http://tenant.example.com/ProviderNews/" + news + "?providerId=1", mail.TextBody);
                    Assert.Equal("plan.txt", mail.Attachments.Single().ContentDisposition.FileName);
                    // sendTo 1 reaches the admins of both the provider and the tenant, but not a
                    // plain user.
                    Assert.Single(SmtpServer.Received(Address("ProviderAdmin")));
                    Assert.Empty(SmtpServer.Received(Address("User")));

                    // sendTo 2 reaches the tenant user who has a login but not the person who has
                    // none.
                    Service.Call("SendProviderNews", ("newsId", news), ("sendTo", 2));
                    Assert.Single(SmtpServer.Received(Address("User")));
                    Assert.Empty(SmtpServer.Received(Address("NoLogin")));
                }
                finally
                {
                    // The file is written back, and the wait for single-tenant mode runs while the
                    // SMTP server is still open.
                    File.WriteAllText(webConfig, original);
                    WaitForMultitenancy(news, false);
                }
            }
        }
    }
}
