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
            string style = (DbProperty.TryGetValueOrDefault<string>(nameof(DbProperty.HTMLHeader)) ?? string.Empty).Replace("};.", "}.").Replace("\r\n", "");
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
            mail.AlternateViews.Add(new AlternateView(plainText, "text/plain"));
            var inline = new HashSet<int>();
            if (!string.IsNullOrEmpty(html))
            {
                mail.AlternateViews.Add(new AlternateView(html, "text/html"));
                foreach (LinkedResourceAttachment resource in linkedResources ?? new List<LinkedResourceAttachment>())
                {
                    mail.Resources.Add(resource.ToLinkedResource());
                    inline.Add(resource.DocumentId ?? 0);
                }
            }
            if (documents == null)
            {
                return;
            }
            foreach (DataRow row in documents.Rows)
            {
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
                if (address != null && !SameAddress(address, sender) && !mail.To.Any(a => SameAddress(a, address)))
                {
                    mail.To.Add(address);
                    count++;
                }
            }
            isSelfNotice = count == 1;
        }

        private static bool SameAddress(MailAddress a, MailAddress b)
        {
            return b != null && string.Equals(a.Address, b.Address, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The subject without its leading RE: and FW: (Fwd:) prefixes.
        /// </summary>
        public static string TrimLeft_Re_Fw(string subject)
        {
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
                command.Parameters.AddWithValue("@email", address.Address);
                return (int)command.ExecuteScalar() > 0;
            }
        }

        public static void SendMailAsBccInBatches(MailMessage mail, List<string> emails)
        {
            throw new NotImplementedException("issue 12");
        }

        public static void SendAlert(int alertId)
        {
            throw new NotImplementedException("issue 12");
        }

        public static void SendCheckSettingsAlert()
        {
            throw new NotImplementedException("issue 12");
        }

        public static void SendSummaryAlert(int alertId)
        {
            throw new NotImplementedException("issue 12");
        }

        public static string GetSlaInactiveViewRoleString(HdRole role)
        {
            throw new NotImplementedException("issue 12");
        }
    }
}
