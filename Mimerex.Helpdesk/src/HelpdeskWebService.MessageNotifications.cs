/*
 * Builds and queues email notifications about help-desk tickets for several events: a blocking or
 * subordinate ticket being resolved, a ticket being created, a reply arriving, and a new message
 * being sent, plus separate copies for subscribers. Each web method first calls
 * AuthenticateRequest and Database.CheckVersion, then returns quietly when Mail.GetSmtpClient
 * yields null. It then loads act and ticket rows through TableDatasetRow and chooses recipients,
 * leaving out addresses already on the original message and the sender. It sets the culture per
 * recipient before formatting GlobalResource texts, builds plain and HTML bodies, and hands each
 * message to Email.Queue at Lowest2 priority. NotifyOnMessageSent passes control to
 * NotifySubscribersOnMessageSent, so subscribers get their own message built separately from the
 * solver forward.
 */
using Mimerex.API.Common;
using Mimerex.API.ExternService.WebService;
using Mimerex.Global;
using Mimerex.Helpdesk.Infrastructure;
using Database = Mimerex.Helpdesk.Infrastructure.Database;
using Resources;
using Rebex.Mail;
using Rebex.Mime.Headers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Mimerex.Context;
using System.Data;
using System.Web.Configuration;
using Mimerex.Helpdesk;

namespace Mimerex.Helpdesk
{
    using System;
    using System.Web;
    using System.Web.Services;
    using System.Web.Services.Protocols;

    public partial class HelpdeskWebService : WebService, ISDWebService
    {
        /// <summary>
        /// Notify solver(s) on parent ticket when blocking or subordinate ticket is marked as resolved.
        /// </summary>
        /// <param name="resolvedTicketId"></param>
        [WebMethod]
        public void NotifyOnChildOrBlocksResolvedTicket(int resolvedTicketId)
        {
            // Authentication and the database version check run before any lookup. A missing SMTP
            // client ends the call without error, so callers cannot tell whether anything was
            // queued.
            AuthenticateRequest();
            Database.CheckVersion();

            if (Mail.GetSmtpClient() == null)
                return;

            // These are overwritten for every relation row; relatedTag is assigned only in the two
            // handled relation branches, and any other relation type skips the row, so a stale
            // value is never used.
            int related = 0;
            int relationType = 0;
            string relatedTag = string.Empty;
            string resolvedTag = string.Empty;
            string resolvedName = string.Empty;

            //solvers must be notified separately about every related ticket
            foreach (DataRow ri in TableDatasetRow.GetTicketChildAndBlocksRelations(resolvedTicketId).Rows)
            {
                // Each row is one relation of the resolved ticket and carries the tag and name of
                // both the resolved ticket and the ticket on the other side.
                relationType = Convert.ToInt32(ri["TicketRelationTypeId"]);
                resolvedTag = ri["ResolvedTicketMessageTag"].ToString();
                resolvedName = ri["ResolvedTicketName"].ToString();
                
                //get ticketid of open ticket
                if (relationType == (int)SharedFunctionality.RelationTypeKind.ParentOf) //subordinate
                {
                    // For a ParentOf relation the ticket to notify is on the begin side; for
                    // Blocked it is on the end side. Other relation types are skipped by the
                    // continue below.
                    related = Convert.ToInt32(ri["BeginHdTicketId"]);
                    relatedTag = ri["RelatedTicketMessageTag"].ToString();
                }
                else if (relationType == (int)SharedFunctionality.RelationTypeKind.Blocked) //blocked
                {
                    related = Convert.ToInt32(ri["EndHdTicketId"]);
                    relatedTag = ri["RelatedTicketMessageTag"].ToString();
                }
                else
                    continue;

                // The related tag forms the mail subject, so a related ticket without a tag gets
                // no notification.
                if (string.IsNullOrEmpty(relatedTag))
                    continue;

                // The two counts are used as the third and fourth format arguments of the message
                // templates below, in index order [0] then [1].
                int[] openRelatedTicketCount = NotificationHelper.GetOpenChildAndBlockedTicketCount(related);
                // Solver and subscriber lookups are keyed by an act id, so one act of the related
                // ticket stands in for the whole ticket.
                int secondaryArbitraryActId = GetArbitraryActIdFromTicket(related);
                // Example: with WebAppUrl W, resolved ticket 42 and related ticket 17, the links
                // are W/Ticket/42 and W/Ticket/Index/17?tab=relations.
                string resolvedTicketUrl = DbProperty.WebAppUrl;
                resolvedTicketUrl += "/Ticket/" + resolvedTicketId.ToString();
                string relatedTicketUrl = DbProperty.WebAppUrl;
                relatedTicketUrl += "/Ticket/Index/" + related.ToString() + "?tab=relations";

                bool htmlNotification = NotificationHelper.HTMLNotificationsEnabled();
                
                // The filter "1 = 1" adds no condition, so every solver and operator returned for
                // that act is a candidate; NotifyOnMessageSent uses the same value for its "all"
                // mode.
                DataTable table = TableDatasetRow.GetTicketSolverOrOperatorsTable("1 = 1", secondaryArbitraryActId);
                DataTable subTable = TableDatasetRow.GetSubscribersTable(secondaryArbitraryActId);

                Dictionary<string, MailMessage> mails = new Dictionary<string, MailMessage>();

                // Subscriber rows are copied into the solver table under the solver column names,
                // so a single loop below builds mail for both groups.
                foreach (DataRow subRow in subTable?.Rows)
                {
                    DataRow row = table.NewRow();
                    row["iPersonId"] = subRow["iPersonId"];
                    row["iPersonLocaleId"] = subRow["iPersonLocaleId"];
                    row["sHdSectionEmail"] = subRow["sHdSectionEmail"];
                    row["sPersonEmail"] = subRow["sUserEmail"];
                    row["sPerson"] = subRow["sUser"];
                    row["sHdTicket"] = subRow["sHdTicketCaption"];
                    // A subscriber whose iPersonId is already in the table, for example a solver
                    // who also subscribed, is not added a second time. NewRow does not attach the
                    // row until Rows.Add.
                    if(!table.AsEnumerable().Any(i => i.Field<int>("iPersonId") == subRow.Field<int>("iPersonId")))
                    {
                        table.Rows.Add(row);
                    }
                }

                // LangIndex(null) is the fallback language. SetCulture then uses the person's
                // locale when the row has one and this fallback otherwise.
                int lang = LangIndex(null);
                foreach (DataRow rowItem in table.Rows)
                {
                    SetCulture(rowItem["iPersonLocaleId"] as int?, lang);
                    MailMessage mm = new MailMessage();

                    // The From address is set only when the section email parses; otherwise the
                    // message keeps its default sender.
                    MailAddress ma;
                    if ((ma = Mail.TryMailAddress(rowItem["sHdSectionEmail"].ToString())) != null)
                    {
                        mm.From = ma;
                    }

                    // mails is keyed by address, so each address receives at most one message per
                    // related ticket. Rows whose person email does not parse produce a message
                    // that is never stored or queued.
                    if ((ma = Mail.TryMailAddress(rowItem["sPersonEmail"].ToString(), rowItem["sPerson"].ToString())) != null && !mails.ContainsKey(ma.Address))
                    {
                        mm.To.Add(ma);

                        // The subject is the related ticket's tag and caption. Example: with
                        // SUBJECT_MAX_LENGHT 100 and a 130-character subject, Remove(100) keeps
                        // the first 100 characters.
                        mm.Subject = string.Format(GlobalResource.ParamParam, relatedTag, rowItem["sHdTicket"]);
                        mm.Subject = mm.Subject.Length > SUBJECT_MAX_LENGHT ? mm.Subject.Remove(SUBJECT_MAX_LENGHT) : mm.Subject;

                        // The template depends on the relation type. Arguments are resolved tag,
                        // resolved name, the two open counts and the Relations label; the plain
                        // text then gets both URLs appended on their own lines.
                        string message = string.Format(relationType == (int)SharedFunctionality.RelationTypeKind.ParentOf ? GlobalResource.NotifySolverOnParentTicketWhenChildHdTicketSubordinateResolved : GlobalResource.NotifySolverOnParentTicketWhenChildHdTicketBlockedResolved,
                        resolvedTag, resolvedName, openRelatedTicketCount[0], openRelatedTicketCount[1], GlobalResource.Relations);

                        message += "\n" + resolvedTicketUrl;
                        message += "\n" + relatedTicketUrl;

                        // html body
                        string htmlContent = Mail.GetClearHtmlHead();
                        // The HTML body uses the same template, but the resolved tag and the
                        // Relations label become links to the two URLs in place of the appended
                        // raw URLs.
                        htmlContent += String.Format(Mail.GetHtmlFriendly(relationType == (int)SharedFunctionality.RelationTypeKind.ParentOf ? GlobalResource.NotifySolverOnParentTicketWhenChildHdTicketSubordinateResolved : GlobalResource.NotifySolverOnParentTicketWhenChildHdTicketBlockedResolved, true),
                            StringLib.CreateHtmlLink(resolvedTicketUrl, resolvedTag), resolvedName, openRelatedTicketCount[0], openRelatedTicketCount[1],
                            StringLib.CreateHtmlLink(relatedTicketUrl, GlobalResource.Relations));

                        // Closes the markup opened around the body, then turns the CRLF line
                        // breaks from the resource text into HTML breaks.
                        htmlContent += "</td></tr></table></body></html>";
                        htmlContent = htmlContent.Replace("\r\n", "<br />");

                        // When HTML notifications are disabled, an empty HTML part is passed, so
                        // the message is built from the plain text.
                        Mail.AddContentToEmail(ref mm, message, htmlNotification ? htmlContent : string.Empty);

                        mails.Add(ma.Address, mm);

                    }
                }

                // Messages are queued only after all of them are built. An exception is written to
                // the console with its source and rethrown, which stops the remaining messages and
                // relations and passes the error to the caller.
                try
                {
                    foreach (MailMessage mm in mails.Values)
                    {
                        if (mm.To.Count > 0)
                        {
                            Email.Queue(mm, Email.MailQueuePriority.Lowest2);
                        }
                    }
                }
                catch (Exception ioe)
                {
                    if (ioe.Source != null)
                        Console.WriteLine("IOException source: {0}", ioe.Source);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns iActId of the first act that TOP 1 yields for the ticket, with no ordering. If
        /// the ticket has no act, ExecuteScalar returns null and the int cast throws.
        /// </summary>
        private int GetArbitraryActIdFromTicket(int ticketId)
        {
            using (Mimerex.Context.DB.IConnectionScope conn = MimerexContext.GetConnectionScope())
            {
                SqlCommand query = new SqlCommand($"SELECT TOP 1 iActId FROM tAct WHERE liActHdTicketId = @iHdTicketId", conn.LegacyConnection, conn.LegacyTransaction);
                query.Parameters.Add("@iHdTicketId", SqlDbType.Int).Value = ticketId;
                return (int)query.ExecuteScalar();
            }
        }

        /// <summary>
        /// The query returns a row only when the ticket exists and has a resolved date. No row
        /// gives a null scalar, which the bool? cast and ?? turn into false.
        /// </summary>
        private bool IsTicketResolved(int ticketId)
        {
            using (Mimerex.Context.DB.IConnectionScope conn = MimerexContext.GetConnectionScope())
            {
                SqlCommand query = new SqlCommand($"SELECT CAST(1 AS bit) FROM tHdTicket WHERE iHdTicketId = @iHdTicketId AND dHdTicketResolved IS NOT NULL", conn.LegacyConnection, conn.LegacyTransaction);
                query.Parameters.Add("@iHdTicketId", SqlDbType.Int).Value = ticketId;
                bool? isResolved = query.ExecuteScalar() as bool?;
                return isResolved ?? false;
            }
        }


        /// <summary>
        /// Notify solver responsible(s) about new hd ticket creation.
        /// </summary>
        /// <param name="actId"></param>
        [WebMethod]
        public void NotifyOnHdTicketCreated(int actId, bool notifyUser)
        {
            // Notifying the requester does not depend on the solver check below; it runs whenever
            // notifyUser is true.
            AuthenticateRequest();

            using (Mimerex.Context.DB.IConnectionScope conn = MimerexContext.GetConnectionScope())
            {
                Database.CheckVersion();

                if (Mail.GetSmtpClient() == null)
                    return;

                // The three nullable ids become zero through ISNULL and are summed. The sum is 0
                // only when the ticket has no approval, no solver person and no solver group role.
                // Example: all NULL gives 0, so responsible solvers are notified; a solver person
                // id of 5 gives 5, so no notification.
                SqlCommand query = new SqlCommand(@"
                    SELECT ISNULL(ApprovalId, 0) + ISNULL(liHdTicketSolverPersonId, 0) + ISNULL(SolverGroupRoleId, 0)
                    FROM tHdTicket
                    INNER JOIN tAct ON liActHdTicketId = iHdTicketId
                    WHERE iActId = @iActId", conn.LegacyConnection, conn.LegacyTransaction);

                query.Parameters.Add("@iActId", SqlDbType.Int).Value = actId;

                if (notifyUser)
                {
                    NotificationHelper.NotifyUserOnHdTicketCreated(actId);
                }

                if ((int)query.ExecuteScalar() == 0)
                {
                    NotificationHelper.NotifySolverOnHdTicketCreated(actId);
                }
            }
        }

        /// <summary>
        /// Notify solver reponsible(s) that reply was received.
        /// </summary>
        /// <param name="originalActId"></param>
        /// <param name="replyActId"></param>
        [WebMethod]
        public void NotifyOnReplyReceived(int originalActId, int replyActId)
        {
            // Sends the notice to the sender of the original act, not to the ticket's solvers.
            AuthenticateRequest();

            using (Mimerex.Context.DB.IConnectionScope conn = MimerexContext.GetConnectionScope())
            {
                Database.CheckVersion();

                if (Mail.GetSmtpClient() == null)
                    return;

                MailMessage mm = new MailMessage();

                DataSet relatedAct = new DataSet();
                TableDatasetRow.Act_DataSetFill(relatedAct, "Act", replyActId);
                // Rows[0] expects both acts to exist; the reply act supplies the ticket, documents
                // and HTML, and the original act supplies the recipient.
                DataRow act = relatedAct.Tables["Act"].Rows[0];

                DataSet originalAct = new DataSet();
                TableDatasetRow.Act_DataSetFill(originalAct, "Act", originalActId);
                DataRow referenceAct = originalAct.Tables["Act"].Rows[0];

                // The attachments are loaded into the reply's DataSet as "Document", the table
                // that ComposeSystemNotification reads.
                TableDatasetRow.ActDocuments_DataSetFill(relatedAct, "Document", replyActId);
                // Only the original sender's address is added; the guard below returns when the
                // collection is still empty after adding it.
                mm.To.Add(referenceAct["sActFromEmail"].ToString());

                if (!mm.To.Any())
                    return; // sender's email address is missing

                TableDatasetRow.HdTicket_DataSetFill(relatedAct, "HdTicket", (int)act["liActHdTicketId"]); //kvuli spravnymu jazyku
                DataRow ticket = relatedAct.Tables["HdTicket"].Rows[0];

                // The language is the locale of the original sender's person record when one is
                // found; otherwise it is LangIndex of the ticket's default language. A null person
                // id becomes 0 before the lookup.
                int lang = Global.Person.GetPersonById(conn.LegacyConnection, conn.LegacyTransaction, (referenceAct["liActFromPersonId"] as int?).GetValueOrDefault())?.LocaleId ?? LangIndex(ticket["DefaultLanguageId"] as int?);

                MailAddress ma;
                // Without a parseable section address there is no valid From, so nothing is sent.
                if ((ma = Mail.TryMailAddress(ticket["sHdSectionEmail"].ToString())) == null)
                {
                    return; //no valid "from" address
                }
                mm.From = ma;

                SetCulture(null, lang);

                string htmlMessage = act["ActHtml"].ToString();
                string messagePlain = Act.GetOriginalMessage(act, (int)ticket["liHdTicketHdSectionId"]);
                // The plain body names the ticket tag and the Reply label; the HTML body turns
                // these into links to W/Ticket/{ticket id} and W/Act/Index/{reply act id}.
                string body = string.Format(GlobalResource.ReplyReceivedNotification, Act.GetHdTicketTag(ticket), GlobalResource.Reply);
                string htmlBody = String.Format(Mail.GetHtmlFriendly(GlobalResource.ReplyReceivedNotification, true),
                        StringLib.CreateHtmlLink(DbProperty.WebAppUrl + "/Ticket/" + ticket["iHdTicketId"], Act.GetHdTicketTag(ticket)),
                        StringLib.CreateHtmlLink(DbProperty.WebAppUrl + "/Act/Index/" + replyActId.ToString(), GlobalResource.Reply)
                    );

                mm = ComposeSystemNotification(replyActId, relatedAct, act, ticket, mm, htmlMessage, messagePlain, htmlBody, body);

                mm.Headers.Add("Auto-Submitted", "auto-generated");
                Email.Queue(mm, Email.MailQueuePriority.Lowest2);
            }
        }

        /// <summary>
        /// Notify solver response(s) when user sends new message.
        /// </summary>
        /// <param name="actId"></param>
        /// <param name="sendNewMessageNotification"></param>
        [WebMethod]
        public void NotifyOnMessageSent(int actId, int sendNewMessageNotification)
        {
            AuthenticateRequest();

            using (Mimerex.Context.DB.IConnectionScope conn = MimerexContext.GetConnectionScope())
            {
                Database.CheckVersion();

                if (Mail.GetSmtpClient() == null)
                    return;

                // In relaxed mode, a message not addressed to the section mailbox reaches only
                // subscribers (see below).
                bool relaxedRecipients = NotificationHelper.RelaxedNewMessageNotification();

                DataSet DS = new DataSet();

                TableDatasetRow.Act_DataSetFill(DS, "Act", actId);

                DataRow ActRow = DS.Tables["Act"].Rows[0];
                // An act without a sender person ends the call here, and subscribers are not
                // notified either.
                if (ActRow["liActFromPersonId"] == DBNull.Value)
                    return;

                TableDatasetRow.HdTicket_DataSetFill(DS, "HdTicket", (int)ActRow["liActHdTicketId"]); //kvuli spravnymu jazyku
                DataRow TicketRow = DS.Tables["HdTicket"].Rows[0];

                TableDatasetRow.ActDocuments_DataSetFill(DS, "Document", actId);

                MailAddress ma;
                if ((ma = Mail.TryMailAddress(TicketRow["sHdSectionEmail"].ToString())) == null)
                    return; //no valid "from" address

                // Display columns stand in when the dedicated email columns are empty, for both
                // the recipients and the sender.
                string actToEmail = ActRow["sActToEmail"].ToString();
                if (actToEmail.Length == 0)
                    actToEmail = ActRow["sActTo"].ToString();
                string actCcEmail = ActRow["sActCc"].ToString();
                string senderEmail = ActRow["sActFromEmail"].ToString();
                if (senderEmail.Length == 0)
                    senderEmail = ActRow["sActFrom"].ToString();

                // A missing creator becomes 0 and is compared against each candidate's iPersonId
                // to keep the author from getting their own message.
                int senderPersonId = (ActRow["CreatedByPersonId"] as int?).GetValueOrDefault();

                // Subscribers are notified and the method returns, so the later
                // NotifySubscribersOnMessageSent call at the end is not reached twice.
                if (relaxedRecipients && !ContainsMailAddress(actToEmail, ma.Address))
                {
                    NotifySubscribersOnMessageSent(actId);
                    return;
                }

                // Everyone already in To, Cc or From is collected here, and these addresses are
                // left out of every recipient list below.
                MailAddressCollection filterList = CombineMailAddressList(actToEmail, actCcEmail, senderEmail);

                MailMessage mm = new MailMessage();
                mm.From = ma;

                // approvalSent is true when the message's sender is an approval authority of the
                // ticket.
                bool approvalSent = Approval.IsAuthority((int)TicketRow["iHdTicketId"], (int)ActRow["liActFromPersonId"]);

                // On a ticket under approval, a message from someone who is not an authority goes
                // to the authorities, except section mailboxes, addresses already on the message
                // and the sender.
                if (TicketRow["ApprovalId"] != DBNull.Value && !approvalSent)
                {
                    DataTable table = TableDatasetRow.GetApprovalAuthorityTable("1 = 1", (int)TicketRow["iHdTicketId"]);
                    foreach (DataRow rowItem in table.Rows)
                    {
                        MailAddress pa;
                        if ((pa = Mail.TryMailAddress(rowItem["sPersonEmail"].ToString(), rowItem["sPerson"].ToString())) != null
                            && !Mail.IsHdSectionEmail(pa)
                            && !ContainsMailAddress(filterList, pa.Address)
                            && senderPersonId != (rowItem["iPersonId"] as int?))
                        {
                            mm.To.Add(pa);
                        }
                    }
                }

                // When the solver or an approving authority writes and forwarding to the requester
                // is enabled, the requester is added if the message went to the section mailbox
                // and the requester's address is not already in To or Cc. This containment check
                // is case-insensitive and matches substrings.
                if ((ActRow["liActFromPersonId"].ToString() == TicketRow["liHdTicketSolverPersonId"].ToString() || ((TicketRow["ApprovalId"] != DBNull.Value) && approvalSent)) && NotificationHelper.ShouldForwardMessageToRequester())
                {
                    MailAddress userAddress;
                    if ((userAddress = Mail.TryMailAddress(TicketRow["sHdTicketUserEmail"].ToString(), TicketRow["sHdTicketUser"].ToString())) != null && ContainsMailAddress(actToEmail, ma.Address))
                    {
                        string actToEmailItems = ActRow["sActTo"].ToString().ToLower();
                        string actCcEmailItems = ActRow["sActCc"].ToString().ToLower();

                        if (!actToEmailItems.Contains(userAddress.Address.ToLower()) && !actCcEmailItems.Contains(userAddress.Address.ToLower()))
                        {
                            mm.To.Add(userAddress);

                            String createUserEmailItem;

                            // Inner quotes in the display name are doubled before it is quoted.
                            // Example: display name X "Y" with address a gives "X ""Y""" <a>.
                            if (userAddress.DisplayName != null && userAddress.DisplayName.Length > 0)
                                createUserEmailItem = string.Format("\"{0}\" <{1}>", userAddress.DisplayName.Replace("\"", "\"\""), userAddress.Address);
                            else
                                createUserEmailItem = userAddress.Address;

                            // The requester is appended to the stored act's To list after "; ", so
                            // the saved act shows them as a recipient.
                            using (SqlCommand cmd = new SqlCommand(@"
                                UPDATE tAct
                                SET sActTo = sActTo + N'; '+@UserEmail
                                WHERE iActId = @ActId
                                ", conn.LegacyConnection, conn.LegacyTransaction))
                            {
                                cmd.Parameters.AddWithValue("@ActId", actId);
                                cmd.Parameters.AddWithValue("@UserEmail", createUserEmailItem);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }

                // This block applies when the solver wrote the message and
                // sendNewMessageNotification is -1. The requester is then added unless they are
                // the sender, already in To or Cc, or a section mailbox. Reassigning ma here does
                // not change mm.From, which already holds the earlier object.
                if ((ActRow["liActFromPersonId"].ToString() == TicketRow["liHdTicketSolverPersonId"].ToString()) && (sendNewMessageNotification == -1)
                    && (ma = Mail.TryMailAddress(TicketRow["sHdTicketUserEmail"].ToString(), TicketRow["sHdTicketUser"].ToString())) != null && NotificationHelper.ShouldForwardMessageToRequester())
                {
                    string actToEmailItems = ActRow["sActTo"].ToString().ToLower();
                    string actCcEmailItems = ActRow["sActCc"].ToString().ToLower();

                    bool BNotified = true;
                    string createUserEmailItem = ma.Address.Trim();
                    string actFromEmailItem = ActRow["sActFromEmail"].ToString().Trim();
                    if (createUserEmailItem.ToLower() == actFromEmailItem.ToLower() || actToEmailItems.Contains(createUserEmailItem.ToLower()) || actCcEmailItems.Contains(createUserEmailItem.ToLower()))
                        BNotified = false;

                    if (!Mail.IsHdSectionEmail(ma) && BNotified)
                        mm.To.Add(ma);
                }
                else
                {
                    // By default only section persons flagged for new-message notification are
                    // chosen; -2 widens the choice to all solvers and operators. Addresses already
                    // on the message, the sender and section mailboxes are excluded.
                    string additionalFilterCondition = "bHdSectionPersonNotifySolverOnNewMessageReceived = 1"; //recipients  defined by HdSectionPersons
                    if (sendNewMessageNotification == -2)//all solvers and operators
                    {
                        additionalFilterCondition = "1 = 1";
                    }

                    DataTable table = TableDatasetRow.GetTicketSolverOrOperatorsTable(additionalFilterCondition, actId);

                    foreach (DataRow rowItem in table.Rows)
                    {
                        MailAddress pa;
                        if ((pa = Mail.TryMailAddress(rowItem["sPersonEmail"].ToString(), rowItem["sPerson"].ToString())) != null
                            && !ContainsMailAddress(filterList, pa.Address)
                            && senderPersonId != (rowItem["iPersonId"] as int?)
                            && !Mail.IsHdSectionEmail(pa)
                           )
                        {
                            mm.To.Add(pa);
                        }
                    }
                }

                // With no recipient left, only subscribers are notified, and the return keeps the
                // final NotifySubscribersOnMessageSent call from running a second time.
                if (mm.To.Count == 0)   //messaged was probably sent to some subscriber
                {
                    NotifySubscribersOnMessageSent(actId);
                    return;
                }


                // The culture follows the ticket's default language, with LangIndex(null) as
                // fallback.
                int lang = LangIndex(null);
                SetCulture(TicketRow["DefaultLanguageId"] as int?, lang);
                string htmlMessage = ActRow["ActHtml"].ToString();
                string messagePlain = Act.GetOriginalMessage(ActRow, (int)TicketRow["liHdTicketHdSectionId"]);
                bool htmlNotification = NotificationHelper.HTMLNotificationsEnabled();

                // A configured custom template is tried first. Only when it does not compose the
                // message is the standard forward body built below.
                bool customNotification = NotificationHelper.ComposeCustomNotification(ref mm, "NotifySolverOnNewMessageReceived", htmlNotification, messagePlain ?? "", htmlMessage ?? "", ActRow, LangIndex(TicketRow["DefaultLanguageId"] as int?));

                if (!customNotification)
                {
                    string body = string.Format(GlobalResource.ForwardMessage, Act.GetHdTicketTag(TicketRow));
                    string htmlBody = String.Format(Mail.GetHtmlFriendly(GlobalResource.ForwardMessage, true),
                            StringLib.CreateHtmlLink(DbProperty.WebAppUrl + "/Ticket/" + TicketRow["iHdTicketId"], Act.GetHdTicketTag(TicketRow))
                        );
                    mm = ComposeSystemNotification(actId, DS, ActRow, TicketRow, mm, htmlMessage, messagePlain, htmlBody, body);
                }

                mm.Headers.Add("Auto-Submitted", "auto-generated");
                Email.Queue(mm, Email.MailQueuePriority.Lowest2);
            }

            // Reached after the solver forward has been queued and the connection scope closed;
            // subscribers get their own messages through a full web-method call, which
            // authenticates again.
            NotifySubscribersOnMessageSent(actId);
        }

        /// <summary>
        /// Mutates and returns the message passed in. It needs DS to hold a "Document" table with
        /// the act's attachments, which both callers fill beforehand.
        /// </summary>
        private static MailMessage ComposeSystemNotification(int actId, DataSet DS, DataRow ActRow, DataRow TicketRow, MailMessage message, string htmlMessage, string messagePlain,
            string notificationBeginningHtml, string notificationBeginningPlain)
        {
            // Example: tag T, caption C and an empty extended suffix give "FW: T C" before
            // truncation to SUBJECT_MAX_LENGHT.
            message.Subject = "FW: " + TicketRow["sHdTicketMessageTag"].ToString() + " " + TicketRow["sHdTicket"].ToString() + NotificationHelper.ExtendedSolversOrOperatorsSubject((int)TicketRow["iHdTicketId"]);
            message.Subject = message.Subject.Length > SUBJECT_MAX_LENGHT ? message.Subject.Remove(SUBJECT_MAX_LENGHT) : message.Subject;

            // The plain body is the caller's opening line, a newline and the original message
            // text.
            string plainBody = notificationBeginningPlain;
            plainBody += System.Environment.NewLine;
            plainBody += messagePlain;

            // html body
            string htmlBody = Mail.GetClearHtmlHead();
            // The HTML body wraps the opening line and the original message HTML between the
            // standard head and end.
            htmlBody += notificationBeginningHtml;
            htmlBody += Act.GetOriginalMessageHtml(ActRow, (int)TicketRow["liHdTicketHdSectionId"]);
            htmlBody += Mail.GetHtmlEnd();

            List<LinkedResourceAttachment> pictures = new List<LinkedResourceAttachment>();
            // Pictures embedded in the act are collected into the list as linked resources, and
            // the HTML is rewritten to refer to them before the content is attached.
            htmlBody = Act.insertHtmlIncludingPictures("", htmlBody, "", actId, ref pictures);
            Mail.AddContentToEmail(ref message, plainBody, htmlBody, pictures, DS.Tables["Document"]);
            return message;
        }

        /// <summary>
        /// Notify subscribers (non-participating users or mail header recipients) on new message sent.
        /// </summary>
        /// <param name="actId"></param>
        [WebMethod]
        public void NotifySubscribersOnMessageSent(int actId)
        {
            AuthenticateRequest();

            Database.CheckVersion();

            // HTML mode is read directly from DbProperty here, while the other methods ask
            // NotificationHelper.
            bool htmlNotification = DbProperty.HTMLNotifications;

            if (Mail.GetSmtpClient() == null)
                return;

            DataSet DS = new DataSet();

            TableDatasetRow.Act_DataSetFill(DS, "Act", actId);

            DataRow ActRow = DS.Tables["Act"].Rows[0];

            TableDatasetRow.ActDocuments_DataSetFill(DS, "Document", actId);

            // Built the same way as in NotifyOnMessageSent, so subscribers who already appear in
            // To, Cc or From receive no extra copy.
            string actToEmail = ActRow["sActToEmail"].ToString();
            if (actToEmail.Length == 0)
                actToEmail = ActRow["sActTo"].ToString();
            string actCcEmail = ActRow["sActCc"].ToString();
            string senderEmail = ActRow["sActFromEmail"].ToString();
            if (senderEmail.Length == 0)
                senderEmail = ActRow["sActFrom"].ToString();

            MailAddressCollection filterList = CombineMailAddressList(actToEmail, actCcEmail, senderEmail);

            string webAppUrl = DbProperty.WebAppUrl;

            // Subscribers are looked up by act id, and each row carries its own ticket tag,
            // caption, locale and section address.
            DataTable table = TableDatasetRow.GetSubscribersTable(actId);
            Dictionary<string, MailMessage> mails = new Dictionary<string, MailMessage>();
            MailAddress ma;

            int lang = LangIndex(null);
            foreach (DataRow rowItem in table.Rows)
            {
                SetCulture(rowItem["iPersonLocaleId"] as int?, lang);
                MailMessage mm = new MailMessage();
                if ((ma = Mail.TryMailAddress(rowItem["sHdSectionEmail"].ToString())) != null)
                {
                    mm.From = ma;
                }

                // A subscriber is mailed only with a parseable address that has not been handled
                // already in this call and is not on the original message.
                if ((ma = Mail.TryMailAddress(rowItem["sUserEmail"].ToString(), rowItem["sUser"].ToString())) != null
                    && !mails.ContainsKey(ma.Address)
                    && !ContainsMailAddress(filterList, ma.Address))
                {
                    mm.To.Add(ma);

                    string plainBody = "";
                    string htmlBody = "";

                    mm.Subject = string.Format(GlobalResource.ParamParam, rowItem["sHdTicketMessageTag"].ToString(), rowItem["sHdTicket"]);
                    mm.Subject = mm.Subject.Length > SUBJECT_MAX_LENGHT ? mm.Subject.Remove(SUBJECT_MAX_LENGHT) : mm.Subject;

                    // Two cancel links are built for the subscriber: false covers this ticket and
                    // true covers all notifications. The plain body shows the all-notifications
                    // link, while the HTML body shows the per-ticket link.
                    string cancelSubscribeLink = NotificationHelper.CreateCancelNotificationsLink(Convert.ToInt32(rowItem["iPersonId"]), Convert.ToInt32(rowItem["iHdTicketId"]), false);
                    string cancelAllNotifsLink = NotificationHelper.CreateCancelNotificationsLink(Convert.ToInt32(rowItem["iPersonId"]), Convert.ToInt32(rowItem["iHdTicketId"]), true);

                    // When the act has no HTML content, its plain notice text serves as the HTML
                    // message.
                    string htmlMessage = Act.GetOriginalMessageHtml(ActRow, null, true);
                    string messagePlain = ActRow["mActNotice"].ToString();
                    if (string.IsNullOrEmpty(htmlMessage))
                    {
                        htmlMessage = messagePlain;
                    }

                    plainBody = string.Format(GlobalResource.SubscribeMessageWasSent, Act.GetHdTicketTag(rowItem));
                    plainBody += Environment.NewLine + messagePlain;
                    plainBody += Environment.NewLine + string.Format(GlobalResource.SubscribeWhyAmIGettingThis, cancelAllNotifsLink);

                    List<LinkedResourceAttachment> pictures = new List<LinkedResourceAttachment>();

                    // html body
                    htmlBody = Mail.GetClearHtmlHead();
                    htmlBody += String.Format(Mail.GetHtmlFriendly(GlobalResource.SubscribeMessageWasSent, true),
                        StringLib.CreateHtmlLink(webAppUrl + "/Ticket/" + rowItem["iHdTicketId"], Act.GetHdTicketTag(rowItem)));

                    // The extracted body of the message is inserted after the opening line,
                    // collecting embedded pictures as it goes, and the explanation with the cancel
                    // link follows in italics.
                    htmlBody = Act.insertHtmlIncludingPictures(htmlBody, StringLib.ExtractBody(htmlMessage), messagePlain, actId, ref pictures, true);
                    htmlBody += "<br /><hr noshade class=\"quoted_message_line\"><i>";
                    htmlBody += string.Format(GlobalResource.SubscribeWhyAmIGettingThis, cancelSubscribeLink);
                    htmlBody += "</i>";
                    htmlBody += Mail.GetHtmlEnd();

                    // With HTML off, an empty HTML part is passed, so the message is built from
                    // the plain text with the act's attachments.
                    Mail.AddContentToEmail(ref mm, plainBody, htmlNotification ? htmlBody : string.Empty, pictures, DS.Tables["Document"]);

                    mails.Add(ma.Address, mm);
                }
            }

            // As in the resolved-ticket notice, a queueing error is logged to the console and
            // rethrown, which skips the messages not yet queued.
            try
            {
                foreach (MailMessage mail in mails.Values)
                {
                    if (mail.To.Count > 0)
                    {
                        Email.Queue(mail, Email.MailQueuePriority.Lowest2);
                    }
                }
            }

            catch (Exception ioe)
            {
                if (ioe.Source != null)
                    Console.WriteLine("IOException source: {0}", ioe.Source);
                throw;
            }
        }
    }
}
