/*
 * Builds and queues e-mail notifications for helpdesk tickets: when an approval item finishes,
 * when a ticket enters a state flagged for requester notification, and when a ticket is resolved,
 * with a separate pass for subscribers. Every web method first authenticates the request and
 * checks the database version, then returns without sending when no SMTP client is available. Each
 * one loads ticket or approval data into DataRows and loops over recipients, setting the culture
 * per recipient before composing a plain-text body and an optional HTML body. It then hands the
 * MailMessage to Email.Queue at highest priority. The approval and resolution paths collect
 * messages in a dictionary keyed by address, so one address gets one mail per call.
 * NotifyOnHdTicketResolved ends by calling NotifySubscribersOnHdTicketResolved, and the
 * state-change path also writes the requester's copy into the ticket's communication history.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Text;
using System.Web.SessionState;
using Mimerex.API.Common;
using Person = Mimerex.API.Common.Person;
using Mimerex.Global;
using System.Transactions;
using Rebex.Mail;
using Rebex.Mime;
using System.IO;
using Mimerex.API.ExternService.WebService;
using Mimerex.Helpdesk.Models.Approval;
using Mimerex.API.ExternService;
using Mimerex.Context;
using Mimerex.Context.DB;
using Rebex.Mime.Headers;
using Mimerex.Hd;
using Res = Resources;

namespace Mimerex.Helpdesk
{
    public partial class HelpdeskWebService : System.Web.Services.WebService, ISDWebService
    {
        /// <summary>
        /// Mails the outcome of one finished approval item to the people listed as its approvers.
        /// It returns without sending when the item is missing, still has result NA, was decided by
        /// the system person, or has no approvers. For an accepted or rejected item the deciding
        /// approver is skipped. Canceled and expired items go to all listed approvers whose address
        /// passes the checks in the loop.
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketApprovalItemFinished(int ticketApprovalItemId)
        {
            AuthenticateRequest();

            Infrastructure.Database.CheckVersion();

            // No SMTP client means mail cannot go out, so the call ends before any approval data
            // is loaded.
            if (Mail.GetSmtpClient() == null)
            {
                return;
            }

            DataRow approvalItem = Approval.GetApprovalItem(ticketApprovalItemId);
            // ResultId is unboxed directly into ApprovalResult, so the column must hold an
            // integer; NA means the item has no result yet. object.Equals on ApproverId does not
            // match when that column is DBNull, so such items continue.
            if (approvalItem == null 
                 || ApprovalResult.NA.Equals((ApprovalResult)approvalItem["ResultId"]) 
                 || object.Equals(approvalItem["ApproverId"], Person.GetSystem().iPersonId))
            {
                return;
            }

            DataTable approvers = Approval.GetApprovalItemApprovers(ticketApprovalItemId);
            int ticketId = (int)approvalItem["TicketId"];

            // An item without approver rows produces no mail.
            if (approvers.Rows.Count < 1)
            {
                return;
            }

            // for suppression of multiple notification to the same email address
            Dictionary<string, MailMessage> messages = new Dictionary<string, MailMessage>();

            bool bHtmlNotificationsEnabled = NotificationHelper.HTMLNotificationsEnabled();
            ApprovalResult approvalResult = (ApprovalResult)approvalItem["ResultId"];

            // LangIndex(null) is passed to SetCulture for every approver as the value to use when
            // the person has no locale of their own.
            int langIndex = LangIndex(null);
            

            foreach (DataRow row in approvers.Rows)
            {
                // iPersonLocaleId is read with 'as int?', so DBNull becomes null; SetCulture runs
                // before any Res text is formatted for this approver.
                SetCulture(row["iPersonLocaleId"] as int?, langIndex);

                MailMessage message = new MailMessage();

                // Equals on the boxed ApproverId compares values, so this matches when the row's
                // iPersonId holds the same number.
                if ((ApprovalResult.Accepted.Equals(approvalResult) || ApprovalResult.Rejected.Equals(approvalResult))
                  && approvalItem["ApproverId"].Equals(row["iPersonId"]))
                {
                    // do not send approval result notification to approver 
                    continue;
                }

                MailAddress from;
                // The section mailbox becomes the sender only when it parses as an address;
                // otherwise From stays unset.
                if ((from = Mail.TryMailAddress(approvalItem["SectionEmail"].ToString())) != null)
                {
                    message.From = from;
                }

                MailAddress to;
                // A row is skipped when its address does not parse, when Mail.IsHdSectionEmail
                // reports it as a section mailbox, or when an earlier row already produced a mail
                // to it; the ContainsKey check also keeps messages.Add below from throwing on a
                // duplicate key.
                if ((to = Mail.TryMailAddress(row["sPersonEmail"].ToString(), row["sPerson"].ToString())) == null ||
                   Mail.IsHdSectionEmail(to) ||
                   messages.ContainsKey(to.Address))
                {
                    continue;
                }

                // Subject is the ForApproval label, then tag and ticket name through ParamParam,
                // cut to SUBJECT_MAX_LENGHT characters by CropSubject.
                string subject = CropSubject(Res.GlobalResource.ForApproval + ": " + string.Format(Res.GlobalResource.ParamParam, approvalItem["TicketTag"].ToString(), approvalItem["TicketName"]));
                string htmlMessage = BuildApprovalItemFinishedHtmlNotification(approvalResult, approvalItem, row, subject);
                // The text part is the HTML body with tags stripped, so both parts carry the same
                // wording.
                string textMessage = StringLib.StripHtml(htmlMessage);
                string embeddedHtmlPart = string.Empty;

                // With HTML notifications off, embeddedHtmlPart stays empty and AddContentToEmail
                // receives only the text part.
                if (bHtmlNotificationsEnabled)
                {
                    embeddedHtmlPart = Mail.GetClearHtmlHead() + StringLib.ReplaceNewLinesWithBr(htmlMessage);
                }

                message.To.Add(to);
                message.Subject = subject;

                // No linked resources and no document table are passed, so approval mails carry no
                // attachments.
                Mail.AddContentToEmail(ref message, textMessage, embeddedHtmlPart, null, null);
                messages.Add(to.Address, message);


            }

            // Queuing happens only after the loop, once per distinct address.
            SendEmails(messages);
        }

        /// <summary>
        /// Notifies the ticket's user and subscribers when the ticket is in a state whose
        /// SendNotificationForRequester flag is set. A non-zero actId names the communication act
        /// whose documents are attached and whose history record is updated. isAfterApproval and
        /// the requested act id are passed on to the body builder. The ticket query runs on the
        /// connection scope opened here.
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketStateChange(int ticketId, int? actId = null, bool isAfterApproval = false, int? stateId = null)
        {
            AuthenticateRequest();

            using (var scope = MimerexContext.GetConnectionScope())
            {
                Infrastructure.Database.CheckVersion();

                // 0 is treated like an absent act id, so callers may pass either.
                if (actId == 0)
                {
                    actId = null;
                }

                // requestedActId keeps what the caller asked for; actId may later be replaced by a
                // fallback, and the attachment and history steps below test requestedActId, not
                // actId.
                int? requestedActId = actId;

                if (Mail.GetSmtpClient() == null)
                {
                    return;
                }

                bool bHtmlNotificationsEnabled = NotificationHelper.HTMLNotificationsEnabled();
                string ticketMessageTag,
                       ticketBody,
                       ticketSectionEmail;

                // Reads the tag, title and current state of the ticket, joined to its section to
                // get the section e-mail.
                using (SqlCommand cmd =
                    new SqlCommand(@"
                        select sHdTicketMessageTag, sHdTicket, sHdSectionEmail, TicketStateId
from tHdTicket 
join tHdSection on iHdSectionId = liHdTicketHdSectionId
where iHdTicketId = @TicketId", scope.LegacyConnection, scope.LegacyTransaction))
                {
                    cmd.Parameters.Add("@TicketId", SqlDbType.Int).Value = ticketId;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            // An unknown ticket id is raised as an error instead of ending
                            // silently.
                            throw new Exception("Failed to find ticket.");
                        }

                        ticketMessageTag = reader["sHdTicketMessageTag"].ToString();
                        ticketBody = reader["sHdTicket"].ToString();
                        ticketSectionEmail = reader["sHdSectionEmail"].ToString();
                        // A caller-supplied non-zero stateId wins; otherwise the ticket's stored
                        // state is used, and a NULL column gives 0.
                        if (stateId == null || stateId.Value == 0)
                        {
                            stateId = reader["TicketStateId"] as int? ?? 0;
                        }
                    }
                }

                // check whether requester should be notified on this state
                var state = Mimerex.API.SD.TicketState.GetById(stateId.Value);
                // A state that GetById does not return, or one without the requester flag, ends
                // the call with no mail.
                if (!(state?.SendNotificationForRequester ?? false))
                {
                    return;
                }

                // Without a requested act, actId is filled from GetArbitraryActIdFromTicket.
                if (actId == null)
                {
                    actId = GetArbitraryActIdFromTicket(ticketId);
                }

                DataSet attachments = new DataSet();
                // Documents of the requested act go into the CommentAct table of the attachments
                // DataSet, loaded once before the recipient loop and reused for every recipient.
                if (requestedActId != null)
                {
                    TableDatasetRow.ActDocuments_DataSetFill(attachments, "CommentAct", (int)actId);
                }

                // Each row supplies email, sPerson, iPersonLocaleId and a requester column that
                // the loop tests for the value 1.
                DataTable ticketUserAndSubscribers
                  = TableDatasetRow.GetTicketUserAndSubscribers(ticketId);
                // Satisfaction feedback is added only when IsActivated(2290) is true, and then
                // only to rows whose requester value is 1.
                bool iAddSatisfactionFeedback = IsActivated(2290);

                int langIndex = LangIndex(null);
                
                foreach (DataRow row in ticketUserAndSubscribers.Rows)
                {
                    // The returned localeId is passed on to
                    // GetNotificationForRequesterOnTicketStateChange below.
                    int localeId = SetCulture(row["iPersonLocaleId"] as int?, langIndex);

                    MailMessage message = new MailMessage();
                    // Subject is tag and title through ParamParam, cut with String.Remove to
                    // SUBJECT_MAX_LENGHT characters; if that limit were 10, a 14-character subject
                    // would keep its first 10.
                    message.Subject = string.Format(Res.GlobalResource.ParamParam, ticketMessageTag, ticketBody);
                    message.Subject = message.Subject.Length > SUBJECT_MAX_LENGHT ? message.Subject.Remove(SUBJECT_MAX_LENGHT) : message.Subject;

                    MailAddress from;
                    if ((from = Mail.TryMailAddress(ticketSectionEmail)) != null)
                    {
                        message.From = from;
                    }

                    List<LinkedResourceAttachment> mailAttachments = new List<LinkedResourceAttachment>();
                    string textMessage;
                    string embeddedHtmlMessage = Mail.GetClearHtmlHead(); //HTML head only if enabled
                    // The body is built anew for each recipient because it takes localeId; the
                    // true argument, isAfterApproval and requestedActId are passed through
                    // unchanged.
                    string embeddedHtmlBody = GetNotificationForRequesterOnTicketStateChange(ticketId, stateId.Value, localeId, true, isAfterApproval, requestedActId);

                    // Find images from the message that are coming from new linked documents to the case
                    List<int> newlyReffrencedActIds = GetDataActIdsFromMessage(embeddedHtmlBody);

                    // cannedPlainResponse is head plus body with CRLF turned into <br />, taken
                    // before EncodeEmbeddedPictures rewrites embeddedHtmlBody; it is the copy
                    // later saved to the communication record.
                    string cannedPlainResponse = embeddedHtmlMessage;
                    cannedPlainResponse += embeddedHtmlBody;
                    cannedPlainResponse = cannedPlainResponse.Replace("\r\n", "<br />");

                    // Each document of the requested act that is not already shown inline in the
                    // body becomes a regular attachment built from the stored bytes, file name and
                    // content type.
                    if (requestedActId != null)
                    {
                        for (int iDoc = 0; iDoc < attachments.Tables["CommentAct"].Rows.Count; iDoc++)
                        {
                            if (!Act.IsAttachmentInlineImage(embeddedHtmlBody, (int)attachments.Tables["CommentAct"].Rows[iDoc]["iDocumentId"]))
                            {
                                var att = new Attachment
                                {
                                    Options = MimeOptions.NonStandardNamesInDefaultCharset
                                };
                                att.SetContent(
                                  new MemoryStream((byte[])attachments.Tables["CommentAct"].Rows[iDoc]["oDocument"]),
                                  attachments.Tables["CommentAct"].Rows[iDoc]["sDocument"].ToString(),
                                  attachments.Tables["CommentAct"].Rows[iDoc]["sDocumentContentType"].ToString());
                                message.Attachments.Add(att);
                            }
                        }
                    }

                    // Each act referenced from the body gets its own DataAct<id> table, filled
                    // only on first need; because the DataSet lives outside the loop, later
                    // recipients reuse it, so act 57 is loaded into DataAct57 once.
                    foreach (int newActId in newlyReffrencedActIds)
                    {
                        string actString = "DataAct" + newActId.ToString();
                        if (!attachments.Tables.Contains(actString))
                        {
                            TableDatasetRow.ActDocuments_DataSetFill(attachments, actString, newActId);
                        }
                        // Same rule as for the comment act: only documents not used as inline
                        // images are attached.
                        for (int iDoc = 0; iDoc < attachments.Tables[actString].Rows.Count; iDoc++)
                        {
                            if (!Act.IsAttachmentInlineImage(embeddedHtmlBody, (int)attachments.Tables[actString].Rows[iDoc]["iDocumentId"]))
                            {
                                var att = new Attachment
                                {
                                    Options = MimeOptions.NonStandardNamesInDefaultCharset
                                };
                                att.SetContent(
                                  new MemoryStream((byte[])attachments.Tables[actString].Rows[iDoc]["oDocument"]),
                                  attachments.Tables[actString].Rows[iDoc]["sDocument"].ToString(),
                                  attachments.Tables[actString].Rows[iDoc]["sDocumentContentType"].ToString());
                                message.Attachments.Add(att);
                            }
                        }
                    }

                    // EncodeEmbeddedPictures takes embeddedHtmlBody and mailAttachments by ref,
                    // and its result is appended after the head; the text part is derived from
                    // that HTML before CRLF is turned into <br />, so it keeps its line breaks.
                    embeddedHtmlMessage += Act.EncodeEmbeddedPictures(ref embeddedHtmlBody, ref mailAttachments);
                    textMessage = StringLib.StripHtml(embeddedHtmlMessage);
                    embeddedHtmlMessage = embeddedHtmlMessage.Replace("\r\n", "<br />");

                    LinkedResource satisfiedImage = null;
                    LinkedResource unsatisfiedImage = null;
                    bool hasSatisfactionFeedback = false;
                    // requester is parsed from its string form, so the column must hold a number;
                    // ProcessFeedback edits both bodies by ref and reports through
                    // hasSatisfactionFeedback whether a feedback block went in.
                    if (int.Parse(row["requester"].ToString()) == 1 && iAddSatisfactionFeedback)
                    {
                        (satisfiedImage, unsatisfiedImage) = NotificationHelper.SatisfactionFeedbackHelper();
                        
                        // add satisfaction feedback to notification to requestor 

                        NotificationHelper.ProcessFeedback(ticketId, ref textMessage, ref embeddedHtmlMessage, out hasSatisfactionFeedback, satisfiedImage.ContentId.Id, unsatisfiedImage.ContentId.Id);
                        // remove the comment after replace
                        cannedPlainResponse = cannedPlainResponse.Replace("[$FeedbackGeneralForm$]", "");
                    }
                    // mailAttachments, filled by EncodeEmbeddedPictures, goes in with the text
                    // part; the HTML part is passed only when HTML notifications are on.
                    Mail.AddContentToEmail(ref message, textMessage, bHtmlNotificationsEnabled ? embeddedHtmlMessage : string.Empty, mailAttachments, attachments.Tables["Document"]);
                    // The two feedback images are added only when the HTML part is present and
                    // ProcessFeedback reported a feedback block, since only that HTML refers to
                    // them by content id.
                    if (bHtmlNotificationsEnabled && !string.IsNullOrEmpty(embeddedHtmlMessage) && hasSatisfactionFeedback)
                    {
                        message.Resources.Add(satisfiedImage);
                        message.Resources.Add(unsatisfiedImage);
                    }

                    MailAddress to;
                    // The mail is queued only for a parsable address that is not a section
                    // mailbox; otherwise the message built above is dropped.
                    if ((to = Mail.TryMailAddress(row["email"].ToString(), row["sPerson"].ToString())) != null && !Mail.IsHdSectionEmail(to))
                    {
                        message.To.Add(to);

                        // Each recipient is queued as soon as its message is ready; this method
                        // keeps no per-address dictionary.
                        Email.Queue(message, Email.MailQueuePriority.Highest);

                        if (int.Parse(row["requester"].ToString()) == 1)
                        {
                            // only for requestor save the body to the history of communication
                            if (requestedActId == null)
                            {
                                // no communication, old protocol
                                NotificationHelper.SaveMailMessageNotificationToDb(message, ticketId, mailAttachments.ToDictionary(i => i.UniqueName, i => i), true);
                            }
                            else
                            {
                                // new - inside communication record about notification
                                DataTable requestParticipants = TableDatasetRow.GetRequestParticipantsTable("1 = 1", ticketId);
                                // Every request participant with a parsable address is appended to
                                // To, so the stored recipient string lists them too.
                                foreach (DataRow item in requestParticipants.Rows)
                                {
                                    // Re-make the 'TO' field of message
                                    MailAddress to_MA = Mail.TryMailAddress(item["sUserEmail"].ToString(), item["sUser"].ToString());
                                    if (to_MA != null)
                                    {
                                        message.To.Add(to_MA);
                                    }
                                }
                                // One recipient stores just the display name; several are joined
                                // as 'Name <address>' with '; ', so two entries give 'N1 <a1>; N2
                                // <a2>' and the Contains(';') result passed along is true.
                                string toString = message.To.Count == 1 ? message.To.First().DisplayName : string.Join("; ", message.To.Select(x => x.DisplayName + " <" + x.Address + ">"));
                                // The record of act requestedActId receives cannedPlainResponse,
                                // not the encoded HTML that was queued.
                                NotificationHelper.UpdateMailNotificationInDb(requestedActId.Value, cannedPlainResponse, toString, toString.Contains(';'));
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Queues each collected message at highest priority, skipping any whose To list is empty.
        /// </summary>
        private static void SendEmails(Dictionary<string, MailMessage> messages)
        {
            foreach (MailMessage message in messages.Values)
            {
                if (message.To.Count > 0)
                {
                    Email.Queue(message, Email.MailQueuePriority.Highest);
                }
            }
        }

        /// <summary>
        /// Returns the subject unchanged when it fits, otherwise its first SUBJECT_MAX_LENGHT
        /// characters.
        /// </summary>
        private static string CropSubject(string subject)
        {
            if (subject.Length > SUBJECT_MAX_LENGHT)
            {
                return subject.Remove(SUBJECT_MAX_LENGHT);
            }

            return subject;
        }

        /// <summary>
        /// Builds the HTML body for a finished approval item: a localized outcome sentence, a link
        /// to the ticket, the quoted original request, and the current approver message for that
        /// step. Accepted and Rejected name the item's ApproverName; Canceled and Expired use fixed
        /// texts; any other result leaves the outcome text empty.
        /// </summary>
        private static string BuildApprovalItemFinishedHtmlNotification(ApprovalResult approvalResult, DataRow approvalItem, DataRow approver, string subject)
        {
            string result = "";
            switch (approvalResult)
            {
                case ApprovalResult.Accepted:
                    result = String.Format(Res.GlobalResource.MatterApprovedParamDot, approvalItem["ApproverName"]);
                    break;
                case ApprovalResult.Rejected:
                    result = String.Format(Res.GlobalResource.MatterRejectedParamDot, approvalItem["ApproverName"]);
                    break;
                case ApprovalResult.Canceled:
                    result = Res.GlobalResource.ApprovalWasCanceledDot;
                    break;
                case ApprovalResult.Expired:
                    result = Res.GlobalResource.ApprovalHasExpiredDot;
                    break;
            }

            StringBuilder sb = new StringBuilder();
            // The outcome sentence and an HTML link to WebAppUrl/Ticket/<TicketId>, labelled with
            // TicketTag, fill the two placeholders of ApprovalItemHasFinishedDot.
            sb.AppendFormat(Res.GlobalResource.ApprovalItemHasFinishedDot, result, StringLib.CreateHtmlLink(DbProperty.WebAppUrl + "/Ticket/" + approvalItem["TicketId"].ToString(), approvalItem["TicketTag"].ToString()));
            // These line breaks separate the outcome from the quoted original; they become <br> in
            // the final replace.
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine();
            sb.Append(Res.GlobalResource.OriginalMessage);
            // The quote header shows the section mailbox as sender, the item's start time from
            // GetApprovalItemStarted, the approver as recipient and the mail subject; the other
            // arguments are passed as empty strings, null or true.
            sb.Append(
              Act.GetOriginalMessageHtml(
              "",
              approvalItem["SectionEmail"].ToString(),
              Approval.GetApprovalItemStarted(int.Parse(approvalItem["ApprovalItemId"].ToString())).ToString(),
              approver["sPerson"].ToString(),
              approver["sPersonEmail"].ToString(),
              "",
              subject,
              "",
              "",
              null,
              true,
              true,
              ""));

            // A separate connection scope is opened just to fetch the approver message for this
            // step and is disposed before returning.
            using (var scope = MimerexContext.GetConnectionScope())
            {
                sb.Append(
                  Mimerex.Hd.Approval.GetActualMessageForApproverForApprovalStep(
                    scope.LegacyConnection, scope.LegacyTransaction,
                    int.Parse(approvalItem["ApprovalItemId"].ToString()), 0, false, false)
                );
            }

            // All newlines in the assembled text, including those from AppendLine, become line
            // breaks for HTML display.
            return Mimerex.Global.StringLib.ReplaceNewLinesWithBr(sb.ToString());
        }

        /// <summary>
        /// Sends the resolution notice for the ticket of actId to users selected by the section's
        /// notify-on-resolved flag, then calls NotifySubscribersOnHdTicketResolved with the same
        /// arguments. message is the plain final report and htmlMessage its HTML form. A null value
        /// becomes an empty string where it is passed to CustomNotification or formatted into the
        /// text body.
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketResolved(int actId, string message, string htmlMessage)
        {
            AuthenticateRequest();

            using (var scope = MimerexContext.GetConnectionScope())
            {
                Infrastructure.Database.CheckVersion();

                if (Mail.GetSmtpClient() == null)
                {
                    return;
                }

                bool bHtmlNotificationsEnabled = NotificationHelper.HTMLNotificationsEnabled();
                DataSet ticketInfo = new DataSet();
                // Ticket details come from the act returned by Act.GetStartingAct(actId); Rows[0]
                // throws if that fill returned no row.
                TableDatasetRow.Act_DataSetFill(ticketInfo, "Act", Act.GetStartingAct(actId));
                DataRow startingActRow = ticketInfo.Tables["Act"].Rows[0];

                // Only users matched by the bHdSectionPersonNotifyUserOnHdTicketResolved = 1
                // filter for this act are mailed here.
                DataTable reportedEmails = TableDatasetRow.GetUserTable("bHdSectionPersonNotifyUserOnHdTicketResolved = 1", actId);

                Dictionary<string, MailMessage> messages = new Dictionary<string, MailMessage>();
                MailAddress from;

                string feedbackUrl = null;
                // A feedback URL for the ticket is fetched only when IsActivated(2290) is true; it
                // drives the feedback block of the fallback body.
                if (IsActivated(2290))
                {
                    feedbackUrl = Mimerex.Global.Db.GetFeedbackUrl(int.Parse(startingActRow["liActHdTicketId"].ToString()));
                }
                else
                {
                    feedbackUrl = null;
                }
                int langIndex = LangIndex(null);

                foreach (DataRow row in reportedEmails.Rows)
                {
                    int localeId = SetCulture(row["iPersonLocaleId"] as int?, langIndex);

                    MailMessage emailMessage = new MailMessage();
                    if ((from = Mail.TryMailAddress(row["sHdSectionEmail"].ToString())) != null)
                    {
                        emailMessage.From = from;
                    }

                    MailAddress to;
                    // The first row for an address wins and later rows with the same address are
                    // skipped, which also keeps messages.Add from throwing.
                    if ((to = Mail.TryMailAddress(row["sUserEmail"].ToString(), row["sUser"].ToString())) != null && !messages.ContainsKey(to.Address))
                    {
                        emailMessage.To.Add(to);

                        // When the row's person is the ticket's user, the request participants are
                        // added to the same message; a NULL liHdTicketUserPersonId makes 'as int?'
                        // null and the comparison false.
                        if (Convert.ToInt32(row["iPersonId"]) == (row["liHdTicketUserPersonId"] as int?))
                        {
                            DataTable ticketParticipant = TableDatasetRow.GetRequestParticipantsTable("bHdSectionPersonNotifyUserOnHdTicketResolved = 1", Convert.ToInt32(row["iHdTicketId"]));
                            MailAddress cc;
                            foreach (DataRow dr in ticketParticipant.Rows)
                            {
                                cc = Mail.TryMailAddress(dr["sUserEmail"].ToString(), dr["sUser"].ToString());
                                if (cc != null)
                                {
                                    emailMessage.To.Add(cc);
                                }
                            }
                        }


                        string textBody = "";
                        string htmlBody = "";
                        string subject = "";
                        string resolvedMessage = "";
                        // The reopen-limit line is computed for this ticket and person and appears
                        // in both bodies of the fallback message.
                        string limitedReopenLineMessage = NotificationHelper.CreateReopenLimitLine((int)row["iHdTicketId"], (int)row["iPersonId"]);
                        List<LinkedResourceAttachment> mailAttachments = new List<LinkedResourceAttachment>();

                        LinkedResource satisfiedImage = null;
                        LinkedResource unsatisfiedImage = null;

                        bool hasSatisfactionFeedback = false;


                        (satisfiedImage, unsatisfiedImage) = NotificationHelper.SatisfactionFeedbackHelper();

                        // CustomNotification returns true when a notification for
                        // NotifyUserOnHdTicketResolved is set up, filling subject, text, HTML and
                        // whether feedback was included; the feedback images' content ids are
                        // passed so its HTML can refer to them.
                        if (NotificationHelper.CustomNotification(startingActRow, localeId, "NotifyUserOnHdTicketResolved", message??"", htmlMessage??"",
                            out subject, out textBody, out htmlBody, out hasSatisfactionFeedback,out bool htmlNotificationsEnabled, satisfiedImage.ContentId.Id, unsatisfiedImage.ContentId.Id))
                        {
                            // The messages for notifications are defined in the settings

                            emailMessage.Subject = subject;
                            emailMessage.Subject = emailMessage.Subject.Length > SUBJECT_MAX_LENGHT ? emailMessage.Subject.Remove(SUBJECT_MAX_LENGHT) : emailMessage.Subject;

                            resolvedMessage = htmlBody;

                            // Inline pictures in that HTML are moved into mailAttachments, then
                            // the closing markup from Mail.GetHtmlEnd is appended.
                            resolvedMessage = Act.EncodeEmbeddedPictures(ref resolvedMessage, ref mailAttachments);
                            resolvedMessage = resolvedMessage + Mail.GetHtmlEnd();
                        }
                        else
                        {
                            // Fallback body when CustomNotification returns false: the localized
                            // resolved sentence, the final report, the ticket fields the section
                            // shows users, the ticket URL, the reopen line and, if present, the
                            // feedback URL.
                            emailMessage.Subject = string.Format(Res.GlobalResource.ParamParam, row["sHdTicketMessageTag"].ToString(), row["sHdTicket"]);
                            emailMessage.Subject = emailMessage.Subject.Length > SUBJECT_MAX_LENGHT ? emailMessage.Subject.Remove(SUBJECT_MAX_LENGHT) : emailMessage.Subject;

                            textBody = Res.GlobalResource.YourRequestWasResolvedDot;
                            textBody += string.Format(Res.GlobalResource.BrBrFinalReportColonBrParamBrBr, message ?? "");
                            textBody += TableDatasetRow.GetHdTicketTable(Convert.ToInt32(row["iHdTicketId"]), TableDatasetRow.GetHdTicketFields(row["sHdSectionUserShowFields"].ToString()), (int)row["iPersonId"], true, false);
                            textBody += GetTicketUrl((int)row["iHdTicketId"]);
                            textBody = textBody + "\n" + limitedReopenLineMessage + "\n";
                            if (feedbackUrl != null)
                            {
                                textBody = textBody + "\n" + string.Format(Res.GlobalResource.FeedbackFillRequest, "", ": " + feedbackUrl);
                            }

                            resolvedMessage = Mail.GetClearHtmlHead(); //HTML head only if enabled
                            resolvedMessage += Mail.GetHtmlFriendly(Res.GlobalResource.YourRequestWasResolvedDot);
                            resolvedMessage = resolvedMessage + "<span class=\"title_font\">" + Mail.GetHtmlFriendly(Res.GlobalResource.BrBrFinalReportColonBrBrBr) + "</span>";
                            // insertHtmlIncludingPictures receives both forms of the report and
                            // the act id, and adds any pictures it takes to mailAttachments by
                            // ref.
                            resolvedMessage = Act.insertHtmlIncludingPictures(resolvedMessage, htmlMessage, message, actId, ref mailAttachments, true);
                            resolvedMessage = resolvedMessage + "<br>";

                            // The choice is appended to feedbackUrl as
                            // '&FeedbackGeneral=satisfied' or '&FeedbackGeneral=unsatisfied'; each
                            // link shows its image through cid: and the content id of the matching
                            // linked resource.
                            if (feedbackUrl != null)
                            {
                                resolvedMessage = resolvedMessage + "<p class=\"base_font\" style=\"margin-bottom:4px;\">" + Res.GlobalResource.FeedbackSatisfied + "</p>";
                                resolvedMessage = resolvedMessage + "<table style=\"margin-bottom:10px;\"><tr><td class=\"img_satisfied\" style=\"text-align:center;padding:0px 12px 6px 12px;margin-right:14px;\"><a style=\"text-decoration:none;color:#0868a3;\" href=\"" + feedbackUrl + "&FeedbackGeneral=satisfied\"><img src='cid:" + satisfiedImage.ContentId.Id + "' alt=\"" + Res.GlobalResource.FeedbackValue1 + "\"/><br>" + Res.GlobalResource.FeedbackValue1 + "</a></td>";
                                resolvedMessage = resolvedMessage + "<td class=\"img_satisfied\" style=\"text-align:center;padding:0px 12px 6px 12px;\"><a style=\"text-decoration:none;color:#0868a3;\" href=\"" + feedbackUrl + "&FeedbackGeneral=unsatisfied\"><img src='cid:" + unsatisfiedImage.ContentId.Id + "' alt=\"" + Res.GlobalResource.FeedbackValue2 + "\"/><br>" + Res.GlobalResource.FeedbackValue2 + "</a></td></tr></table>";
                                // On the fallback path the flag is set only here, so the images
                                // are added only when this block was written.
                                hasSatisfactionFeedback = true;
                            }

                            resolvedMessage = resolvedMessage + "<span class=\"base_font\">" + Mail.GetHtmlFriendly(limitedReopenLineMessage) + "</span>";
                            resolvedMessage += TableDatasetRow.GetHtmlTicketTable(Convert.ToInt32(row["iHdTicketId"]), TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"], true, false);
                            resolvedMessage += "</td></tr></table></body></html>";

                            // CRLF from resource texts and the ticket table become <br /> after
                            // all parts are joined.
                            resolvedMessage = resolvedMessage.Replace("\r\n", "<br />");

                        }

                        Mail.AddContentToEmail(ref emailMessage, textBody, bHtmlNotificationsEnabled ? resolvedMessage : string.Empty, mailAttachments, null);
                        // Images are added only when the HTML part is sent and holds the feedback
                        // links that refer to them.
                        if (bHtmlNotificationsEnabled && !string.IsNullOrEmpty(resolvedMessage) && hasSatisfactionFeedback)
                        {
                            emailMessage.Resources.Add(satisfiedImage);
                            emailMessage.Resources.Add(unsatisfiedImage);
                        }

                        Act.SetAttachments(emailMessage, actId, htmlMessage); //so that requester gets the final notification with attachments aswell

                        messages.Add(to.Address, emailMessage);
                    }
                }

                // Queuing waits until all rows are processed, so each distinct primary address
                // gets one message.
                foreach (MailMessage mMessage in messages.Values)
                {
                    if (mMessage.To.Count > 0)
                    {
                        Email.Queue(mMessage, Email.MailQueuePriority.Highest);
                    }
                }
            }

            // This runs after the connection scope is disposed; as a direct call it authenticates
            // and checks the version again, and an exception it raises reaches the caller after
            // the requester mails were already passed to Email.Queue.
            NotifySubscribersOnHdTicketResolved(actId, message, htmlMessage);
        }

        /// <summary>
        /// Sends the resolution notice to the subscribers returned by GetSubscribersTable(actId).
        /// It chooses the body the same way as NotifyOnHdTicketResolved, but passes no feedback
        /// images and adds no reopen line. Both bodies end with a note on why the mail was sent,
        /// with a cancel link.
        /// </summary>
        [WebMethod]
        public void NotifySubscribersOnHdTicketResolved(int actId, string message, string htmlMessage)
        {
            AuthenticateRequest();

            Infrastructure.Database.CheckVersion();


            if (Mail.GetSmtpClient() == null)
            {
                return;
            }

            bool bHtmlNotificationsEnabled = NotificationHelper.HTMLNotificationsEnabled();
            DataSet ticketInfo = new DataSet();
            TableDatasetRow.Act_DataSetFill(ticketInfo, "Act", Act.GetStartingAct(actId));
            DataRow startingActRow = ticketInfo.Tables["Act"].Rows[0];

            DataTable reportedEmails = TableDatasetRow.GetSubscribersTable(actId);

            Dictionary<string, MailMessage> messages = new Dictionary<string, MailMessage>();
            MailAddress from;

            int langIndex = LangIndex(null);

            foreach (DataRow row in reportedEmails.Rows)
            {
                int localeId = SetCulture(row["iPersonLocaleId"] as int?, langIndex);

                MailMessage emailMessage = new MailMessage();
                if ((from = Mail.TryMailAddress(row["sHdSectionEmail"].ToString())) != null)
                {
                    emailMessage.From = from;
                }

                MailAddress to;
                if ((to = Mail.TryMailAddress(row["sUserEmail"].ToString(), row["sUser"].ToString())) != null && !messages.ContainsKey(to.Address))
                {
                    emailMessage.To.Add(to);

                    string textBody;
                    string htmlBody = "";
                    string subject = "";
                    string resolvedMessage = "";
                    // Two cancel links are built: the one with false goes into the HTML note, the
                    // one with true into the text note.
                    string cancelSubscribeLink = NotificationHelper.CreateCancelNotificationsLink(Convert.ToInt32(row["iPersonId"]), Convert.ToInt32(row["iHdTicketId"]), false);
                    string cancelAllNotifsLink = NotificationHelper.CreateCancelNotificationsLink(Convert.ToInt32(row["iPersonId"]), Convert.ToInt32(row["iHdTicketId"]), true);
                    List<LinkedResourceAttachment> mailAttachments = new List<LinkedResourceAttachment>();
                    // Null content ids are passed because subscribers get no feedback images.
                    if (NotificationHelper.CustomNotification(startingActRow, localeId, "NotifyUserOnHdTicketResolved", message??"", htmlMessage??"",
                        out subject, out textBody, out htmlBody, out bool desiresSatisfactionFeedback, out bool htmlNotificationsEnabled, null, null))
                    {
                        //The messages for notifications are defined in the settings
                        emailMessage.Subject = subject;
                        emailMessage.Subject = emailMessage.Subject.Length > SUBJECT_MAX_LENGHT ? emailMessage.Subject.Remove(SUBJECT_MAX_LENGHT) : emailMessage.Subject;
                        // The subscription note is appended to both bodies of the set-up
                        // notification before its pictures are encoded.
                        textBody = textBody + "\n\n" + string.Format(Res.GlobalResource.SubscribeWhyAmIGettingThis, cancelAllNotifsLink);
                        resolvedMessage = htmlBody;
                        resolvedMessage = resolvedMessage + "<br /><hr noshade class=\"quoted_message_line\"><i>" + string.Format(Res.GlobalResource.SubscribeWhyAmIGettingThis, cancelSubscribeLink) + "</i>";

                        resolvedMessage = Act.EncodeEmbeddedPictures(ref resolvedMessage, ref mailAttachments);
                        resolvedMessage = resolvedMessage + Mail.GetHtmlEnd();
                    }
                    else
                    {
                        emailMessage.Subject = string.Format(Res.GlobalResource.ParamParam, row["sHdTicketMessageTag"].ToString(), row["sHdTicket"]);
                        emailMessage.Subject = emailMessage.Subject.Length > SUBJECT_MAX_LENGHT ? emailMessage.Subject.Remove(SUBJECT_MAX_LENGHT) : emailMessage.Subject;

                        // Fallback: the subscriber-specific resolved sentence with the ticket tag,
                        // the final report, the ticket fields the section shows users and the
                        // subscription note.
                        textBody = string.Format(Res.GlobalResource.SubscribeTicketWasResolved, Act.GetHdTicketTag(row));
                        textBody += string.Format(Res.GlobalResource.BrBrFinalReportColonBrParamBrBr, message ?? "");
                        textBody += TableDatasetRow.GetHdTicketTable(Convert.ToInt32(row["iHdTicketId"]), TableDatasetRow.GetHdTicketFields(row["sHdSectionUserShowFields"].ToString()), (int)row["iPersonId"], true, false);
                        textBody += string.Format(Res.GlobalResource.SubscribeWhyAmIGettingThis, cancelAllNotifsLink);


                        resolvedMessage = Mail.GetClearHtmlHead(); //HTML head only if enabled
                        resolvedMessage += Mail.GetHtmlFriendly(string.Format(Res.GlobalResource.SubscribeTicketWasResolved, Act.GetHdTicketTag(row)));
                        resolvedMessage = resolvedMessage + "<span class=\"title_font\">" + Mail.GetHtmlFriendly(Res.GlobalResource.BrBrFinalReportColonBrBrBr) + "</span>";
                        resolvedMessage = Act.insertHtmlIncludingPictures(resolvedMessage, htmlMessage, message, actId, ref mailAttachments, true);
                        resolvedMessage += TableDatasetRow.GetHtmlTicketTable(Convert.ToInt32(row["iHdTicketId"]), TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"], true, false);
                        resolvedMessage += "<br /><hr noshade class=\"quoted_message_line\"><i>";
                        resolvedMessage += string.Format(Res.GlobalResource.SubscribeWhyAmIGettingThis, cancelSubscribeLink);
                        resolvedMessage += "</i></body></html>";
                        resolvedMessage = resolvedMessage.Replace("\r\n", "<br />");

                    }

                    // Unlike the requester notice, no linked resources are added afterwards, since
                    // no feedback images were requested.
                    Mail.AddContentToEmail(ref emailMessage, textBody, bHtmlNotificationsEnabled ? resolvedMessage : string.Empty, mailAttachments, null);

                    Act.SetAttachments(emailMessage, actId, htmlMessage);

                    messages.Add(to.Address, emailMessage);
                }
            }
            // A failure while queuing writes the exception source to the console and is rethrown
            // with 'throw;', which keeps the original stack trace for the caller.
            try
            {
                foreach (MailMessage mMessage in messages.Values)
                {
                    if (mMessage.To.Count > 0)
                    {
                        Email.Queue(mMessage, Email.MailQueuePriority.Highest);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Source != null)
                {
                    Console.WriteLine("IOException source: {0}", ex.Source);
                }

                throw;
            }
        }
    }
}
