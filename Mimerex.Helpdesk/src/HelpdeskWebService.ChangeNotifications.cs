/*
 * Sends e-mail notifications for three helpdesk ticket changes exposed as web methods: a ticket
 * passed to another solver or returned to operators, a ticket moved to another service section,
 * and a changed deadline. Each method authenticates the request and checks the database version.
 * It returns early when Mail.GetSmtpClient yields null, and otherwise reads ticket, act and
 * recipient rows through TableDatasetRow and Act helpers. For most recipient sets a custom
 * template from NotificationHelper is tried first, and the standard plain-text and HTML body is
 * built only when none was used. Finished messages go to Email.Queue at high priority, with
 * subjects cut to SUBJECT_MAX_LENGHT characters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Services;
using Mimerex.API.Common;
using Mimerex.Context.DB;
using Resources;
using Rebex.Mail;
using Rebex.Mime.Headers;
using Mimerex.Hd;
using Mimerex.Global;
using System.Data.SqlClient;

namespace Mimerex.Helpdesk
{
    public partial class HelpdeskWebService : WebService, API.ExternService.WebService.ISDWebService
    {
        #region Web Methods

        /// <summary>
        /// Handles a solver change and can send up to two mails. The first goes to the previous
        /// solver person, or to members of the previous solver group, telling them the ticket left
        /// them. The second goes to the first row set of the operators or solvers table, telling
        /// them the ticket arrived or came back. An id counts as given only when it is greater than
        /// zero. When neither new id is given, the ticket is treated as returned to operators.
        /// </summary>
        [WebMethod]
        // polozky predpisane webovou sluzbou ISDWebService
        public void NotifyOnHdTicketPassed(int actId, int oldSolverPersonId, int newSolverPersonId,
            int oldSolverGroupId, int newSolverGroupId, string message, string htmlMessage)
        {
            // Authentication runs before any database or mail work, so a rejected caller causes no
            // side effects.
            AuthenticateRequest();
            // The scope's LegacyConnection and LegacyTransaction are shared by the raw SqlCommand
            // and by Db.GetActRow below, so all reads stay on one connection until the using block
            // ends.
            using (IConnectionScope connectionScope = Mimerex.Context.MimerexContext.GetConnectionScope())
            {
                Infrastructure.Database.CheckVersion();

                // Without an SMTP client nothing can be sent, so the method ends before any ticket
                // data is loaded.
                if (Mail.GetSmtpClient() == null)
                    return;
                // Read once and applied to both mails: when false, an empty string is passed as
                // the HTML part, so only plain text is sent.
                bool bNotifyHTML = NotificationHelper.HTMLNotificationsEnabled();

                DataSet dataSet = new DataSet();
                // The "Document" table filled here is later attached to the operator mail's
                // standard body, not to the old-solver mail.
                TableDatasetRow.ActDocuments_DataSetFill(dataSet, "Document", actId);

                DataTable tblOperators;
                DataTable tblGroupMembers = null;
                // Ids of zero or less mean "none". For example, oldSolverPersonId 0 with
                // newSolverGroupId 5 means no previous person and a pass to group 5.
                bool wasSolverPerson = oldSolverPersonId > 0;
                bool hasNewSolverPersonId = newSolverPersonId > 0;
                bool wasSolverGroup = oldSolverGroupId > 0;
                bool hasNewSolverGroupId = newSolverGroupId > 0;

                // The filter column picks which per-section setting makes an operator or solver
                // eligible: the passed setting when any new solver is given, the
                // returned-to-operators setting otherwise.
                if (hasNewSolverPersonId || hasNewSolverGroupId) // passing to other solver / solvers - otherwise Returning to Operator
                    tblOperators = TableDatasetRow.GetTicketSolverOrOperatorsTable("bHdSectionPersonNotifySolverOnHdTicketPassed = 1", actId);
                else
                    tblOperators = TableDatasetRow.GetTicketSolverOrOperatorsTable("bNotifySolverOnHdTicketReturnedToOperators = 1", actId);

                // Loaded only when there was a previous solver person. It supplies the locale,
                // address, removed and hidden flags for the first mail and the name quoted in the
                // second.
                DataRow rowOldSolverPerson = wasSolverPerson ? TableDatasetRow.GetPersonRow(oldSolverPersonId) : null;

                var command = new SqlCommand(@"SELECT liActHdTicketId FROM tAct WHERE iActId = @iActId",
                    connectionScope.LegacyConnection, connectionScope.LegacyTransaction);
                command.Parameters.Add("@iActId", SqlDbType.Int).Value = actId;
                DataRow rowAct = TableDatasetRow.GetLastUserActRow((int)command.ExecuteScalar());

                DataRow actTableRow = Mimerex.Hd.Db.GetActRow(connectionScope.LegacyConnection, connectionScope.LegacyTransaction, actId);
                // The author of this act is compared with the old and new solver ids, so people
                // are not notified about a change they made themselves.
                int actFromPersonId = (int)actTableRow["liActFromPersonId"];

                // The section address, with no display name, becomes the From address of both
                // mails and is handed to GetRecipients along with the recipient table.
                MailAddress opEmail = Mail.TryMailAddress(rowAct["sHdSectionEmail"].ToString(), null);
                int iHdTicketId = (int)actTableRow["liActHdTicketId"];
                int hdSectionId = (int)rowAct["liHdTicketHdSectionId"];

                if (wasSolverGroup)
                    tblGroupMembers = TableDatasetRow.GetGroupMembers(
                        "bHdSectionPersonNotifySolverOnHdTicketPassed = 1", oldSolverGroupId, hdSectionId);

                // The old solver person is notified only if one existed, differs from the new one
                // and is not the act author. The section must also allow it: the ticket-passed
                // setting when a new person is given, otherwise the returned-to-operators setting.
                // For example, old 3, new 3 gives false.
                bool notifyOldSolverPerson = wasSolverPerson && oldSolverPersonId != newSolverPersonId && oldSolverPersonId != actFromPersonId && (hasNewSolverPersonId && NotificationHelper.CanNotifyOnTicketPassed(hdSectionId) || !hasNewSolverPersonId && NotificationHelper.CanNotifyOnReturnedToOperators(hdSectionId));
                // Second operand: when the person branch is false, a previous group with at least
                // one eligible member still gets the mail.
                if (notifyOldSolverPerson  ||  wasSolverGroup && tblGroupMembers.Rows.Count > 0)
                {
                    int langIndex = LangIndex();
                    int cultureId;
                    int recordId;

                    if (notifyOldSolverPerson)
                    {
                        cultureId = SetCulture(rowOldSolverPerson["iPersonLocaleId"] as int?, langIndex);
                        recordId = oldSolverPersonId;
                    }
                    else
                    {
                        cultureId = SetCulture(tblGroupMembers.Rows[0]["DefaultLanguageId"] as int?, langIndex);
                        recordId = hdSectionId;
                    }

                    MailMessage email = new MailMessage();
                    string textBody;
                    // Stays true in the person branch, which passes !isSelfNotice as false to the
                    // table builders. In the group branch GetRecipients overwrites it through its
                    // out parameter.
                    bool isSelfNotice = true;

                    if (opEmail != null)
                        email.From = opEmail;
                    if (notifyOldSolverPerson)
                    {
                        if (String.IsNullOrEmpty(rowOldSolverPerson["dPersonRemoved"].ToString())
                            && (bool)rowOldSolverPerson["bHidden"] == false)
                        {
                            MailAddress personEmail = Mail.TryMailAddress(rowOldSolverPerson["sPersonEmail"].ToString(), rowOldSolverPerson["sPerson"].ToString());
                            if (personEmail != null)
                                email.To.Add(personEmail);
                        }
                    }
                    else
                        Mail.GetRecipients(tblGroupMembers, opEmail, ref email, out isSelfNotice);

                    // Subject is the message tag and ticket name joined through the ParamParam
                    // format, followed by the extended solvers subject for the ticket.
                    email.Subject = string.Format(GlobalResource.ParamParam, rowAct["sHdTicketMessageTag"].ToString(), rowAct["sHdTicket"]) + 
                        NotificationHelper.ExtendedSolversOrOperatorsSubject(iHdTicketId);
                    // Remove(n) keeps the first n characters. A subject SUBJECT_MAX_LENGHT + 5
                    // characters long loses its last 5, and a shorter one is left unchanged.
                    email.Subject = email.Subject.Length > SUBJECT_MAX_LENGHT ? email.Subject.Remove(SUBJECT_MAX_LENGHT) : email.Subject;
                    string html = Mail.GetClearHtmlHead();

                    // Wording follows the destination, checked in this order: a new person wins
                    // over a new group, and neither given means returned to operators.
                    if (hasNewSolverPersonId)
                    {
                        textBody = GlobalResource.TheRequestWasPassedToSomeoneElseDot;
                        html += Mail.GetHtmlFriendly(GlobalResource.TheRequestWasPassedToSomeoneElseDot);
                    }
                    else if (hasNewSolverGroupId)
                    {
                        textBody = GlobalResource.TheRequestWasPassedToAnotherSolverGroup;
                        html += Mail.GetHtmlFriendly(GlobalResource.TheRequestWasPassedToAnotherSolverGroup);
                    }
                    else
                    {
                        textBody = GlobalResource.TheRequestWasReturnedToOperatorDot;
                        html += Mail.GetHtmlFriendly(GlobalResource.TheRequestWasReturnedToOperatorDot);
                    }

                    textBody += Environment.NewLine;
                    // The plain-text and HTML tables use the same record id and visibility flags,
                    // so both parts of the mail show the same ticket fields.
                    textBody += TableDatasetRow.GetHdTicketTable(iHdTicketId, TableDatasetRow.TicketField.AllFields, recordId, notifyOldSolverPerson, !isSelfNotice);
                    html += TableDatasetRow.GetHtmlTicketTable(iHdTicketId, TableDatasetRow.TicketField.AllFields, recordId, notifyOldSolverPerson, !isSelfNotice);
                    // Closes the markup opened by GetClearHtmlHead.
                    html += "<br /><br /></td></tr></table></body></html>";
                    // Runs on the whole assembled HTML, so every CRLF from the resources and
                    // ticket tables renders as a line break.
                    html = html.Replace("\r\n", "<br />");

                    Mail.AddContentToEmail(ref email, textBody, bNotifyHTML ? html : string.Empty, null, null);
                    // The message is queued only if at least one recipient was added. An empty
                    // group result or an unparsable address means no mail is sent.
                    if (email.To.Count > 0)
                    {
                        Email.Queue(email, API.Common.Email.MailQueuePriority.High);
                    }
                }

                // The second mail goes out for a return to operators, for any pass to a group, or
                // for a pass to a person who is not the act author, and only when the table has
                // rows. For example, an author passing the ticket to themselves gets no mail.
                if ((((!hasNewSolverPersonId && !hasNewSolverGroupId) || (newSolverPersonId != actFromPersonId)) || 
                    hasNewSolverGroupId) && tblOperators.Rows.Count > 0)
                {
                    // Only the first row supplies the locale. All rows of tblOperators become
                    // recipients through GetRecipients.
                    DataRow rowOperator = tblOperators.Rows[0];

                    int cultureId;
                    int recordId;
                    int langIndex = LangIndex();

                    // A new solver person means the record is that person and the locale is
                    // theirs. For a group or a return, the section is the record and the row's
                    // default language is used.
                    if (hasNewSolverPersonId)
                    {
                        cultureId = SetCulture(rowOperator["iPersonLocaleId"] as int?, langIndex);
                        recordId = newSolverPersonId;
                    }
                    else
                    {
                        cultureId = SetCulture(rowOperator["DefaultLanguageId"] as int?, langIndex);
                        recordId = hdSectionId;
                    }

                    MailMessage email = new MailMessage();
                    if (opEmail != null)
                        email.From = opEmail;
                    bool isSelfNotice = true;

                    Mail.GetRecipients(tblOperators, opEmail, ref email, out isSelfNotice);

                    List<LinkedResourceAttachment> resources = new List<LinkedResourceAttachment>();

                    if (email.To.Count > 0)
                    {
                        // The template key depends on whether the ticket went to a solver or back
                        // to operators. A null message or htmlMessage is replaced by an empty
                        // string before it is passed.
                        bool customNotificationUsed = NotificationHelper.ComposeCustomNotification(ref email, hasNewSolverPersonId || hasNewSolverGroupId ? "NotifySolverOnHdTicketPassed" : "NotifySolverOnHdTicketReturnedToOperators",
                            bNotifyHTML, message ?? "", htmlMessage ?? "", rowAct, cultureId);

                        // The standard body is built only when no custom template applied.
                        // Otherwise the message produced by ComposeCustomNotification is queued as
                        // it is.
                        if (!customNotificationUsed)
                        {
                            email.Subject = string.Format(GlobalResource.ParamParam, rowAct["sHdTicketMessageTag"], rowAct["sHdTicket"]) + 
                                NotificationHelper.ExtendedSolversOrOperatorsSubject(iHdTicketId);
                            email.Subject = email.Subject.Length > SUBJECT_MAX_LENGHT ? email.Subject.Remove(SUBJECT_MAX_LENGHT) : email.Subject;

                            string textBody;

                            var html = Mail.GetClearHtmlHead();
                            if (hasNewSolverPersonId)
                            {
                                textBody = GlobalResource.TheRequestWasPassedToYouDot;
                                html += Mail.GetHtmlFriendly(GlobalResource.TheRequestWasPassedToYouDot);
                            }
                            else if (hasNewSolverGroupId)
                            {
                                // The new group's role name is put into the sentence through the
                                // format resource.
                                DataRow rolerow = TableDatasetRow.GetRoleRow(newSolverGroupId);
                                textBody = string.Format(GlobalResource.TheRequestWasPassedToSolverGroup, rolerow["sRole"]);
                                html += Mail.GetHtmlFriendly(string.Format(GlobalResource.TheRequestWasPassedToSolverGroup, rolerow["sRole"]));
                            }
                            else
                            {
                                textBody = GlobalResource.TheRequestWasReturnedToOperatorDot;
                                html += Mail.GetHtmlFriendly(GlobalResource.TheRequestWasReturnedToOperatorDot);
                            }

                            // Both previous person and previous group lines can be added when both
                            // ids were given, person first.
                            if (wasSolverPerson)
                            {
                                textBody += string.Format(GlobalResource.ThePreviousSolverWasParamDot + " ", rowOldSolverPerson["sPerson"]);
                                html += Mail.GetHtmlFriendly(string.Format(GlobalResource.ThePreviousSolverWasParamDot + " ", rowOldSolverPerson["sPerson"]));
                            }
                            if (wasSolverGroup)
                            {
                                var rolerow = TableDatasetRow.GetRoleRow(oldSolverGroupId);
                                textBody += string.Format(GlobalResource.ThePreviousSolverGroupWasParamDot + " ", rolerow["sRole"]);
                                html += Mail.GetHtmlFriendly(string.Format(GlobalResource.ThePreviousSolverGroupWasParamDot + " ", rolerow["sRole"]));
                            }

                            // The plain-text part carries the caller's message, and the HTML part
                            // below embeds htmlMessage along with its pictures.
                            textBody += string.Format(GlobalResource.BrBrMessageColonBrParamBrBr, message);

                            textBody += Environment.NewLine;
                            textBody += TableDatasetRow.GetHdTicketTable(iHdTicketId, TableDatasetRow.TicketField.AllFields, recordId, hasNewSolverPersonId, !isSelfNotice);
                            // The ticket link is added only to the plain-text body.
                            textBody += GetTicketUrl(iHdTicketId);

                            html += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(GlobalResource.BrBrMessageColonBrBrBr) + "</span>";
                            // Inserts htmlMessage, falling back to message as the call passes it,
                            // and appends any embedded images to resources so they travel as
                            // linked attachments.
                            html = Act.insertHtmlIncludingPictures(html, htmlMessage, message, actId, ref resources);
                            html += TableDatasetRow.GetHtmlTicketTable(iHdTicketId, TableDatasetRow.TicketField.AllFields, recordId, hasNewSolverPersonId, !isSelfNotice);

                            // Appends the original message of the last user act in both text and
                            // HTML. Only the body of the original HTML is inserted, and its
                            // pictures are tied to that act's own id.
                            if (rowAct != null)
                            {
                                textBody += Environment.NewLine;
                                textBody += Act.GetOriginalMessage(rowAct, recordId, false, true);
                                html += "<br />";
                                string origHtmlMsg = Act.GetOriginalMessageHtml(rowAct, recordId, false, true);
                                origHtmlMsg = StringLib.ExtractBody(origHtmlMsg);
                                html = Act.insertHtmlIncludingPictures(html, origHtmlMsg, Act.GetOriginalMessage(rowAct, recordId, false, true), (int)rowAct["iActId"], ref resources);
                            }

                            html += "<br /><br /></td></tr></table></body></html>";
                            html = html.Replace("\r\n", "<br />");

                            // Unlike the old-solver mail, this one carries the linked picture
                            // resources and the act's document table as attachments.
                            Mail.AddContentToEmail(ref email, textBody, bNotifyHTML ? html : string.Empty, resources, dataSet.Tables["Document"]);
                        }

                        // Queued whether the body came from the custom template or the standard
                        // builder.
                        Email.Queue(email, API.Common.Email.MailQueuePriority.High);

                        // Only returns to operators are stored against the ticket. ToDictionary
                        // needs each resource's UniqueName to be distinct.
                        if (!hasNewSolverPersonId && !hasNewSolverGroupId) // notifikace pro vratku k operatorum
                        {
                            NotificationHelper.SaveMailMessageNotificationToDb(email, iHdTicketId,
                                resources.ToDictionary(i => i.UniqueName, i => i)); 
                        }
                    }
                }

            }//using connection
            
        }

        /// <summary>
        /// Notifies when a ticket moves to another service section. Recipients are eligible solvers
        /// or operators, excluding the ticket's solver when that solver wrote the act. Unlike the
        /// solver-change handler, this method opens no connection scope.
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketHdSectionChanged(int actId, int oldHdSectionId, int newHdSectionId, string message, string htmlMessage)
        {
            AuthenticateRequest();
            Infrastructure.Database.CheckVersion();
            if (Mail.GetSmtpClient() == null)
                return;
            bool bNotifyHTML = NotificationHelper.HTMLNotificationsEnabled();

            DataSet dataSet = new DataSet();
            // Loads only the given act. Rows[0] below expects it to exist.
            TableDatasetRow.Act_DataSetFill(dataSet, "Act", actId);

            DataRow actTableRow = dataSet.Tables["Act"].Rows[0];

            // HTML content of the act is taken from its stored ActHtml and used in place of
            // htmlMessage in the standard HTML body.
            string htmlContent = Act.GetHTMLContent(actTableRow["ActHtml"].ToString());

            // Besides the per-section setting, the filter keeps a row only when the ticket has no
            // solver or its solver is not the act's author.
            DataTable tblSolverOrOperators = TableDatasetRow.GetTicketSolverOrOperatorsTable(
                " bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged = 1 AND \r\n                    (HDT.liHdTicketSolverPersonId IS NULL OR HDT.liHdTicketSolverPersonId <> A.liActFromPersonId) ", actId);

            if (tblSolverOrOperators.Rows.Count > 0)
            {
                MailMessage email = new MailMessage();
                // The first row provides section, ticket, solver and From address for the single
                // mail, while GetRecipients takes every row as a possible recipient.
                DataRow tblRow = tblSolverOrOperators.Rows[0];

                int iHdSectionId = (int)tblRow["liHdTicketHdSectionId"];
                int? iPersonId = tblRow["liHdTicketSolverPersonId"] as int?;
                // A null or non-positive solver id counts as no solver, so the section id becomes
                // the record id and the default language supplies the culture.
                bool isSolverInDatabase = (iPersonId ?? 0) > 0;
                MailAddress srvEmail = Mail.TryMailAddress(tblRow["sHdSectionEmail"].ToString(), null);
                if (srvEmail != null)
                    email.From = srvEmail;
                int iHdTicketId = (int)tblRow["iHdTicketId"];
                bool isSelfNotice;

                Mail.GetRecipients(tblSolverOrOperators, srvEmail, ref email, out isSelfNotice);

                if (email.To.Count > 0)
                {
                    int langIndex = LangIndex();
                    int cultureId;
                    int recordId;

                    if (isSolverInDatabase)
                    {
                        cultureId = SetCulture(tblRow["iPersonLocaleId"] as int?, langIndex);
                        // The cast cannot fail here, because isSolverInDatabase is true only when
                        // iPersonId holds a value greater than zero.
                        recordId = (int)iPersonId;
                    }
                    else
                    {
                        cultureId = SetCulture(tblRow["DefaultLanguageId"] as int?, langIndex);
                        recordId = iHdSectionId;
                    }



                    bool bCustomNotificationUsed = NotificationHelper.ComposeCustomNotification(ref email, "NotifySolverOnHdTicketHdSectionChanged",
                            bNotifyHTML, message ?? "", htmlMessage ?? "", actTableRow, cultureId);

                    if (!bCustomNotificationUsed)
                    {
                        string textBody;
                        string html;

                        string hdTicketTable = TableDatasetRow.GetHdTicketTable(iHdTicketId,
                            TableDatasetRow.TicketField.AllFields, recordId, isSolverInDatabase, !isSelfNotice);
                        string htmlHdTicketTable = TableDatasetRow.GetHtmlTicketTable(iHdTicketId,
                            TableDatasetRow.TicketField.AllFields, recordId, isSolverInDatabase, !isSelfNotice);

                        // The new section's name is read in the recipient's culture and quoted in
                        // both body parts. oldHdSectionId plays no part in the mail.
                        DataRow sectionRow = TableDatasetRow.GetHdSectionRow(newHdSectionId, cultureId);

                        email.Subject = string.Format(GlobalResource.ParamParam, tblRow["sHdTicketMessageTag"], tblRow["sHdTicket"]) + 
                            NotificationHelper.ExtendedSolversOrOperatorsSubject(iHdTicketId);
                        email.Subject = email.Subject.Length > SUBJECT_MAX_LENGHT ? email.Subject.Remove(SUBJECT_MAX_LENGHT) : email.Subject;
                        textBody = string.Format(GlobalResource.TheRequestWasMovedToTheServiceParamDot + " ",
                            sectionRow["sHdSection"].ToString());
                        textBody += string.Format(GlobalResource.BrBrMessageColonBrParamBrBr, message);
                        textBody += hdTicketTable;
                        textBody += GetTicketUrl(iHdTicketId);

                        List<LinkedResourceAttachment> resources = new List<LinkedResourceAttachment>();
                        html = Mail.GetClearHtmlHead();
                        html += Mail.GetHtmlFriendly(string.Format(GlobalResource.TheRequestWasMovedToTheServiceParamDot + " ",
                            sectionRow["sHdSection"].ToString()));
                        html += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(GlobalResource.BrBrMessageColonBrBrBr) + "</span>";
                        // The act's own HTML content and pictures are embedded, and message serves
                        // as the text passed alongside it.
                        html = Act.insertHtmlIncludingPictures(html, htmlContent, message, actId, ref resources);
                        html += htmlHdTicketTable;
                        html += "<br /><br /></td></tr></table></body></html>";
                        html = html.Replace("\r\n", "<br />");

                        Mail.AddContentToEmail(ref email, textBody, bNotifyHTML ? html : string.Empty, resources, null);
                    }

                    // Queued once for all recipients whenever GetRecipients added at least one
                    // address.
                    Email.Queue(email, API.Common.Email.MailQueuePriority.High);
                }
            }
        }

        /// <summary>
        /// Notifies ticket users about a deadline change in their own language. One mail is built
        /// per distinct user address, then all of them are queued, and finally the subscribers are
        /// notified. DateTime.MinValue on either deadline marks "no deadline".
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketDeadlineChanged(int actId, DateTime oldDeadline, DateTime newDeadline, string message, string htmlMessage)
        {
            AuthenticateRequest();
            Infrastructure.Database.CheckVersion();

            if (Mail.GetSmtpClient() == null)
                return;
            bool notifyHTML = NotificationHelper.HTMLNotificationsEnabled();
           
            DataSet dataSet = new DataSet();
            // The act data comes from the starting act of the ticket, not from actId itself. That
            // row feeds the custom template.
            TableDatasetRow.Act_DataSetFill(dataSet, "Act", Act.GetStartingAct(actId));

            DataRow actTableRow = dataSet.Tables["Act"].Rows[0];

            DataTable tblUsers = TableDatasetRow.GetUserTable("bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged = 1", actId);


            // Keyed by address, so each address gets one mail. When two user rows share an
            // address, only the first row builds a mail.
            Dictionary<string, MailMessage> emails = new Dictionary<string, MailMessage>();
            MailAddress userEmail;

            int langIndex = LangIndex();

            foreach (DataRow tblRow in tblUsers.Rows)
            {
                // Each row sets its own culture before any text is built, so resources resolve in
                // that user's language.
                int cultureId = SetCulture(tblRow["iPersonLocaleId"] as int?, langIndex);//set the participant language

                MailMessage email = new MailMessage();
                MailAddress opEmail = Mail.TryMailAddress(tblRow["sHdSectionEmail"].ToString(), null);
                if (opEmail != null)
                    email.From = opEmail;

                userEmail = Mail.TryMailAddress(tblRow["sUserEmail"].ToString(), tblRow["sUser"].ToString());
                if (userEmail != null && !emails.ContainsKey(userEmail.Address))
                {
                    email.To.Add(userEmail);

                    // Only the ticket's contact person gets the other participants added to the
                    // same mail. If liHdTicketUserPersonId is DBNull, the as int? gives null and
                    // the comparison is false.
                    if (Convert.ToInt32(tblRow["iPersonId"]) == (tblRow["liHdTicketUserPersonId"] as int?)) //if we are notifying the contact person, add CC recipients
                    {
                        DataTable tblRecipients = TableDatasetRow.GetRequestParticipantsTable("bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged = 1", Convert.ToInt32(tblRow["iHdTicketId"]));
                        foreach (DataRow participantRow in tblRecipients.Rows)
                        {
                            MailAddress participantEmail = Mail.TryMailAddress(participantRow["sUserEmail"].ToString(), participantRow["sUser"].ToString());
                            if (participantEmail != null)
                                email.To.Add(participantEmail);
                        }
                    }

                    string textBody = "";
                    string html = "";
                    List<LinkedResourceAttachment> resources = new List<LinkedResourceAttachment>();

                    LinkedResource satisfiedImage = null;
                    LinkedResource unsatisfiedImage = null;
                    string subject = "";
                    bool hasSatisfactionFeedback = false;

                    var pictures = NotificationHelper.SatisfactionFeedbackHelper();
                    satisfiedImage = pictures.Item1;
                    unsatisfiedImage = pictures.Item2;

                    // The discarded out value is ignored. On success, subject, textBody, html and
                    // the feedback flag are all taken from the template.
                    bool customNotificationUsed = NotificationHelper.CustomNotification(actTableRow, cultureId, "NotifyUserOnHdTicketDeadlineChanged",
                            message ?? "", htmlMessage ?? "", out subject, out textBody, out html, out hasSatisfactionFeedback, out _, satisfiedImage.ContentId.Id, unsatisfiedImage.ContentId.Id);

                    if (customNotificationUsed)
                    {
                        email.Subject = subject;
                        email.Subject = email.Subject.Length > SUBJECT_MAX_LENGHT ? email.Subject.Remove(SUBJECT_MAX_LENGHT) : email.Subject; //pokud je puvodne nastaven na >160, tak se nastavi na 160
                        // Embedded pictures are collected into resources, and the returned HTML
                        // then receives the standard closing markup.
                        html = Act.EncodeEmbeddedPictures(ref html, ref resources);
                        html += Mail.GetHtmlEnd();

                        Mail.AddContentToEmail(ref email, textBody, notifyHTML ? html : string.Empty, resources, null);
                        // The feedback images are added only when HTML mail is enabled, the
                        // template produced HTML and the template asked for feedback.
                        if (notifyHTML && !string.IsNullOrEmpty(html) && hasSatisfactionFeedback)
                        {
                            email.Resources.Add(satisfiedImage);
                            email.Resources.Add(unsatisfiedImage);
                        }
                    }
                    else
                    {
                        // Checked in order: a new MinValue means cancelled, an old MinValue means
                        // newly set, and anything else means changed. If both are MinValue, the
                        // cancelled text is used.
                        if (newDeadline == DateTime.MinValue) //deadline canceled
                        {
                            email.Subject = string.Format(GlobalResource.ParamParam, tblRow["sHdTicketMessageTag"].ToString(), tblRow["sHdTicket"]);
                            email.Subject = email.Subject.Length > SUBJECT_MAX_LENGHT ? email.Subject.Remove(SUBJECT_MAX_LENGHT) : email.Subject; //pokud je puvodne nastaven na >160, tak se nastavi na 160
                            //sablona oznameni
                            textBody = GlobalResource.DeadlineOfYourRequestWasCanceledDot;
                            textBody += string.Format(GlobalResource.BrBrMessageColonBrParam + " ", message);
                            textBody += Environment.NewLine;
                            textBody += Environment.NewLine;
                            // The user sees only the fields listed in the section's
                            // sHdSectionUserShowFields, unlike the solver mails, which show all
                            // fields.
                            textBody += TableDatasetRow.GetHdTicketTable(Convert.ToInt32(tblRow["iHdTicketId"]), TableDatasetRow.GetHdTicketFields(tblRow["sHdSectionUserShowFields"].ToString()), (int)tblRow["iPersonId"], true, false);
                            textBody += GetTicketUrl((int)tblRow["iHdTicketId"]);

                            html = Mail.GetClearHtmlHead();
                            html += Mail.GetHtmlFriendly(GlobalResource.DeadlineOfYourRequestWasCanceledDot);
                            html += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(GlobalResource.BrBrMessageColonBr) + "</span>";
                            html = Act.insertHtmlIncludingPictures(html, htmlMessage, message, actId, ref resources);
                            html += TableDatasetRow.GetHtmlTicketTable(Convert.ToInt32(tblRow["iHdTicketId"]), TableDatasetRow.GetHdTicketFields(tblRow["sHdSectionUserShowFields"].ToString()), (int)tblRow["iPersonId"], true, false);
                        }// if new == MinValue
                        else if (oldDeadline == DateTime.MinValue) //deadline set
                        {
                            email.Subject = string.Format(GlobalResource.ParamParam, tblRow["sHdTicketMessageTag"].ToString(), tblRow["sHdTicket"]);
                            email.Subject = email.Subject.Length > SUBJECT_MAX_LENGHT ? email.Subject.Remove(SUBJECT_MAX_LENGHT) : email.Subject; //pokud je puvodne nastaven na >160, tak se nastavi na 160
                            //sablona oznameni
                            textBody = string.Format(GlobalResource.YourRequestWillBeSolvedUntilParamDot + " ",
                                UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(newDeadline, tblRow["iPersonId"] as int?));
                            textBody += string.Format(GlobalResource.BrBrMessageColonBrParam + " ", message);
                            textBody += Environment.NewLine;
                            textBody += Environment.NewLine;
                            textBody += TableDatasetRow.GetHdTicketTable(Convert.ToInt32(tblRow["iHdTicketId"]), TableDatasetRow.GetHdTicketFields(tblRow["sHdSectionUserShowFields"].ToString()), (int)tblRow["iPersonId"], true, false);
                            textBody += GetTicketUrl((int)tblRow["iHdTicketId"]);

                            html = Mail.GetClearHtmlHead();
                            html += Mail.GetHtmlFriendly(string.Format(GlobalResource.YourRequestWillBeSolvedUntilParamDot + " ",
                                UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(newDeadline, tblRow["iPersonId"] as int?)));
                            html += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(GlobalResource.BrBrMessageColonBr) + "</span>";
                            html = Act.insertHtmlIncludingPictures(html, htmlMessage, message, actId, ref resources);
                            html += TableDatasetRow.GetHtmlTicketTable(Convert.ToInt32(tblRow["iHdTicketId"]), TableDatasetRow.GetHdTicketFields(tblRow["sHdSectionUserShowFields"].ToString()), (int)tblRow["iPersonId"], true, false);
                        }//else if oldDeadline == MinValue
                        else //deadline changed
                        {
                            email.Subject = string.Format(GlobalResource.ParamParam, tblRow["sHdTicketMessageTag"].ToString(), tblRow["sHdTicket"]);
                            email.Subject = email.Subject.Length > SUBJECT_MAX_LENGHT ? email.Subject.Remove(SUBJECT_MAX_LENGHT) : email.Subject; //pokud je puvodne nastaven na >160, tak se nastavi na 160
                            //sablona oznameni
                            textBody = string.Format(GlobalResource.DeadlineOfYourRequestWasChangedToParamDot + " ",
                                UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(newDeadline, tblRow["iPersonId"] as int?));
                            textBody += string.Format(GlobalResource.BrBrMessageColonBrParam + " ", message);
                            textBody += Environment.NewLine;
                            textBody += Environment.NewLine;
                            textBody += TableDatasetRow.GetHdTicketTable(Convert.ToInt32(tblRow["iHdTicketId"]), TableDatasetRow.GetHdTicketFields(tblRow["sHdSectionUserShowFields"].ToString()), (int)tblRow["iPersonId"], true, false);
                            textBody += GetTicketUrl((int)tblRow["iHdTicketId"]);

                            html = Mail.GetClearHtmlHead();
                            html += Mail.GetHtmlFriendly(string.Format(GlobalResource.DeadlineOfYourRequestWasChangedToParamDot + " ",
                                UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(newDeadline, tblRow["iPersonId"] as int?)));
                            html += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(GlobalResource.BrBrMessageColonBr) + "</span>";
                            html = Act.insertHtmlIncludingPictures(html, htmlMessage, message, actId, ref resources);
                            html += TableDatasetRow.GetHtmlTicketTable(Convert.ToInt32(tblRow["iHdTicketId"]), TableDatasetRow.GetHdTicketFields(tblRow["sHdSectionUserShowFields"].ToString()), (int)tblRow["iPersonId"], true, false);
                        }//else
                        // Shared by all three standard branches, after which CRLF sequences become
                        // HTML line breaks.
                        html += "<br /><br /></td></tr></table></body></html>";
                        html = html.Replace("\r\n", "<br />");

                        Mail.AddContentToEmail(ref email, textBody, notifyHTML ? html : string.Empty, resources, null);
                    }
                    emails.Add(userEmail.Address, email);
                } //if user email does not exist
            }

            // Mails are queued only after every row was processed, so a failure while building one
            // mail leaves all of them unsent.
            foreach (MailMessage e in emails.Values)
            {
                Email.Queue(e, API.Common.Email.MailQueuePriority.High);
            }
            // Subscribers are notified after the user mails, even when no user got a mail.
            NotifySubscribersOnHdTicketDeadlineChanged(actId, newDeadline, message, htmlMessage);
        }

        #endregion
    }
}
