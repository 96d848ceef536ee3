/*
 * Implements helpdesk web methods that send or queue notification mail, raise SLA ticket alerts
 * and answer lookup calls about tickets, people and settings. Most public methods first run
 * AuthenticateRequest and Database.CheckVersion, and the mail-sending ones return silently when
 * Mail.GetSmtpClient yields null. Database work goes through a connection scope from
 * MimerexContext, whose LegacyConnection and LegacyTransaction are handed to each SqlCommand.
 * Rejected-reopen replies are stored as tAct rows of kind 1 and then queued, and the duplicate
 * check at the top of that method reads those same rows. DisplayTicketAlert turns a tSlaAlertRule
 * into TicketAlert and tSlaAlert rows. Where GetCallingPersonId returns a person, that person's
 * rights are checked before ticket, section or person data is read or changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Services;
using Rebex.Mail;
using Rebex.Mime.Headers;
using Mimerex.API.Common.Model.Database;
using Mimerex.Hd;
using Mimerex.Helpdesk.Exceptions;
using Mimerex.Helpdesk.Infrastructure;

namespace Mimerex.Helpdesk
{
    /// <summary>
    /// This is service desk service, which provides access to service desks content from clients side
    /// </summary>
    public partial class HelpdeskWebService : System.Web.Services.WebService, Mimerex.API.ExternService.WebService.ISDWebService
    {
        /// <summary>
        /// Replies to a sender whose message could not reopen a ticket. It builds a plain-text body
        /// and an HTML body side by side, quotes the original message in both, records the reply as
        /// an act on the ticket and queues it. It returns early without sending when mail is
        /// disabled, when this address was already answered after the reopen cutoff, or when the
        /// sender is a section mailbox.
        /// </summary>
        [WebMethod]
        public void NotifyUserOnOpenRejected(int ticketId, int hdSectionId, string fromName, string fromEmail,
            string mailTo, string mailCc, string mailSent, string mailMessageId, string mailSubject, 
            string mailBody, string ticketMark)
        {
            AuthenticateRequest();

            using (var connectionScope = Mimerex.Context.MimerexContext.GetConnectionScope())
            {
                Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();
                if (Helpdesk.Mail.GetSmtpClient() == null) { return; } //email is disabled in server settings or SMTP server is not ready yet, mail cannot be sent

                // Read once here and used only at the end, where it decides whether the HTML body
                // is attached or an empty string is passed instead.
                bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

                // do not send the notification again when it was already sent to this address after the reopen period
                var cmdCheckAddressInVisitors = new SqlCommand(@"SELECT count(*) FROM tAct
                WHERE
                    liActKindId = 1 AND
                    (sActToEmail = @fromEmail OR sActToEmail = '[' + @fromEmail + ']') AND
                    liActHdTicketId = @iHdTicketId AND
                    dAct > (
                        SELECT
                            CASE
                                WHEN dHdTicketRemoved IS NULL THEN
                                    dUserCanReopenTicketUntil
                                WHEN dUserCanReopenTicketUntil > dHdTicketRemoved THEN
                                    dUserCanReopenTicketUntil
                                ELSE
                                    dHdTicketRemoved
                            END AS dUserCanReopenTicketUntil
                        FROM (
                            SELECT
                                DATEADD(d, nHdSectionUserReopenDays, dHdTicketResolved) AS dUserCanReopenTicketUntil,
                                dHdTicketRemoved
                            FROM tHdTicket
                            LEFT JOIN tHdSection ON  liHdTicketHdSectionId = iHdSectionId
                            WHERE iHdTicketId = liActHdTicketId
                        ) AS a
                    )", connectionScope.LegacyConnection, connectionScope.LegacyTransaction);
                // The query counts kind-1 acts for this ticket sent to fromEmail, either plain or
                // in square brackets, and dated after a cutoff. The cutoff is resolution date plus
                // the section's reopen days, or the removal date if that is later. Example:
                // resolved day 10 with 7 reopen days and removed day 12 gives a cutoff of day 17.
                // If the ticket was never removed, the cutoff is resolution plus reopen days. If
                // both dates are NULL, the cutoff is NULL, no row matches and the reply is sent.
                cmdCheckAddressInVisitors.Parameters.Add("@iHdTicketId", SqlDbType.Int).Value = ticketId;
                cmdCheckAddressInVisitors.Parameters.Add("@fromEmail", SqlDbType.NVarChar, 255).Value = fromEmail;
                // ExecuteScalar returns the count as an object, so it is turned into a string and
                // parsed. Any count above zero means an earlier call of this method already
                // recorded a reply to this address.
                if (int.Parse(cmdCheckAddressInVisitors.ExecuteScalar().ToString()) > 0)
                {
                    return;      //  do not send, already notified
                }
                MailAddress fromAddress = new MailAddress(fromEmail, fromName);
                // Answering a section's own mailbox would send the desk's mail back to itself, so
                // such senders are skipped.
                if (Helpdesk.Mail.IsHdSectionEmail(fromAddress))
                {
                     return;      //  do not send, the sender is a section mailbox
                }

                // hdSectionId must name an existing section, because the code below reads Rows[0]
                // without checking the row count.
                SqlCommand cmdSection = new SqlCommand("select * from tHdSection where iHdSectionId=@iHdSectionId", connectionScope.LegacyConnection);
                cmdSection.Transaction = connectionScope.LegacyTransaction;
                cmdSection.Parameters.Add("iHdSectionId", SqlDbType.Int).Value = hdSectionId;

                SqlDataAdapter     daSection = new SqlDataAdapter(cmdSection);
                DataSet            dsSection = new DataSet();
                daSection.Fill(dsSection, "tHdSection");
                DataRow drSection = dsSection.Tables["tHdSection"].Rows[0];

                Global.Person visitor = Global.Person.getPersonByEmail(connectionScope.LegacyConnection, connectionScope.LegacyTransaction, fromEmail);
                int langIndex = LangIndex();
                // The visitor's own locale is preferred. When no person matches fromEmail, the
                // section's DefaultLanguageId is used, and a DBNull value becomes null through the
                // "as int?" cast.
                SetCulture(visitor != null ? visitor.LocaleId : drSection["DefaultLanguageId"] as int?, langIndex);

                MailMessage mailToSender = new MailMessage();
                MailAddress ma;

                //from: section
                if ((ma = Helpdesk.Mail.TryMailAddress(drSection["sHdSectionEmail"].ToString(), null)) != null)
                {
                    // When the section address can't be parsed, TryMailAddress returns null and
                    // From is left empty. The To address below follows the same rule.
                    mailToSender.From.Add(ma);
                }
                //to: visitor
                if ((ma = Helpdesk.Mail.TryMailAddress(fromEmail, fromName)) != null)
                {
                    mailToSender.To.Add(ma);
                }
                // The incoming subject goes through TrimLeft_Re_Fw before a single "RE: " is put
                // in front of it.
                mailToSender.Subject = "RE: " + Helpdesk.Mail.TrimLeft_Re_Fw(mailSubject);
                // Remove(n) keeps the first n characters. With a limit of 100, a 130-character
                // subject keeps its first 100 characters, and a shorter subject is left unchanged.
                mailToSender.Subject = mailToSender.Subject.Length > SUBJECT_MAX_LENGHT ? mailToSender.Subject.Remove(SUBJECT_MAX_LENGHT) : mailToSender.Subject;

                // messageDetail holds the plain-text body and messageDetailHtml the HTML body.
                // Both are extended step by step, and the HTML document begun by GetClearHtmlHead
                // is closed by the fixed tags added near the end.
                string messageDetail;
                string messageDetailHtml = Helpdesk.Mail.GetClearHtmlHead();
                // A non-null ticketMark, even an empty one, selects the template that mentions the
                // ticket mark. Only null selects the text without it.
                if (ticketMark != null)
                {
                    messageDetailHtml += Helpdesk.Mail.GetHtmlFriendly(string.Format(Resources.GlobalResource.TicketCanNotBeOpenedWithNewTicket, ticketMark));
                    messageDetail = string.Format(Resources.GlobalResource.TicketCanNotBeOpenedWithNewTicket, ticketMark);
                }
                else
                {
                    messageDetailHtml += Helpdesk.Mail.GetHtmlFriendly(Resources.GlobalResource.TicketCanNotBeOpenedNoNewTicket);
                    messageDetail = Resources.GlobalResource.TicketCanNotBeOpenedNoNewTicket;
                }

                //section
                messageDetail += drSection["sHdSection"].ToString();
                // The section name appears only in the plain-text body. The HTML body gets just
                // the phone line, which is added only when the column is not DBNull.
                messageDetail += Environment.NewLine;
                if (drSection["sHdSectionPhone"] != DBNull.Value)
                {
                    messageDetail += string.Format(Resources.GlobalResource.PhoneColonParamBr, drSection["sHdSectionPhone"].ToString());
                    messageDetailHtml += Helpdesk.Mail.GetHtmlFriendly(string.Format(Resources.GlobalResource.PhoneColonParamBr,
                        drSection["sHdSectionPhone"].ToString())) + "<br />";
                }
                //visitor
                if (fromName.Length > 0)
                {
                    // A trailing space separates the name from the bracketed address in the quoted
                    // header. fromName must not be null here, and this padded name is also what is
                    // later stored in sActTo.
                    fromName += " ";
                }
                // The address becomes "[x@y]" when present and empty otherwise. The empty case
                // keeps stray brackets out of the header.
                string fromAddressString = string.IsNullOrWhiteSpace(fromEmail) ? string.Empty : "[" + fromEmail + "]";

                messageDetail += Environment.NewLine;
                // Arguments fill the quoted-original template in order: sender name, bracketed
                // sender address, sent time, section name plus a space, bracketed mailTo, original
                // subject and body.
                messageDetail += string.Format(Resources.GlobalResource.BrOriginalMessageBrFromColonParamParamBrSentColonParamBrToColonParamParamBrSubjectColonParamBrBrParamBrBr, fromName, fromAddressString, mailSent, drSection["sHdSection"].ToString() + " ", "[" + mailTo + "]", mailSubject, mailBody);

                // The HTML quote header repeats the same fields, and each value is escaped through
                // GetHtmlFriendly before it is concatenated.
                string originalMessageHtml = "<hr noshade style=\"border: 0;color: #B5C4DF;background-color: #B5C4DF;height:1px;\">";
                originalMessageHtml += "<span class=\"quoted_header_font\">";
                originalMessageHtml += "<b>" + Helpdesk.Mail.GetHtmlFriendly(Resources.GlobalResource.From) + ": </b>" + Helpdesk.Mail.GetHtmlFriendly(fromName) + Helpdesk.Mail.GetHtmlFriendly(fromAddressString) + "<br />";
                originalMessageHtml += "<b>" + Helpdesk.Mail.GetHtmlFriendly(Resources.GlobalResource.Sent) + ": </b>" + Helpdesk.Mail.GetHtmlFriendly(mailSent) + "<br />";
                originalMessageHtml += "<b>" + Helpdesk.Mail.GetHtmlFriendly(Resources.GlobalResource.To) + ": </b>" + Helpdesk.Mail.GetHtmlFriendly(mailTo) + "<br />";
                originalMessageHtml += "<b>" + Helpdesk.Mail.GetHtmlFriendly(Resources.GlobalResource.SubjectMail) + ": </b>" + Helpdesk.Mail.GetHtmlFriendly(mailSubject) + "<br />";
                // These three replacements normalize every line ending to CRLF. Example:
                // "a\r\nb\rc\nd" becomes "a\nb\nc\nd" and then "a\r\nb\r\nc\r\nd". The order
                // matters, because converting LF to CRLF first would turn an existing CRLF into CR
                // CR LF.
                mailBody = mailBody.Replace("\r\n", "\n");
                mailBody = mailBody.Replace("\r", "\n");
                mailBody = mailBody.Replace("\n", "\r\n");
                originalMessageHtml += "</span><br /><span class=\"quoted_text_font\">";
                // Escaping happens before the line breaks become <br />, so the inserted tags are
                // not escaped themselves.
                originalMessageHtml += Helpdesk.Mail.GetHtmlFriendly(mailBody).Replace("\r\n", "<br />");
                originalMessageHtml += "</span>";
                messageDetailHtml += originalMessageHtml;
                messageDetailHtml += "<br /><br /></td></tr></table></body></html>";
                // Any CRLF still left in the HTML, for example from resource texts, is also
                // rendered as a line break.
                messageDetailHtml = messageDetailHtml.Replace("\r\n", "<br />");

                Helpdesk.Mail.AddContentToEmail(ref mailToSender, messageDetail, htmlEnabled ? messageDetailHtml : string.Empty, null, null);
                // mark email as auto-submitted
                mailToSender.Headers.Add("Auto-Submitted", "auto-replied");

                // In-Reply-To is added only when mailMessageId has non-whitespace content, which
                // threads the reply under the original message. mailMessageId must not be null.
                if ((mailMessageId.Length > 0) && (mailMessageId.Trim().Length > 0))
                {
                    mailToSender.Headers.Add("In-Reply-To", mailMessageId);
                }

                // The subject is kept after truncation so the stored act title matches what is
                // sent.
                string truncSubject = mailToSender.Subject;
                // Any exception from the transaction, the insert, the commit or the queueing is
                // caught and dropped, so the web method still returns normally to its caller.
                try
                {

                    // The transaction is opened only for the act insert, after all message
                    // building is done.
                    connectionScope.BeginTransaction();

                    SqlCommand cmdIns = new SqlCommand(@"INSERT INTO tAct (
                        liActHdTicketId,
                        liActKindId,
                        dAct,
                        sAct,
                        mActNotice,
                        sActTo,
                        sActToEmail,
                        sActMessageId,
                        sActAutoSubmitted,
                        bNoCharge)
                    VALUES (
                        @liActHdTicketId,
                        1,
                        @dAct,
                        @sAct,
                        @mActNotice,
                        @sActTo,
                        @sActToEmail,
                        @sActMessageId,
                        @sActAutoSubmitted,
                        0)", connectionScope.LegacyConnection, connectionScope.LegacyTransaction);

                    cmdIns.Parameters.Add("@liActHdTicketId", SqlDbType.Int).Value = ticketId;
                    // Stored in UTC, and the duplicate check at the start of the method compares
                    // against this dAct value.
                    cmdIns.Parameters.Add("@dAct", SqlDbType.DateTime).Value = DateTime.Now.ToUniversalTime();
                    cmdIns.Parameters.Add("@sAct", SqlDbType.NVarChar).Value = truncSubject;
                    cmdIns.Parameters.Add("@mActNotice", SqlDbType.NText).Value = messageDetail;
                    cmdIns.Parameters.Add("@sActTo", SqlDbType.NVarChar).Value = Global.Db.ObjectOrDBNull(fromName);
                    cmdIns.Parameters.Add("@sActToEmail", SqlDbType.NVarChar).Value = Global.Db.ObjectOrDBNull(fromEmail);
                    // Message-ID is stored only when the message already carries that header,
                    // trimmed and cut to 254 characters. Otherwise DBNull is stored.
                    cmdIns.Parameters.Add("@sActMessageId", SqlDbType.NVarChar, 255).Value = mailToSender.Headers["Message-ID"] != null ? Global.StringLib.Trunc(mailToSender.Headers["Message-ID"].Raw.Trim(), 254) : (object)DBNull.Value;

                    // add Auto-Submitted header (auto-replied: message was automatically replied by the application from mail server)
                    cmdIns.Parameters.Add("@sActAutoSubmitted", SqlDbType.NVarChar, 255).Value = mailToSender.Headers["Auto-Submitted"] != null ? Global.StringLib.Trunc(mailToSender.Headers["Auto-Submitted"].Raw.Trim(), 254) : (object)DBNull.Value;
                    cmdIns.ExecuteNonQuery();

                    // The commit comes before queueing. If Queue then fails, the act row stays,
                    // and the duplicate check will suppress later replies to this address.
                    connectionScope.CommitTransaction();

                    // The act is recorded even when no valid recipient address could be added.
                    // Only the queueing depends on To having an entry.
                    if (mailToSender.To.Count > 0)
                    {
                        API.Common.Email.Queue(mailToSender, API.Common.Email.MailQueuePriority.Normal);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Mails the operators of the ticket that owns actId, telling them the request was opened
        /// while its solver is out of office. A section-defined custom notification is used when
        /// one is available, and a default text and HTML body is built otherwise. Nothing is sent
        /// when mail is disabled, when there are no operators or when no recipient remains.
        /// </summary>
        private void NotifyMainSolversOnHdTicketOpen(int actId, string message, string htmlMessage)
        {
            Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

            if (Mail.GetSmtpClient() == null) { return; } //email is disabled in server settings or SMTP server is not ready yet, mail cannot be sent

            bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();
            // Every field needed later (section id and mailbox, ticket id, tag, name and default
            // language) comes from the first row of this table.
            DataTable operTable = TableDatasetRow.GetTicketOperatorsTable(actId);

            DataSet ds = new DataSet();
            TableDatasetRow.Act_DataSetFill(ds, "Act", actId);
            // The act must exist, because Rows[0] is read without checking the row count.
            DataRow drAct = ds.Tables["Act"].Rows[0];
            // When the caller passes no HTML, the act's stored ActHtml is converted through
            // Act.GetHTMLContent and used instead.
            if (string.IsNullOrEmpty(htmlMessage))
            {
                htmlMessage = Act.GetHTMLContent(drAct["ActHtml"].ToString());
            }

            if (operTable.Rows.Count > 0)
            {
                MailMessage mm = new MailMessage();
                DataRow drOper = operTable.Rows[0];
                int hdSectionId = (int)drOper["liHdTicketHdSectionId"];

                MailAddress sectionAddress = Mail.TryMailAddress(drOper["sHdSectionEmail"].ToString(), null);
                if (sectionAddress != null)
                {
                    mm.From.Add(sectionAddress);
                }
                int ticketId = (int)drOper["iHdTicketId"];
                bool isSelfNotice;
                // GetRecipients adds the recipients from operTable to mm and reports through
                // isSelfNotice whether this is a self-notice. The negated flag is passed to both
                // ticket-table builders below.
                Mail.GetRecipients(operTable, sectionAddress, ref mm, out isSelfNotice);
                List<LinkedResourceAttachment> embeddedAttachments = new List<LinkedResourceAttachment>(); // embedded attachments
                if (mm.To.Count > 0)
                {
                    int langIndex = LangIndex();
                    int langId = SetCulture(drOper["DefaultLanguageId"] as int?, langIndex);

                    // The custom template named "NotifySolverOnHdTicketOpen" is tried first, with
                    // null texts replaced by empty strings. The default body below is built only
                    // when this call returns false.
                    if (!NotificationHelper.ComposeCustomNotification(ref mm, "NotifySolverOnHdTicketOpen", htmlEnabled, message ?? "", htmlMessage ?? "", drAct, langId))
                    {
                        string ticketTable = TableDatasetRow.GetHdTicketTable(ticketId, TableDatasetRow.TicketField.AllFields, hdSectionId, false, !isSelfNotice, null);
                        string ticketTableHtml = TableDatasetRow.GetHtmlTicketTable(ticketId, TableDatasetRow.TicketField.AllFields, hdSectionId, false, !isSelfNotice);

                        // The subject joins the ticket's message tag and name through the
                        // ParamParam resource and adds the extended solvers suffix. It is then cut
                        // to SUBJECT_MAX_LENGHT like the reply subject.
                        mm.Subject = string.Format(Resources.GlobalResource.ParamParam, drOper["sHdTicketMessageTag"].ToString(), drOper["sHdTicket"]) + NotificationHelper.ExtendedSolversOrOperatorsSubject(ticketId);
                        mm.Subject = mm.Subject.Length > SUBJECT_MAX_LENGHT ? mm.Subject.Remove(SUBJECT_MAX_LENGHT) : mm.Subject;

                        //text alternative
                        string detail = Resources.GlobalResource.TheRequestWasOpenedSolverIsOutOfOffice;
                        // The caller's message is put into the reason line, and a null message
                        // formats as empty text.
                        detail += string.Format(Resources.GlobalResource.BrBrReasonColonBrParamBrBr, message);
                        detail += Environment.NewLine;
                        detail += ticketTable;
                        detail += GetTicketUrl(ticketId);

                        //html alternative
                        string msgHtml = Mail.GetClearHtmlHead();
                        msgHtml += Mail.GetHtmlFriendly(Resources.GlobalResource.TheRequestWasOpenedSolverIsOutOfOffice);
                        msgHtml += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(Resources.GlobalResource.BrBrReasonColonBrBrBr) + "</span>";
                        // insertHtmlIncludingPictures adds pictures from the act to
                        // embeddedAttachments through ref. That list is then handed to
                        // AddContentToEmail so the images can be embedded.
                        msgHtml = Act.insertHtmlIncludingPictures(msgHtml, htmlMessage, message, actId, ref embeddedAttachments, true);
                        msgHtml += ticketTableHtml;
                        msgHtml += "<br /><br /></td></tr></table></body></html>";
                        msgHtml = msgHtml.Replace("\r\n", "<br />");

                        Mail.AddContentToEmail(ref mm, detail, htmlEnabled ? msgHtml : string.Empty, embeddedAttachments, null);
                    }

                    // mm is passed by ref to both composers, so the recipient count is checked
                    // again before queueing.
                    if (mm.To.Count > 0)
                    {
                        API.Common.Email.Queue(mm, API.Common.Email.MailQueuePriority.Normal);
                    }
                }
            }
        }

        /// <summary>
        /// Passes alert nAlertId to Mail.SendAlert once authentication, the version check and the
        /// SMTP check pass.
        /// </summary>
        [WebMethod]
        public void SendNonSummaryAlert(int nAlertId)
        {
            AuthenticateRequest();

            Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

            if (Mail.GetSmtpClient() == null) { return; } //email is disabled in server settings or SMTP server is not ready yet, mail cannot be sent

            Mail.SendAlert(nAlertId);
        }

        /// <summary>
        /// Runs Mail.SendCheckSettingsAlert behind the same authentication, version and SMTP guards
        /// as the other alert methods.
        /// </summary>
        [WebMethod]
        public void SendCheckSettingsAlert()
        {
            AuthenticateRequest();

            Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

            if (Mail.GetSmtpClient() == null) { return; } //email is disabled in server settings or SMTP server is not ready yet, mail cannot be sent

            Mail.SendCheckSettingsAlert();
        }

        /// <summary>
        /// Sends summary alert nAlertId and then records in the rule when the summary was last
        /// sent. The timestamp is written only when sending returns without throwing, and not at
        /// all when mail is disabled.
        /// </summary>
        [WebMethod]
        public void SendSummaryAlert(int nAlertId)
        {
            AuthenticateRequest();

            Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

            if (Mail.GetSmtpClient() == null) { return; } //email is disabled in server settings or SMTP server is not ready yet, mail cannot be sent

            Mail.SendSummaryAlert(nAlertId);

            // The scope is opened only after the mail call. The timestamp written is
            // dbo.fnTodayHour applied to the rule's fSummarySendHour, not the current time.
            using (var connectionScope = Mimerex.Context.MimerexContext.GetConnectionScope())
            {
                var cmdUpdateLastSent = new SqlCommand(@"
                    UPDATE tSlaAlertRule 
                    SET dSummaryLastSent=dbo.fnTodayHour(fSummarySendHour) 
                    WHERE id=@id", connectionScope.LegacyConnection, connectionScope.LegacyTransaction);
                cmdUpdateLastSent.Parameters.Add("@id", SqlDbType.Int).Value = nAlertId;
                cmdUpdateLastSent.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// For one SLA alert rule, finds the matching tickets and records an in-app alert for each
        /// one. The rule's role and expiry columns choose which alert view is queried. If the rule
        /// is missing, or its role maps to no inactivity view, the method returns without writing
        /// anything.
        /// </summary>
        [WebMethod]
        public void DisplayTicketAlert(int rule)
        {
            AuthenticateRequest();

            Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

            using (var connectionScope = Mimerex.Context.MimerexContext.GetConnectionScope())
            {
                // A missing rule id ends the method with nothing written.
                SqlCommand cmd = new SqlCommand("SELECT * FROM tSlaAlertRule WHERE id=@id", connectionScope.LegacyConnection, connectionScope.LegacyTransaction);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = rule;
                Global.HdRole hdRole;
                double? FirstReactionExpireHours, fDeadlineExpireHours, InternalTargetExpireHours;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        return;
                    }
                    // A NULL role id becomes 0 before the cast to HdRole.
                    hdRole = (Global.HdRole)((dr["liInactiveRoleStringId"] as int?) ?? 0);
                    // The "as double?" casts give null for DBNull. A null expiry column means the
                    // rule does not use that target.
                    FirstReactionExpireHours = dr["FirstReactionExpireHours"] as double?;
                    fDeadlineExpireHours = dr["fDeadlineExpireHours"] as double?;
                    InternalTargetExpireHours = dr["InternalTargetExpireHours"] as double?;
                }

                int alertType = 0;

                var dtPotentialAlerts = new DataTable();

                string cmdSelectString = string.Empty;
                // For solver rules the alert type is chosen from the null pattern. No deadline and
                // no first reaction gives InternalTarget. Otherwise, no internal target and no
                // first reaction gives Deadline. Anything else gives FirstReaction. Example: only
                // a deadline set gives Deadline, and a deadline plus a first reaction gives
                // FirstReaction.
                if (hdRole == Global.HdRole.Solver)
                {
                    if (!fDeadlineExpireHours.HasValue && !FirstReactionExpireHours.HasValue)
                    {
                        alertType = (int)TicketAlertType.InternalTarget;
                        cmdSelectString = @"
                    SELECT DISTINCT it.liHdTicketId, ar.TicketAlertSeverityId, ar.InternalTargetExpireHours as ExpHours
                    FROM vSlaAlertInternalTarget it
                        JOIN tSlaAlertRule ar ON ar.id=it.iSlaAlertRuleId
                    WHERE iSlaAlertRuleId=@ruleId";
                    }
                    else
                    {
                        if (!InternalTargetExpireHours.HasValue && !FirstReactionExpireHours.HasValue)
                        {
                            alertType = (int)TicketAlertType.Deadline;
                            cmdSelectString = @"
                    SELECT DISTINCT ds.liHdTicketId, ar.TicketAlertSeverityId, ar.fDeadlineExpireHours as ExpHours
                    FROM vSlaAlertDeadline ds
                        JOIN tSlaAlertRule ar ON ar.id=ds.iSlaAlertRuleId
                    WHERE iSlaAlertRuleId=@ruleId";
                        }
                        else
                        {
                            alertType = (int)TicketAlertType.FirstReaction;
                            cmdSelectString = @"
                    SELECT DISTINCT fr.liHdTicketId, ar.TicketAlertSeverityId, ar.FirstReactionExpireHours as ExpHours
                    FROM vSlaAlertFirstReaction fr
                        JOIN tSlaAlertRule ar ON ar.id=fr.iSlaAlertRuleId          
                    WHERE iSlaAlertRuleId=@ruleId";
                        }
                    }
                }
                else
                {
                    // Other roles use an inactivity view whose name suffix comes from
                    // GetSlaInactiveViewRoleString and is inserted into the SQL text. Its query
                    // selects no ExpHours column, and alertType stays 0.
                    var viewName = (Helpdesk.Mail.GetSlaInactiveViewRoleString(hdRole));
                    if (viewName == "")
                    {
                        return;
                    }
                    else
                    {
                        alertType = 0;
                        cmdSelectString = $@"
                    SELECT DISTINCT ia.liHdTicketId, ar.TicketAlertSeverityId
                    FROM vSlaAlertInactive{viewName} ia
                        JOIN tSlaAlertRule ar ON ar.id=ia.liSlaAlertRuleId
                    WHERE liSlaAlertRuleId=@ruleId";
                    }
                }


                // Stops when no branch produced a query text.
                if (string.IsNullOrEmpty(cmdSelectString))
                {
                    return;
                }

                //Bug 118379: SLA rule with many tickets makes timeouted query creating Alerts (expects to be still processed in a different webservice call) 
                connectionScope.BeginTransaction(IsolationLevel.ReadUncommitted);
                connectionScope.CommitTransaction(); //simply ending ReadUncommitted transaction, to proceed with ReadCommitted transaction
                using (var cmdSelect = new SqlCommand(cmdSelectString, connectionScope.LegacyConnection, connectionScope.LegacyTransaction))
                {
                    cmdSelect.Parameters.AddWithValue("@ruleId", rule);
                    cmdSelect.Parameters.AddWithValue("@AlertType", alertType);
                    // The candidate query may run up to 300 seconds before SqlClient times it out.
                    cmdSelect.CommandTimeout = 300;
                    using (var daPotentialAlerts = new SqlDataAdapter(cmdSelect))
                    {
                        daPotentialAlerts.Fill(dtPotentialAlerts);
                    }
                }
                connectionScope.BeginTransaction(IsolationLevel.ReadCommitted); //restore transaction
                connectionScope.CommitTransaction(); //simply ending transaction
                // No matching tickets means no alerts to record.
                if (dtPotentialAlerts.Rows.Count == 0)
                {
                    return;
                }

                double? ExceededBy;
                foreach (DataRow drPotentialAlert in dtPotentialAlerts.Rows)
                {
                    // The short-circuit matters, because inactivity alerts (type 0) have no
                    // ExpHours column to read. A positive value is rounded to two decimals, for
                    // example 1.2345 becomes 1.23. Zero or negative values, and type 0, store
                    // NULL.
                    if ((alertType != 0) && ((double)drPotentialAlert["ExpHours"] > 0))
                    {
                        ExceededBy = Math.Round((double)drPotentialAlert["ExpHours"],2);
                    }
                    else
                    {
                        ExceededBy = null;
                    }
                    // The batch inserts only when no alert with the same type, ticket, severity
                    // and Param1 exists, with NULL matching NULL, so running the rule again
                    // creates no duplicates. A new alert also runs spUpdateTicketAlert and, for
                    // rules with SendByEmail = 0, writes a tSlaAlert row.
                    using (cmd = new SqlCommand(@"
                            IF NOT EXISTS (select 1 from TicketAlert where TicketAlertTypeId = @AlertType and TicketId = @TicketId and SeverityId = @SeverityId and ((@Param1 is null and Param1 is null) or (@Param1 is not null and Param1 = @Param1)))
                            BEGIN
                                INSERT INTO TicketAlert (TicketId, SeverityId, Raised, TicketAlertTypeId, Param1)
                                VALUES (@TicketId, @SeverityId, GETUTCDATE(), @AlertType, @Param1);

                                EXEC spUpdateTicketAlert @TicketId;

                                INSERT INTO tSlaAlert (liHdTicketId, liSlaAlertRuleId, dHdTicketDeadline, InternalTargetDeadline, FirstReactionDeadline, dSent, sTo, sError)
                                SELECT @TicketId, @rule, CASE WHEN @deadline=1 THEN dHdTicketDeadline ELSE NULL END, CASE WHEN @internalTarget=1 THEN InternalTargetDeadline ELSE NULL END,CASE WHEN @firstReaction=1 THEN NextActionDeadline ELSE NULL END AS FirstReactionDeadline,GETUTCDATE(),@to,@err
                                FROM tHdTicket 
                                LEFT JOIN tSlaAlertRule ar ON ar.id=@rule WHERE iHdTicketId=@TicketId AND ar.SendByEmail=0;
                            END;", connectionScope.LegacyConnection, connectionScope.LegacyTransaction))
                    {
                        cmd.Parameters.Add("@TicketId", SqlDbType.Int).Value = (int)drPotentialAlert["liHdTicketId"];
                        cmd.Parameters.Add("@SeverityId", SqlDbType.Int).Value = (int)drPotentialAlert["TicketAlertSeverityId"];
                        cmd.Parameters.Add("@AlertType", SqlDbType.Int).Value = alertType;
                        if (!ExceededBy.HasValue)
                        {
                            cmd.Parameters.Add("@Param1", SqlDbType.Float).Value = DBNull.Value;
                        }
                        else
                        {
                            cmd.Parameters.Add("@Param1", SqlDbType.Float).Value = ExceededBy;
                        }
                        cmd.Parameters.Add("@rule", SqlDbType.Int).Value = rule;
                        // Exactly one of these bits is set for a typed alert, and it decides which
                        // ticket deadline column is copied into tSlaAlert. For type 0 all three
                        // are false and all three columns stay NULL.
                        cmd.Parameters.Add("@deadline", SqlDbType.Bit).Value = alertType == (int)TicketAlertType.Deadline;
                        cmd.Parameters.Add("@internalTarget", SqlDbType.Bit).Value = alertType == (int)TicketAlertType.InternalTarget;
                        cmd.Parameters.Add("@firstReaction", SqlDbType.Bit).Value = alertType == (int)TicketAlertType.FirstReaction;
                        // The tSlaAlert row is recorded with an empty recipient list and no error,
                        // since this path sends no mail.
                        cmd.Parameters.Add("@to", SqlDbType.NVarChar, 1024).Value = string.Empty;
                        cmd.Parameters.Add("@err", SqlDbType.NVarChar).Value = DBNull.Value;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the web application URL configured in DbProperty.
        /// </summary>
        [WebMethod]
        public string GetServiceDeskPortalUrl()
        {
            AuthenticateRequest();

            Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

            return API.Common.DbProperty.WebAppUrl;
        }

        /// <summary>
        /// A known caller without read rights on the ticket gets false, the same answer as for a
        /// missing ticket. The rights check is skipped when no calling person is resolved.
        /// </summary>
        [WebMethod]
        public bool IsExistingTicket(int ticketId)
        {
            AuthenticateRequest();

            int? iPersonId = GetCallingPersonId();
            if (iPersonId != null)
            {
                ApiUtils.SetCurrentUser(iPersonId);
                if (!Mimerex.API.Common.PersonRights.CanReadTicket(iPersonId.GetValueOrDefault(), ticketId))
                {
                    return false;
                }
            }

            Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

            bool result = false;

            using (var connectionScope = Mimerex.Context.MimerexContext.GetConnectionScope())
            {
                result = HdTicket.IsExistingTicket(connectionScope.LegacyConnection, connectionScope.LegacyTransaction, ticketId);
            }

            return result;
        }

        /// <summary>
        /// Delegates the message-tag search to HdTicket.FindTicket and returns its id as is.
        /// </summary>
        [WebMethod]
        public int GetTicketByMessageTag(string text)
        {
            AuthenticateRequest();

            Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

            int result = 0;

            using (var connectionScope = Mimerex.Context.MimerexContext.GetConnectionScope())
            {
                result = Mimerex.Hd.HdTicket.FindTicket(text, connectionScope.LegacyConnection, connectionScope.LegacyTransaction);
            }

            return result;
        }

        [WebMethod]
        public string GetWebServiceVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
        }

        /// <summary>
        /// Looks up a person id by name and email through Global.Person.FindPersonId inside a
        /// connection scope.
        /// </summary>
        [WebMethod]
        public int FindPerson(string name, string email)
        {
            AuthenticateRequest();

            Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

            using (var connectionScope = Mimerex.Context.MimerexContext.GetConnectionScope())
            {
                return Global.Person.FindPersonId(connectionScope.LegacyConnection, connectionScope.LegacyTransaction, name, email);
            }
        }

        /// <summary>
        /// Resolves the ticket with message as its final description. A known caller must hold the
        /// Solver or Operator role on the ticket, and a refusal is thrown before the try block, so
        /// it is not rewrapped. Failures during the resolve itself are wrapped in
        /// WsApiOperationException.
        /// </summary>
        [WebMethod]
        public void ResolveTicket(int ticketId, string message)
        {
            AuthenticateRequest();

            int? iPersonId = GetCallingPersonId();
            if (iPersonId != null)
            {
                ApiUtils.SetCurrentUser(iPersonId);

                API.Common.PersonRights.TicketRoles allowedResolveRoles = API.Common.PersonRights.TicketRoles.Solver | API.Common.PersonRights.TicketRoles.Operator;
                if (!API.Common.PersonRights.HaveTicketRole(iPersonId.Value, ticketId, null, allowedResolveRoles))
                {
                    throw new Exceptions.WsApiOperationException(@"User does not have permission to resolve the request.");
                }
            }

            try
            {
                Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();

                if (!iPersonId.HasValue)
                {
                    // With no calling person, the resolve is done as the system person.
                    iPersonId = API.Common.Person.GetSystem().iPersonId;
                }

                ApiUtils.SetCurrentUser(iPersonId);

                Mimerex.API.Common.Model.HtmlTextModel finalDescription = new API.Common.Model.HtmlTextModel(message, null);
                // The ResolveFlags value tells Ticket.Resolve to also add a solver resolve comment
                // act.
                Mimerex.API.SD.Ticket.Resolve(ticketId, iPersonId.Value, finalDescription, null, null, Mimerex.API.SD.Ticket.ResolveFlags.AddActCommentSolverResolve);
            }
            catch (Exception e)
            {
                throw new Exceptions.WsApiOperationException(@"Exception during ResolveTicket", e);
            }
        }

        /// <summary>
        /// Returns one column of one record from a fixed set of tables. A known caller first needs
        /// per-table rights, then column block lists are applied to tHdSection and tPerson. Every
        /// exception inside the try, including the forbidden-column and unknown-table ones, is
        /// rewrapped as "Exception during ReadColumn".
        /// </summary>
        [WebMethod]
        public string ReadColumn(int recordId, string table, string column)
        {
            AuthenticateRequest();

            int? iPersonId = GetCallingPersonId();
            if (iPersonId != null)
            {
                ApiUtils.SetCurrentUser(iPersonId);

                switch (table)
                {
                    case ("tHdTicket"):
                    case ("tHdTicketCust"):
                    case ("TicketForeignKeyInfo"):
                        // For ticket tables, recordId is treated as a ticket id.
                        if (!API.Common.PersonRights.CanReadTicket(iPersonId.GetValueOrDefault(), recordId))
                        {
                            throw new Exceptions.WsApiOperationException(@"User does not have permission to read the request column.");
                        }
                        break;
                    case ("tHdSection"):
                        API.Common.PersonRights.TicketRoles allowedReadSectionRoles = API.Common.PersonRights.TicketRoles.Solver | API.Common.PersonRights.TicketRoles.Operator | API.Common.PersonRights.TicketRoles.BusinessOwner | API.Common.PersonRights.TicketRoles.Executant;
                        // For tHdSection, recordId is passed as the section id and no ticket is
                        // given, so a role in that section is enough.
                        if (!API.Common.PersonRights.HaveTicketRole(iPersonId.Value, null, recordId, allowedReadSectionRoles))
                        {
                            throw new Exceptions.WsApiOperationException(@"User does not have permission to read the section column.");
                        }
                        break;
                    case ("tPerson"):
                    case ("tPersonCust"):
                    case ("PersonForeignKeyInfo"):
                        // Person and role data need the AdministrationSettings global role.
                        if (!API.Common.PersonRights.HaveGlobalRole(iPersonId.Value, RoleBehavior.BehaviorId.AdministrationSettings))
                        {
                            throw new Exceptions.WsApiOperationException(@"User does not have permission to read the person column.");
                        }
                        break;
                    case ("tRole"):
                        if (!API.Common.PersonRights.HaveGlobalRole(iPersonId.Value, RoleBehavior.BehaviorId.AdministrationSettings))
                        {
                            throw new Exceptions.WsApiOperationException(@"User does not have permission to read the role column.");
                        }
                        break;
                    default:
                        throw new Exceptions.WsApiOperationException(@"Unrecognized or forbidden table.");
                }
            }
            
            try
            {
                using (var connectionScope = Mimerex.Context.MimerexContext.GetConnectionScope())
                {
                    switch (table)
                    {
                        case ("tHdSection"):
                            // Mailbox login, password and IMAP SSL columns are refused. Example:
                            // asking tHdSection for sHdSectionMailboxPassword throws here and
                            // reaches the caller wrapped.
                            if (new List<string> { "sHdSectionMailboxLogin", "sHdSectionMailboxPassword", "bHdSectionImapSsl" }.Contains(column))
                            {
                                throw new InvalidOperationException("Forbidden column.");
                            }
                            break;
                        case ("tPerson"):
                            if (new List<string> { "sPersonPswd", "PersonPortrait", "PersonPortraitHash", "WebAppLoginGUID" }.Contains(column))
                            {
                                throw new InvalidOperationException("Forbidden column.");
                            }
                            break;
                        case ("tHdTicket"):
                        case ("tHdTicketCust"):
                        case ("TicketForeignKeyInfo"):
                        case ("tPersonCust"):
                        case ("PersonForeignKeyInfo"):
                        case ("tRole"):
                            // These tables have no column block list and are read at once.
                            return Mimerex.API.Common.Database.ReadColumn(recordId, table, column);
                        default:
                            throw new Exceptions.WsApiOperationException(@"Unrecognized or forbidden table.");
                    }
                    // Reached only by tHdSection and tPerson after their block lists are passed.
                    return Mimerex.API.Common.Database.ReadColumn(recordId, table, column);
                }
            }
            catch (Exception e)
            {
                throw new Exceptions.WsApiOperationException(@"Exception during ReadColumn", e);
            }
        }
    }
}
