using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Mimerex.API.Common;
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.Global;
using Rebex.Mail;
using Rebex.Mime.Headers;

namespace Mimerex.Helpdesk
{
    /// <summary>
    /// Composing and sending the web service's e-mails.
    /// </summary>
    public static class Mail
    {
        /// <summary>
        /// Mail actions (imported by `using static` in Act.cs; no member used yet).
        /// </summary>
        public static class Actions
        {
            public static class Reply
            {
            }
        }

        /// <summary>
        /// The SMTP client of the database's settings (tProperty SmtpServer, SmtpPort, SmtpUser, SmtpPassword, SmtpSsl), not yet
        /// connected; null when no SmtpServer is set (notifications are then not sent).
        /// </summary>
        public static System.Net.Mail.SmtpClient GetSmtpClient()
        {
            string server = DbProperty.TryGetValueOrDefault<string>("SmtpServer");
            if (string.IsNullOrWhiteSpace(server))
            {
                return null;
            }
            // Without SmtpPort the port is 25.
            var client = new System.Net.Mail.SmtpClient(server.Trim(), DbProperty.TryGetValueOrDefault<int?>("SmtpPort") ?? 25);
            client.EnableSsl = DbProperty.TryGetValueOrDefault<bool>("SmtpSsl");
            string user = DbProperty.TryGetValueOrDefault<string>("SmtpUser");
            if (!string.IsNullOrEmpty(user))
            {
                client.Credentials = new NetworkCredential(user, DbProperty.TryGetValueOrDefault<string>("SmtpPassword"));
            }
            return client;
        }

        /// <summary>
        /// The start of an HTML notification up to the opened body, with the notification style (tProperty HTMLHeader).
        /// </summary>
        public static string GetClearHtmlHead()
        {
            // Drops a semicolon between a closing brace and the next class selector, and the line
            // breaks, so the style is one line.
            string style = (DbProperty.HTMLHeader ?? string.Empty).Replace("};.", "}.").Replace("\r\n", "");
            return "<!DOCTYPE html><html><head><style>" + style + ".msgbodyform p{margin: 0px; padding: 0px;}</style></head><body>";
        }

        public static string GetHtmlEnd()
        {
            return "</body></html>";
        }

        /// <summary>
        /// The text HTML-encoded, its line breaks as &lt;br /&gt;.
        /// </summary>
        public static string GetHtmlFriendly(string text)
        {
            return GetHtmlFriendly(text, true);
        }

        public static string GetHtmlFriendly(string text, bool newLinesToBr)
        {
            return StringLib.HtmlEncode2(text, newLinesToBr);
        }

        /// <summary>
        /// The address, or null when it does not parse.
        /// </summary>
        public static MailAddress TryMailAddress(string address)
        {
            return TryMailAddress(address, null);
        }

        public static MailAddress TryMailAddress(string address, string displayName)
        {
            try
            {
                // Blank input gives null without parsing; only a FormatException is turned into
                // null.
                return string.IsNullOrWhiteSpace(address) ? null : new MailAddress(address.Trim(), displayName);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The body of the message: the plain text and, when html is not empty, the HTML with its linked resources;
        /// the documents (tDocument rows) as attachments, except those the HTML shows as linked resources.
        /// </summary>
        public static void AddContentToEmail(ref MailMessage mail, string plainText, string html, List<LinkedResourceAttachment> linkedResources = null, DataTable documents = null)
        {
            // Clients show the last alternative they can render, so plain text goes first and
            // HTML, when present, is preferred.
            mail.AlternateViews.Add(new AlternateView(plainText, "text/plain"));
            var inline = new HashSet<int>();
            if (!string.IsNullOrEmpty(html))
            {
                mail.AlternateViews.Add(new AlternateView(html, "text/html"));
                // Linked resources are taken only with HTML; without it every document row becomes
                // an attachment.
                foreach (LinkedResourceAttachment resource in linkedResources ?? new List<LinkedResourceAttachment>())
                {
                    mail.Resources.Add(resource.ToLinkedResource());
                    // A resource without DocumentId is recorded as 0.
                    inline.Add(resource.DocumentId ?? 0);
                }
            }
            if (documents == null)
            {
                return;
            }
            foreach (DataRow row in documents.Rows)
            {
                // Rows whose oDocument is not a byte array are skipped; iDocumentId must be an
                // int, or the cast throws.
                if (row["oDocument"] is byte[] content && !inline.Contains((int)row["iDocumentId"]))
                {
                    var attachment = new Attachment();
                    attachment.Options = Rebex.Mime.MimeOptions.CreateMimeMultiparts;
                    attachment.SetContent(new MemoryStream(content), row["sDocument"].ToString(), row["sDocumentContentType"].ToString());
                    mail.Attachments.Add(attachment);
                }
            }
        }

        /// <summary>
        /// Adds the rows' people (sPersonEmail, sPerson) to To, once each and not the sender; isSelfNotice tells whether the
        /// message is for one person only (its times are then that person's).
        /// </summary>
        public static void GetRecipients(DataTable table, MailAddress sender, ref MailMessage mail, out bool isSelfNotice)
        {
            int count = 0;
            foreach (DataRow row in table.Rows)
            {
                MailAddress address = TryMailAddress(row["sPersonEmail"].ToString(), row["sPerson"].ToString());
                // Duplicates are checked against the whole To list, including addresses already in
                // it before this call; a null sender excludes nobody.
                if (address != null && !SameAddress(address, sender) && !mail.To.Any(a => SameAddress(a, address)))
                {
                    mail.To.Add(address);
                    count++;
                }
            }
            // Only addresses added here are counted: exactly one gives true, none or several give
            // false.
            isSelfNotice = count == 1;
        }

        private static bool SameAddress(MailAddress a, MailAddress b)
        {
            // Compares the address only, ignoring case and display name.
            return b != null && string.Equals(a.Address, b.Address, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The subject without its leading RE: and FW: (Fwd:) prefixes.
        /// </summary>
        public static string TrimLeft_Re_Fw(string subject)
        {
            // Only leading prefixes are removed, e.g. "Re: FW:re: Hello" becomes "Hello"; null
            // gives "".
            return Regex.Replace(subject ?? string.Empty, @"^(\s*(re|fw|fwd)\s*:)+\s*", string.Empty, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Whether the address is the mailbox of a section (mail to it would come back as a new message).
        /// </summary>
        public static bool IsHdSectionEmail(MailAddress address)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT COUNT(*) FROM tHdSection WHERE LOWER(sHdSectionEmail) = LOWER(@email)", scope.LegacyConnection, scope.LegacyTransaction))
            {
                // Only the address is compared, not the display name, and LOWER makes the match
                // case-insensitive. A null address throws.
                command.Parameters.AddWithValue("@email", address.Address);
                return (int)command.ExecuteScalar() > 0;
            }
        }

        /// <summary>
        /// The most recipients of one SMTP transaction (RFC 5321 servers take at least 100).
        /// </summary>
        private const int BccBatchSize = 100;

        /// <summary>
        /// Sends the message through SMTP at once to the addresses as blind copies (only in the envelope), in batches of
        /// BccBatchSize; entries that are not addresses are left out.
        /// </summary>
        public static void SendMailAsBccInBatches(MailMessage mail, List<string> emails)
        {
            // Entries that don't parse are dropped, but duplicates are kept.
            List<string> addresses = emails.Select(e => TryMailAddress(e)?.Address).Where(a => a != null).ToList();
            if (addresses.Count == 0)
            {
                return;
            }
            // Ceiling division, e.g. 250 addresses give (250 + 99) / 100 = 3 batches of 100, 100
            // and 50.
            Send(mail, Enumerable.Range(0, (addresses.Count + BccBatchSize - 1) / BccBatchSize).Select(i => addresses.Skip(i * BccBatchSize).Take(BccBatchSize)));
        }

        /// <summary>
        /// Sends the message with MailKit to the SMTP server of GetSmtpClient's settings, once to each batch of recipients.
        /// </summary>
        private static void Send(MailMessage mail, IEnumerable<IEnumerable<string>> batches)
        {
            // The message is built once, and each batch is only the envelope's recipients, so the
            // headers keep whatever To the message already has.
            MimeKit.MimeMessage message = mail.ToMimeMessage();
            // With no SmtpServer set, settings is null and reading its Host throws
            // NullReferenceException; per-ticket SLA alerts record that as their error.
            using (System.Net.Mail.SmtpClient settings = GetSmtpClient())
            using (var client = new MailKit.Net.Smtp.SmtpClient())
            {
                // Auto lets MailKit choose TLS on connect or STARTTLS by port; None never
                // encrypts, even when the server offers STARTTLS.
                client.Connect(settings.Host, settings.Port, settings.EnableSsl ? MailKit.Security.SecureSocketOptions.Auto : MailKit.Security.SecureSocketOptions.None);
                if (settings.Credentials is NetworkCredential credential)
                {
                    client.Authenticate(credential.UserName, credential.Password);
                }
                foreach (IEnumerable<string> batch in batches)
                {
                    // The envelope sender is the first From mailbox; First throws when the message
                    // has no From.
                    client.Send(message, message.From.Mailboxes.First(), batch.Select(a => MimeKit.MailboxAddress.Parse(a)));
                }
                // If a batch throws, QUIT is skipped and the connection is only disposed; later
                // batches are not sent.
                client.Disconnect(true);
            }
        }

        /// <summary>
        /// The e-mails of an SLA alert rule that sends by e-mail (tSlaAlertRule.SendByEmail), through SMTP at once: for each ticket
        /// that meets the rule and has no alert of it yet for the same deadline, one message to the ticket's people of the rule's
        /// role and the rule's addresses (sSendTo), recorded in tSlaAlert with its recipients and the sending error.
        /// </summary>
        public static void SendAlert(int alertId)
        {
            SendSlaAlert(alertId, false);
        }

        /// <summary>
        /// The summary of an SLA alert rule: one message to each recipient, listing all the tickets that meet the rule now.
        /// </summary>
        public static void SendSummaryAlert(int alertId)
        {
            SendSlaAlert(alertId, true);
        }

        /// <summary>
        /// Asks the administrators (News.GetAllAdministratorsEmails) to check the Service Desk's settings.
        /// </summary>
        public static void SendCheckSettingsAlert()
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                var mail = new MailMessage();
                mail.From = TryMailAddress(Hd.Db.GetStandardSenderAddress(scope.LegacyConnection));
                mail.Subject = Resources.GlobalResource.SendCheckSettingsAlertSubject;
                AddAlertContent(ref mail, Resources.GlobalResource.SendCheckSettingsAlertMessage);
                SendMailAsBccInBatches(mail, News.GetAllAdministratorsEmails(scope.LegacyConnection));
            }
        }

        /// <summary>
        /// The suffix of the view vSlaAlertInactive&lt;role&gt; of an inactivity rule; "" when the role has none.
        /// </summary>
        public static string GetSlaInactiveViewRoleString(HdRole role)
        {
            // Solver also gives "", as only Operator and Requester have an inactivity view.
            return role == HdRole.Operator || role == HdRole.Requester ? role.ToString() : "";
        }

        /// <summary>
        /// The people of the role in a ticket: its solver (else its solver group's members), the section's operators for the
        /// requester's groups, its requester.
        /// </summary>
        private static readonly Dictionary<HdRole, string> RolePeople = new Dictionary<HdRole, string>
        {
            { HdRole.Solver, "SELECT ISNULL(t.liHdTicketSolverPersonId, rp.liRolePersonPersonId) FROM tHdTicket t LEFT JOIN tRolePerson rp ON t.liHdTicketSolverPersonId IS NULL AND rp.liRolePersonRoleId = t.SolverGroupRoleId WHERE t.iHdTicketId = @ticket" },
            { HdRole.Operator, "SELECT o.PersonId FROM tHdTicket t JOIN tRolePerson rp ON rp.liRolePersonPersonId = t.liHdTicketUserPersonId JOIN vHdSectionOperator o ON o.RequesterRoleId = rp.liRolePersonRoleId AND o.HdSectionId = t.liHdTicketHdSectionId WHERE t.iHdTicketId = @ticket" },
            { HdRole.Requester, "SELECT t.liHdTicketUserPersonId FROM tHdTicket t WHERE t.iHdTicketId = @ticket" },
        };

        private static void SendSlaAlert(int ruleId, bool summary)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                DataRow rule = Fill(scope, "SELECT * FROM tSlaAlertRule WHERE Id = @rule AND SendByEmail = 1", ruleId, 0).Rows.Cast<DataRow>().FirstOrDefault();
                // A missing rule or a NULL liInactiveRoleStringId gives role 0; only Solver,
                // Operator and Requester get past the check below.
                var role = (HdRole)((rule?["liInactiveRoleStringId"] as int?) ?? 0);
                string viewRole = GetSlaInactiveViewRoleString(role);
                if (rule == null || (role != HdRole.Solver && viewRole == ""))
                {
                    return;
                }
                // the kind of alert as DisplayTicketAlert takes it: its view, the ticket's deadline (and tSlaAlert's column of it), the texts
                (string View, string Due, string Saved, string Subject, string Text, string SummarySubject, string SummaryText) kind = role != HdRole.Solver
                    ? ("vSlaAlertInactive" + viewRole, null, null, role == HdRole.Operator ? "RequestIsNotBeingSolve" : "NotificationForInactiveTickets",
                        role == HdRole.Operator ? "RequestParamSquareBracketParamSquareBracketIsNotBeingSolvedDot" : "SolvingOfYourRequestParamSquareaBracketParamSquareBracketWasSuspendedBecauseWeAreWaitingForYourAnswerDotBrWeWillContinueAfterYouRespondToOurLastMessageDot",
                        "SendSummaryAlertNotSolvedSubject", "FollowingRequestsAreNotBeingSolvedColonBrBrParamBr")
                    : rule["fDeadlineExpireHours"] is DBNull && rule["FirstReactionExpireHours"] is DBNull
                    ? ("vSlaAlertInternalTarget", "InternalTargetDeadline", "InternalTargetDeadline", "InternalTargetExceeded", "InternalTargetDeadlineOfRequestParamSquareaBracketParamSquareBracketIsParamDot",
                        "SendSummaryAlertInternalTargetDeadlineSubject", "NotificationToTheInternalTargetDeadlinesOfTheFollowingRequestsColonBrBrParamBr")
                    : rule["InternalTargetExpireHours"] is DBNull && rule["FirstReactionExpireHours"] is DBNull
                    ? ("vSlaAlertDeadline", "dHdTicketDeadline", "dHdTicketDeadline", "DeadlineExceeded", "DeadlineOfRequestParamSquareaBracketParamSquareBracketIsParamDot",
                        "SendSummaryAlertDeadlineSubject", "NotificationToTheTermsOfSolvingTheFollowingRequestsColonBrBrParamBr")
                    : ("vSlaAlertFirstReaction", "NextActionDeadline", "FirstReactionDeadline", "FirstReactionExceeded", "FirstReactionDeadlineOfRequestParamSquareaBracketParamSquareBracketIsParamDot",
                        "SendSummaryAlertFirstReactionSubject", "NotificationToTheFirstEactionDeadlinesOfTheFollowingRequestsColonBrBrParamBr");
                // Looks up a text by the key chosen in kind, in the current UI culture.
                string text(string key) => Resources.GlobalResource.ResourceManager.GetString(key, System.Globalization.CultureInfo.CurrentUICulture);
                // Only @rule and @ticket are parameters; the rest comes from kind's fixed names.
                // Inactivity views filter on liSlaAlertRuleId, deadline views on iSlaAlertRuleId.
                // A single alert skips tickets already alerted by this rule; with a deadline, only
                // for the same deadline value, so a moved deadline alerts again. A summary lists
                // every matching ticket, in ticket-id order.
                DataTable tickets = Fill(scope, "SELECT t.iHdTicketId, t.sHdTicketMessageTag, t.sHdTicket, t.liHdTicketHdSectionId, " + (kind.Due == null ? "NULL" : "t." + kind.Due) + " AS Due FROM tHdTicket t"
                    + " WHERE t.iHdTicketId IN (SELECT v.liHdTicketId FROM " + kind.View + " v WHERE v." + (kind.Due == null ? "liSlaAlertRuleId" : "iSlaAlertRuleId") + " = @rule)"
                    + (summary ? "" : " AND NOT EXISTS (SELECT 1 FROM tSlaAlert a WHERE a.liHdTicketId = t.iHdTicketId AND a.liSlaAlertRuleId = @rule" + (kind.Due == null ? "" : " AND a." + kind.Saved + " = t." + kind.Due) + ")")
                    + " ORDER BY t.iHdTicketId", ruleId, 0);
                // May be null when the standard sender address doesn't parse.
                MailAddress sender = TryMailAddress(Hd.Db.GetStandardSenderAddress(scope.LegacyConnection));
                // Keyed case-insensitively, so one address in different cases gets one summary.
                var lists = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow ticket in tickets.Rows)
                {
                    int ticketId = (int)ticket["iHdTicketId"];
                    // The role's people with an e-mail who are not removed, plus the rule's
                    // sSendTo split on ';'. Invalid entries are dropped, and duplicates are
                    // dropped ignoring case. For Solver the ticket's solver is taken, or else
                    // every member of its solver group.
                    List<string> recipients = Fill(scope, "SELECT sPersonEmail FROM tPerson WHERE sPersonEmail IS NOT NULL AND dPersonRemoved IS NULL AND iPersonId IN (" + RolePeople[role] + ")", ruleId, ticketId)
                        .Rows.Cast<DataRow>().Select(r => (string)r[0]).Concat((rule["sSendTo"] as string ?? "").Split(';'))
                        .Select(a => TryMailAddress(a)?.Address).Where(a => a != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Shown in the time zone of the ticket's section.
                    string due = UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(ticket["Due"] as DateTime?, (int)ticket["liHdTicketHdSectionId"], false);
                    string link = string.Format(Resources.GlobalResource.ForMoreDetailsSeeColonBrParamHdTicketAspxParam, DbProperty.WebAppUrl, ticketId);
                    if (summary)
                    {
                        string line = string.Format(Resources.GlobalResource.ParamSquareBracketParamSquareBracket, ticket["sHdTicketMessageTag"], ticket["sHdTicket"]) + " " + due + "\r\n" + link;
                        // Each recipient's summary gets one line per ticket.
                        recipients.ForEach(r => (lists.TryGetValue(r, out List<string> list) ? list : lists[r] = new List<string>()).Add(line));
                        continue;
                    }
                    string error = null;
                    // With no recipients nothing is sent, but the tSlaAlert row below is still
                    // written with an empty sTo, so the ticket is not picked again for this
                    // deadline.
                    if (recipients.Count > 0)
                    {
                        var mail = new MailMessage();
                        mail.From = sender;
                        recipients.ForEach(r => mail.To.Add(new MailAddress(r)));
                        mail.Subject = string.Format(Resources.GlobalResource.ParamParam, text(kind.Subject), ticket["sHdTicketMessageTag"]);
                        AddAlertContent(ref mail, string.Format(text(kind.Text), ticket["sHdTicketMessageTag"], ticket["sHdTicket"], due) + "\r\n\r\n" + link);
                        try
                        {
                            // A sending failure is kept as sError and does not stop the other
                            // tickets.
                            Send(mail, new[] { recipients });
                        }
                        catch (Exception e)
                        {
                            error = e.Message;
                        }
                    }
                    // Written whether the send worked or not. The deadlines are copied as the
                    // ticket has them now, and NextActionDeadline goes into FirstReactionDeadline,
                    // the column that the first-reaction kind compares against.
                    using (var command = new SqlCommand("INSERT INTO tSlaAlert (liHdTicketId, liSlaAlertRuleId, dHdTicketDeadline, InternalTargetDeadline, FirstReactionDeadline, dSent, sTo, sError) "
                        + "SELECT iHdTicketId, @rule, dHdTicketDeadline, InternalTargetDeadline, NextActionDeadline, GETUTCDATE(), @to, @error FROM tHdTicket WHERE iHdTicketId = @ticket", scope.LegacyConnection, scope.LegacyTransaction))
                    {
                        command.Parameters.AddWithValue("@rule", ruleId);
                        command.Parameters.AddWithValue("@ticket", ticketId);
                        // sTo keeps at most 1024 characters.
                        command.Parameters.AddWithValue("@to", StringLib.Trunc(string.Join("; ", recipients), 1024));
                        command.Parameters.AddWithValue("@error", (object)error ?? DBNull.Value);
                        command.ExecuteNonQuery();
                    }
                }
                // Summaries go out after all tickets, one per address, and leave no tSlaAlert row.
                // A failure here is not caught and stops the remaining summaries.
                foreach (KeyValuePair<string, List<string>> list in lists)
                {
                    var mail = new MailMessage();
                    mail.From = sender;
                    mail.To.Add(new MailAddress(list.Key));
                    mail.Subject = text(kind.SummarySubject);
                    AddAlertContent(ref mail, string.Format(text(kind.SummaryText), string.Join("\r\n\r\n", list.Value)));
                    // The only envelope recipient is that address.
                    Send(mail, new[] { new[] { list.Key } });
                }
            }
        }

        /// <summary>
        /// The alert's text as the plain body and, when HTML notifications are on, as the HTML body.
        /// </summary>
        private static void AddAlertContent(ref MailMessage mail, string text)
        {
            // The HTML body is the same text, HTML-encoded with its line breaks as <br />.
            AddContentToEmail(ref mail, text, NotificationHelper.HTMLNotificationsEnabled() ? GetClearHtmlHead() + GetHtmlFriendly(text) + GetHtmlEnd() : "");
        }

        private static DataTable Fill(IConnectionScope scope, string sql, int ruleId, int ticketId)
        {
            using (var command = new SqlCommand(sql, scope.LegacyConnection, scope.LegacyTransaction))
            using (var adapter = new SqlDataAdapter(command))
            {
                command.Parameters.AddWithValue("@rule", ruleId);
                command.Parameters.AddWithValue("@ticket", ticketId);
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }
    }
}
