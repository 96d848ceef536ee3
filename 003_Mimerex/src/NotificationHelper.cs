using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Mimerex.API.Common;
using Mimerex.Context;
using Mimerex.Context.DB;
using Rebex.Mail;

namespace Mimerex.Helpdesk
{
    /// <summary>
    /// Parts of the notification e-mails: settings, custom templates, links and the notification history.
    /// </summary>
    public static class NotificationHelper
    {
        public static bool HTMLNotificationsEnabled()
        {
            return DbProperty.HTMLNotifications;
        }

        public static string CreateCancelNotificationsLink(int personId, int ticketId, bool all)
        {
            throw new NotImplementedException("issue 7");
        }

        public static bool CustomNotification(DataRow actRow, int localeId, string templateName, string message, string htmlMessage, out string subject, out string plainMessage, out string htmlBody,
            out bool hasSatisfactionFeedback, out bool htmlNotificationsEnabled, string satisfiedImageId, string unsatisfiedImageId)
        {
            throw new NotImplementedException("issue 7");
        }

        public static bool ComposeCustomNotification(ref MailMessage mail, string templateName, bool htmlEnabled, string message, string htmlMessage, DataRow actRow, int localeId)
        {
            throw new NotImplementedException("issue 7");
        }

        /// <summary>
        /// The end of the subject of mails to solvers and operators: the ticket's requester in parentheses ("" for none).
        /// </summary>
        public static string ExtendedSolversOrOperatorsSubject(int ticketId)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT p.sPerson FROM tHdTicket t JOIN tPerson p ON p.iPersonId = t.liHdTicketUserPersonId WHERE t.iHdTicketId = @ticketId",
                scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@ticketId", ticketId);
                string requester = command.ExecuteScalar() as string;
                return string.IsNullOrEmpty(requester) ? string.Empty : " (" + requester + ")";
            }
        }

        public static (LinkedResource, LinkedResource) SatisfactionFeedbackHelper()
        {
            throw new NotImplementedException("issue 7");
        }

        public static void ProcessFeedback(int ticketId, ref string plainText, ref string html, out bool feedbackEnabled, string satisfiedImageId, string unsatisfiedImageId)
        {
            throw new NotImplementedException("issue 7");
        }

        public static void UpdateMailNotificationInDb(int actId, string body, string to, bool multipleRecipients)
        {
            throw new NotImplementedException("issue 7");
        }

        public static string CreateReopenLimitLine(int ticketId, int personId)
        {
            throw new NotImplementedException("issue 7");
        }

        public static void SaveMailMessageNotificationToDb(MailMessage message, int ticketId, Dictionary<Guid, LinkedResourceAttachment> attachments, bool toRequester = false)
        {
            throw new NotImplementedException("issue 7");
        }

        /// <summary>
        /// The counts of the ticket's open children and of the open tickets blocking it.
        /// </summary>
        public static int[] GetOpenChildAndBlockedTicketCount(int ticketId)
        {
            throw new NotImplementedException("issue 7");
        }

        public static void NotifyUserOnHdTicketCreated(int actId)
        {
            throw new NotImplementedException("issue 7");
        }

        public static void NotifySolverOnHdTicketCreated(int actId)
        {
            throw new NotImplementedException("issue 7");
        }

        public static bool RelaxedNewMessageNotification()
        {
            throw new NotImplementedException("issue 7");
        }

        public static bool ShouldForwardMessageToRequester()
        {
            throw new NotImplementedException("issue 7");
        }

        public static bool CanNotifyOnTicketPassed(int sectionId)
        {
            throw new NotImplementedException("issue 8");
        }

        public static bool CanNotifyOnReturnedToOperators(int sectionId)
        {
            throw new NotImplementedException("issue 8");
        }
    }
}
