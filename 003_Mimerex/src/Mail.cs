using System;
using System.Collections.Generic;
using System.Data;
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
        /// The SMTP client of the database's settings; null when none is set (notifications are then not sent).
        /// </summary>
        public static object GetSmtpClient()
        {
            throw new NotImplementedException("issue 6");
        }

        public static string GetClearHtmlHead()
        {
            throw new NotImplementedException("issue 6");
        }

        public static string GetHtmlEnd()
        {
            throw new NotImplementedException("issue 6");
        }

        public static string GetHtmlFriendly(string text)
        {
            throw new NotImplementedException("issue 6");
        }

        public static string GetHtmlFriendly(string text, bool newLinesToBr)
        {
            throw new NotImplementedException("issue 6");
        }

        /// <summary>
        /// The address, or null when it does not parse.
        /// </summary>
        public static MailAddress TryMailAddress(string address)
        {
            throw new NotImplementedException("issue 6");
        }

        public static MailAddress TryMailAddress(string address, string displayName)
        {
            throw new NotImplementedException("issue 6");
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
