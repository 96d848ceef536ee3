/*
 * Builds the helpdesk's notification e-mails and records them in the database. Settings come from
 * DbProperty, while templates, requester names, reopen limits, relation counts and section
 * switches are read through the ambient connection scope's legacy connection and transaction, so
 * every query runs inside whatever transaction the caller opened. CustomNotification fills an
 * administrator template and, when allowed, hands the feedback placeholder to ProcessFeedback,
 * which builds its links with FeedbackButton; ComposeCustomNotification puts that result into a
 * MailMessage. The two creation notifiers start a mail with NewTicketMail, add plain text and
 * optional HTML, and queue it, and a sent mail can be stored as an act with
 * SaveMailMessageNotificationToDb or UpdateMailNotificationInDb.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Mimerex.API.Common;
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.Global;
using Rebex.Mail;
using Rebex.Mime.Headers;
using Resources;

namespace Mimerex.Helpdesk
{
    /// <summary>
    /// Parts of the notification e-mails: settings, custom templates, links and the notification history.
    /// </summary>
    public static class NotificationHelper
    {
        /// <summary>
        /// Placeholder for the feedback request. CustomNotification removes it from both bodies at
        /// the end whether or not feedback was filled in, so a mail without feedback never shows
        /// the raw token.
        /// </summary>
        private const string FeedbackForm = "[$FeedbackGeneralForm$]";

        /// <summary>
        /// The notifiers use this to decide whether to attach an HTML view; when it is false they
        /// pass an empty HTML string to Mail.AddContentToEmail and send only text.
        /// </summary>
        public static bool HTMLNotificationsEnabled()
        {
            return DbProperty.HTMLNotifications;
        }

        /// <summary>
        /// The link that ends the person's notifications of the ticket (all: every notification by e-mail).
        /// </summary>
        public static string CreateCancelNotificationsLink(int personId, int ticketId, bool all)
        {
            // Example: personId 7, ticketId 42 and all true give WebAppUrl +
            // "/Ticket/Unsubscribe/42?personId=7&all=true"; when all is false the "&all" parameter
            // is left out.
            return DbProperty.WebAppUrl + "/Ticket/Unsubscribe/" + ticketId + "?personId=" + personId + (all ? "&all=true" : "");
        }

        /// <summary>
        /// The administrator's template of the event (NotificationTemplate by name, in the language or for any), filled in: the subject,
        /// the text and the HTML (head, no end), with the satisfaction feedback when the images are given and module 2290 is licensed.
        /// False when no template is defined.
        /// </summary>
        public static bool CustomNotification(DataRow actRow, int localeId, string templateName, string message, string htmlMessage, out string subject, out string plainMessage, out string htmlBody,
            out bool hasSatisfactionFeedback, out bool htmlNotificationsEnabled, string satisfiedImageId, string unsatisfiedImageId)
        {
            // Every out parameter must be set before the early false return below.
            subject = plainMessage = htmlBody = null;
            hasSatisfactionFeedback = false;
            // This is reported to the caller whether or not a template is found.
            htmlNotificationsEnabled = HTMLNotificationsEnabled();
            // The act row must hold an int ticket id; a DBNull value makes this cast throw.
            int ticketId = (int)actRow["liActHdTicketId"];
            string tag, name, body;
            // The ORDER BY puts a template for the given locale before the locale-less fallback,
            // so TOP 1 picks the localized one when both exist. Because the ticket is joined in, a
            // ticket id with no row also gives no result.
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(@"SELECT TOP 1 n.Subject, n.Body, t.sHdTicketMessageTag, t.sHdTicket
FROM NotificationTemplate n JOIN tHdTicket t ON t.iHdTicketId = @ticketId
WHERE n.Name = @name AND (n.LocaleId = @localeId OR n.LocaleId IS NULL)
ORDER BY CASE WHEN n.LocaleId IS NULL THEN 1 ELSE 0 END", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@ticketId", ticketId);
                command.Parameters.AddWithValue("@name", templateName);
                command.Parameters.AddWithValue("@localeId", localeId);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // No row means there is no template of that name for the locale or for all
                    // locales, or the ticket does not exist.
                    if (!reader.Read())
                    {
                        return false;
                    }
                    tag = reader["sHdTicketMessageTag"].ToString();
                    name = reader["sHdTicket"].ToString();
                    // The subject takes the raw tag and ticket name, while the HTML body below
                    // gets them through Mail.GetHtmlFriendly.
                    subject = reader["Subject"].ToString().Replace("[$RequestNumber$]", tag).Replace("[$Subject$]", name);
                    body = reader["Body"].ToString();
                }
            }
            // [$Message$] takes the body extracted from htmlMessage; the plain message is used
            // only when htmlMessage is null or empty. The HTML gets a head but no end, and callers
            // append Mail.GetHtmlEnd themselves.
            htmlBody = Mail.GetClearHtmlHead() + body.Replace("[$RequestNumber$]", Mail.GetHtmlFriendly(tag)).Replace("[$Subject$]", Mail.GetHtmlFriendly(name))
                .Replace("[$Message$]", string.IsNullOrEmpty(htmlMessage) ? Mail.GetHtmlFriendly(message) : StringLib.ExtractBody(htmlMessage));
            // The plain text comes from the filled HTML, so it still holds the feedback token,
            // which is why ProcessFeedback and the lines below replace it in both bodies.
            plainMessage = StringLib.StripHtml(htmlBody);
            // Feedback is filled in only when image ids are given, the template holds the token
            // and the feedback module is activated. The module check runs only when the first two
            // conditions pass.
            if (satisfiedImageId != null && htmlBody.Contains(FeedbackForm) && new HelpdeskWebService().IsActivated((int)ModuleInfo.ModuleId.SDFeedbackModule))
            {
                ProcessFeedback(ticketId, ref plainMessage, ref htmlBody, out hasSatisfactionFeedback, satisfiedImageId, unsatisfiedImageId);
            }
            // After ProcessFeedback no token is left; otherwise this removes the unused
            // placeholder.
            plainMessage = plainMessage.Replace(FeedbackForm, string.Empty);
            htmlBody = htmlBody.Replace(FeedbackForm, string.Empty);
            return true;
        }

        /// <summary>
        /// The mail's subject and body from the administrator's template of the event; false when none is defined.
        /// </summary>
        public static bool ComposeCustomNotification(ref MailMessage mail, string templateName, bool htmlEnabled, string message, string htmlMessage, DataRow actRow, int localeId)
        {
            // Passing null image ids means feedback is never filled in here, so the token is
            // simply stripped; both flags are discarded.
            if (!CustomNotification(actRow, localeId, templateName, message, htmlMessage, out string subject, out string text, out string html, out bool _, out bool _, null, null))
            {
                return false;
            }
            var pictures = new List<LinkedResourceAttachment>();
            // The embedded pictures found in the HTML are collected into the list that is passed
            // to AddContentToEmail below, and the closing HTML is added that CustomNotification
            // leaves out.
            html = Act.EncodeEmbeddedPictures(ref html, ref pictures) + Mail.GetHtmlEnd();
            mail.Subject = StringLib.Trunc(subject, HelpdeskWebService.SUBJECT_MAX_LENGHT);
            // When htmlEnabled is false an empty HTML string is passed, so the mail carries only
            // the text part.
            Mail.AddContentToEmail(ref mail, text, htmlEnabled ? html : string.Empty, pictures);
            return true;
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
                // The cast gives null both when no ticket row exists and when the name is NULL,
                // and both cases give "". A requester named X gives " (X)".
                string requester = command.ExecuteScalar() as string;
                return string.IsNullOrEmpty(requester) ? string.Empty : " (" + requester + ")";
            }
        }

        /// <summary>
        /// The images of the feedback buttons (satisfied, unsatisfied).
        /// </summary>
        public static (LinkedResource, LinkedResource) SatisfactionFeedbackHelper()
        {
            // Each call creates new streams and resources from the embedded PNG data, so every
            // mail gets its own pair. Callers pass the content ids of these resources to
            // CustomNotification or ProcessFeedback as the image ids.
            return (new LinkedResource(new MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGPQW+AMAAIRARK0QUTlAAAAAElFTkSuQmCC")), "satisfied.png", "image/png"),
                new LinkedResource(new MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGO4YKUPAAMXATqSfrMvAAAAAElFTkSuQmCC")), "unsatisfied.png", "image/png"));
        }

        /// <summary>
        /// Replaces [$FeedbackGeneralForm$] with the feedback request: a link in the text, buttons with the images in the HTML.
        /// </summary>
        public static void ProcessFeedback(int ticketId, ref string plainText, ref string html, out bool feedbackEnabled, string satisfiedImageId, string unsatisfiedImageId)
        {
            // FeedbackButton appends "&FeedbackGeneral=satisfied" or "=unsatisfied" to this URL,
            // and the plain text shows it unchanged.
            string url = Global.Db.GetFeedbackUrl(ticketId);
            // The flag shows whether the token was present before replacement; CustomNotification
            // calls this only when it is, so the flag is true there.
            feedbackEnabled = html.Contains(FeedbackForm);
            plainText = plainText.Replace(FeedbackForm, string.Format(GlobalResource.FeedbackFillRequest, "", ": " + url));
            // The HTML gets a paragraph with the question and one with both buttons separated by a
            // space, their images referenced by content id.
            html = html.Replace(FeedbackForm, "<p>" + GlobalResource.FeedbackSatisfied + "</p><p>" + FeedbackButton(url, "satisfied", satisfiedImageId, GlobalResource.FeedbackValue1)
                + " " + FeedbackButton(url, "unsatisfied", unsatisfiedImageId, GlobalResource.FeedbackValue2) + "</p>");
        }

        /// <summary>
        /// Records the notification in the act that caused it: its HTML body and, when given, its recipients.
        /// </summary>
        public static void UpdateMailNotificationInDb(int actId, string body, string to, bool multipleRecipients)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("UPDATE tAct SET ActHtml = @body, sActTo = ISNULL(@to, sActTo) WHERE iActId = @actId", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@body", body);
                // A null recipient string is sent as DBNull, which is what makes the ISNULL above
                // keep the old value.
                command.Parameters.AddWithValue("@to", (object)to ?? DBNull.Value);
                command.Parameters.AddWithValue("@actId", actId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Until when the requester can reopen the ticket: the section's nHdSectionUserReopenDays after its resolution (NULL: no limit).
        /// </summary>
        public static string CreateReopenLimitLine(int ticketId, int personId)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT DATEADD(day, nHdSectionUserReopenDays, ISNULL(dHdTicketResolved, GETUTCDATE())) FROM tHdTicket JOIN tHdSection ON iHdSectionId = liHdTicketHdSectionId WHERE iHdTicketId = @ticketId",
                scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@ticketId", ticketId);
                // The cast gives null for a NULL result and also when the ticket is missing, so
                // both cases show the no-limit line.
                DateTime? until = command.ExecuteScalar() as DateTime?;
                // The UTC limit is converted to the person's local time before it is formatted.
                return until == null ? GlobalResource.ReopenNoLimitLine : string.Format(GlobalResource.ReopenLimitLine, UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(until, personId));
            }
        }

        /// <summary>
        /// Records the sent notification in the ticket's history as a notification act, its inline pictures as [$cid:documentId$].
        /// </summary>
        public static void SaveMailMessageNotificationToDb(MailMessage message, int ticketId, Dictionary<Guid, LinkedResourceAttachment> attachments, bool toRequester = false)
        {
            // The first text/html view, or null when the mail has none.
            string html = message.AlternateViews.FirstOrDefault(v => v.MediaType == "text/html")?.Content;
            foreach (KeyValuePair<Guid, LinkedResourceAttachment> picture in attachments)
            {
                // Content-id references such as "cid:" plus the picture's Guid become "[$cid:15$]"
                // for document 15, so the stored HTML points to saved documents instead of this
                // mail's parts. A null HTML stays null.
                html = html?.Replace("cid:" + picture.Key, "[$cid:" + picture.Value.DocumentId + "$]");
            }
            // The first sender, if any; its name and address are stored as NULL when there is
            // none.
            MailAddress from = message.From.FirstOrDefault();
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(@"INSERT INTO tAct (liActHdTicketId, liActKindId, sAct, mActNotice, ActHtml, sActFrom, sActFromEmail, sActTo, sActToEmail, bActShowApplicant)
VALUES (@ticketId, @kind, @subject, @text, @html, @from, @fromEmail, @to, @toEmail, @toRequester)", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@ticketId", ticketId);
                command.Parameters.AddWithValue("@kind", (int)API.Common.Model.Database.tActKind.ActKind.Notification);
                command.Parameters.AddWithValue("@subject", StringLib.Trunc(message.Subject, 255));
                // The plain text is stored as an empty string when absent, while a missing HTML
                // view is stored as NULL.
                command.Parameters.AddWithValue("@text", message.AlternateViews.FirstOrDefault(v => v.MediaType == "text/plain")?.Content ?? string.Empty);
                command.Parameters.AddWithValue("@html", (object)html ?? DBNull.Value);
                command.Parameters.AddWithValue("@from", (object)from?.DisplayName ?? DBNull.Value);
                command.Parameters.AddWithValue("@fromEmail", (object)from?.Address ?? DBNull.Value);
                // Display names fall back to addresses. Example: two recipients give "Name A;
                // b@host" here and both addresses joined with "; " below.
                command.Parameters.AddWithValue("@to", string.Join("; ", message.To.Select(a => a.DisplayName ?? a.Address)));
                command.Parameters.AddWithValue("@toEmail", string.Join("; ", message.To.Select(a => a.Address)));
                // The requester flag is stored in bActShowApplicant.
                command.Parameters.AddWithValue("@toRequester", toRequester);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The counts of the ticket's open children and of the open tickets blocking it.
        /// </summary>
        public static int[] GetOpenChildAndBlockedTicketCount(int ticketId)
        {
            // The first count takes ParentOf relations that start at this ticket and end at an
            // open ticket; the second takes Blocked relations that end at this ticket and start at
            // an open ticket. Open means neither resolved nor removed.
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(@"SELECT
(SELECT COUNT(*) FROM vTicketRelation r JOIN tHdTicket t ON t.iHdTicketId = r.EndHdTicketId
    WHERE r.BeginHdTicketId = @ticketId AND r.TicketRelationTypeId = @parentOf AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL),
(SELECT COUNT(*) FROM vTicketRelation r JOIN tHdTicket t ON t.iHdTicketId = r.BeginHdTicketId
    WHERE r.EndHdTicketId = @ticketId AND r.TicketRelationTypeId = @blocked AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL)", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@ticketId", ticketId);
                command.Parameters.AddWithValue("@parentOf", (int)SharedFunctionality.RelationTypeKind.ParentOf);
                command.Parameters.AddWithValue("@blocked", (int)SharedFunctionality.RelationTypeKind.Blocked);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // A SELECT without FROM always returns exactly one row and COUNT is never
                    // NULL, so the int casts hold; the result is [children, blockers].
                    reader.Read();
                    return new[] { (int)reader[0], (int)reader[1] };
                }
            }
        }

        /// <summary>
        /// The requester's (or the guest's) confirmation of the new ticket: its number, the ticket table and its link.
        /// </summary>
        public static void NotifyUserOnHdTicketCreated(int actId)
        {
            int lang = HelpdeskWebService.LangIndex(null);
            // Each row is one recipient. The culture is set before NewTicketMail so that the
            // subject and the texts come from resources in that recipient's language.
            foreach (DataRow row in TableDatasetRow.GetUserTable("1 = 1", actId).Rows)
            {
                HelpdeskWebService.SetCulture(row["iPersonLocaleId"] as int?, lang);
                MailMessage mail = NewTicketMail(row, string.Empty);
                MailAddress to = Mail.TryMailAddress(row["sUserEmail"].ToString(), row["sUser"].ToString());
                // A recipient with an unusable address is skipped and nothing is queued for them.
                if (to == null)
                {
                    continue;
                }
                mail.To.Add(to);
                int ticketId = (int)row["iHdTicketId"];
                TableDatasetRow.TicketField fields = TableDatasetRow.GetHdTicketFields(row["sHdSectionUserShowFields"].ToString());
                string text = string.Format(GlobalResource.YourRequestWasRecordedDotTheRequestIdIsParamDot, Act.GetHdTicketTag(row)) + " " + GlobalResource.WeWillKeepYouInformedDot;
                // The HTML is built from the text before the line below extends it, so the HTML
                // has the HTML table and no plain table or URL.
                string html = Mail.GetClearHtmlHead() + Mail.GetHtmlFriendly(text) + TableDatasetRow.GetHtmlTicketTable(ticketId, fields, (int)row["iPersonId"]) + Mail.GetHtmlEnd();
                text += "\r\n\r\n" + TableDatasetRow.GetHdTicketTable(ticketId, fields, (int)row["iPersonId"]) + HelpdeskWebService.GetTicketUrl(ticketId);
                Mail.AddContentToEmail(ref mail, text, HTMLNotificationsEnabled() ? html : string.Empty);
                Email.Queue(mail, Email.MailQueuePriority.Low);
            }
        }

        /// <summary>
        /// The new unassigned ticket to the section's solvers (HdSectionSolver), when the section notifies solvers of new tickets.
        /// </summary>
        public static void NotifySolverOnHdTicketCreated(int actId)
        {
            // The dataset gets the act and its documents; Rows[0] throws when the act does not
            // exist.
            DataSet ds = new DataSet();
            TableDatasetRow.Act_DataSetFill(ds, "Act", actId);
            TableDatasetRow.ActDocuments_DataSetFill(ds, "Document", actId);
            DataRow act = ds.Tables["Act"].Rows[0];
            DataTable solvers = new DataTable();
            // Solvers with no profile value or with value 1 are included; those without e-mail,
            // removed or hidden are left out. When the section does not notify on new tickets
            // there are no rows and the method returns.
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var adapter = new SqlDataAdapter(@"SELECT P.sPersonEmail, P.sPerson, T.*, S.*
FROM tHdTicket T
JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId
JOIN HdSectionSolver HS ON HS.HdSectionId = S.iHdSectionId
JOIN tPerson P ON P.iPersonId = HS.PersonId
LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId = P.iPersonId AND [Backup] = 0
WHERE T.iHdTicketId = @ticketId AND S.bHdSectionNotifySolverOnHdTicketOpen = 1
    AND P.sPersonEmail IS NOT NULL AND P.dPersonRemoved IS NULL AND P.bHidden = 0 AND (PV.IntValue = 1 OR PV.IntValue IS NULL)", scope.LegacyConnection))
            {
                // The adapter constructor takes only the connection, so the scope's transaction is
                // set on its command separately.
                adapter.SelectCommand.Transaction = scope.LegacyTransaction;
                adapter.SelectCommand.Parameters.AddWithValue("@ticketId", act["liActHdTicketId"]);
                adapter.Fill(solvers);
            }
            if (solvers.Rows.Count == 0)
            {
                return;
            }
            // T.* and S.* repeat on every row, so the first row serves for the ticket id, culture,
            // subject and section mailbox.
            DataRow row = solvers.Rows[0];
            int ticketId = (int)row["iHdTicketId"];
            HelpdeskWebService.SetCulture(row["DefaultLanguageId"] as int?, HelpdeskWebService.LangIndex(null));
            MailMessage mail = NewTicketMail(row, ExtendedSolversOrOperatorsSubject(ticketId));
            // Mail.GetRecipients takes the recipients from the solver rows and gets the section
            // mailbox as an address; its out flag is discarded.
            Mail.GetRecipients(solvers, Mail.TryMailAddress(row["sHdSectionEmail"].ToString()), ref mail, out bool _);
            string text = GlobalResource.TheNewRequestWasReceived + string.Format(GlobalResource.BrBrMessageColonBrParamBrBr, act["mActNotice"])
                + TableDatasetRow.GetHdTicketTable(ticketId, TableDatasetRow.TicketField.AllFields, (int)row["iHdSectionId"], false) + HelpdeskWebService.GetTicketUrl(ticketId);
            var pictures = new List<LinkedResourceAttachment>();
            string html = Mail.GetClearHtmlHead() + Mail.GetHtmlFriendly(GlobalResource.TheNewRequestWasReceived) + "<span class=\"title_font\">" + Mail.GetHtmlFriendly(GlobalResource.BrBrMessageColonBrBrBr) + "</span>";
            // The act's HTML or notice is inserted with its pictures, which are collected into the
            // list that is attached with the act's documents below.
            html = Act.insertHtmlIncludingPictures(html, act["ActHtml"].ToString(), act["mActNotice"].ToString(), actId, ref pictures)
                + TableDatasetRow.GetHtmlTicketTable(ticketId, TableDatasetRow.TicketField.AllFields, (int)row["iHdSectionId"], false) + Mail.GetHtmlEnd();
            Mail.AddContentToEmail(ref mail, text, HTMLNotificationsEnabled() ? html : string.Empty, pictures, ds.Tables["Document"]);
            // When GetRecipients added no To address, nothing is queued.
            if (mail.To.Count > 0)
            {
                Email.Queue(mail, Email.MailQueuePriority.Low);
            }
        }

        /// <summary>
        /// A mail from the ticket's section mailbox with the subject "tag name" and the end given.
        /// </summary>
        private static MailMessage NewTicketMail(DataRow row, string subjectEnd)
        {
            var mail = new MailMessage();
            // An unusable section address leaves From unset.
            MailAddress from = Mail.TryMailAddress(row["sHdSectionEmail"].ToString());
            if (from != null)
            {
                mail.From = from;
            }
            // The tag and ticket name are formatted with ParamParam, then subjectEnd such as "
            // (X)" is appended, and the whole subject is truncated to SUBJECT_MAX_LENGHT.
            mail.Subject = StringLib.Trunc(string.Format(GlobalResource.ParamParam, row["sHdTicketMessageTag"], row["sHdTicket"]) + subjectEnd, HelpdeskWebService.SUBJECT_MAX_LENGHT);
            return mail;
        }

        private static string FeedbackButton(string url, string value, string imageId, string text)
        {
            // Example: url "U", value "satisfied", imageId "img1" and text "T" give <a
            // href="U&FeedbackGeneral=satisfied"><img src="cid:img1" alt="T"/> T</a>; the text
            // serves as both alt text and label.
            return "<a href=\"" + url + "&FeedbackGeneral=" + value + "\"><img src=\"cid:" + imageId + "\" alt=\"" + text + "\"/> " + text + "</a>";
        }

        /// <summary>
        /// Setting: solvers hear of new messages only when they were addressed to the section's mailbox.
        /// </summary>
        public static bool RelaxedNewMessageNotification()
        {
            // Read by name on every call; nothing is cached here.
            return DbProperty.TryGetValueOrDefault<bool>("RelaxedNewMessageNotification");
        }

        /// <summary>
        /// Setting: a solver's or approver's message to the section's mailbox is forwarded to the requester.
        /// </summary>
        public static bool ShouldForwardMessageToRequester()
        {
            return DbProperty.TryGetValueOrDefault<bool>("ForwardMessageToRequester");
        }

        /// <summary>
        /// The section's switch: notify the previous solver when the ticket is passed on (tHdSection.bHdSectionNotifySolverOnHdTicketPassed).
        /// </summary>
        public static bool CanNotifyOnTicketPassed(int sectionId)
        {
            return GetSectionSwitch("bHdSectionNotifySolverOnHdTicketPassed", sectionId);
        }

        /// <summary>
        /// The section's switch: notify when the ticket is returned to the operators (tHdSection.bNotifySolverOnHdTicketReturnedToOperators).
        /// </summary>
        public static bool CanNotifyOnReturnedToOperators(int sectionId)
        {
            return GetSectionSwitch("bNotifySolverOnHdTicketReturnedToOperators", sectionId);
        }

        /// <summary>
        /// The column name becomes part of the SQL text, so it must be a bit column of tHdSection;
        /// the callers here pass only fixed names.
        /// </summary>
        private static bool GetSectionSwitch(string column, int sectionId)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT " + column + " FROM tHdSection WHERE iHdSectionId = @sectionId", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.Add("@sectionId", SqlDbType.Int).Value = sectionId;
                // A missing section or a NULL value gives false.
                return command.ExecuteScalar() as bool? ?? false;
            }
        }
    }
}
