using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using Mimerex.API.Common;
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

        public static void AddContentToEmail(ref MailMessage mail, string plainText, string html, List<LinkedResourceAttachment> linkedResources = null, DataTable documents = null)
        {
            throw new NotImplementedException("issue 6");
        }

        public static void GetRecipients(DataTable table, MailAddress sender, ref MailMessage mail, out bool isSelfNotice)
        {
            throw new NotImplementedException("issue 6");
        }

        public static string TrimLeft_Re_Fw(string subject)
        {
            throw new NotImplementedException("issue 6");
        }

        public static bool IsHdSectionEmail(MailAddress address)
        {
            throw new NotImplementedException("issue 6");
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
