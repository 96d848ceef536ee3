/*
 * Sends helpdesk approval email notifications through SOAP web methods for an accepted, rejected,
 * expired or canceled approval and for a new approval step, plus helpers for locale, culture,
 * ticket links and the caller's identity. Each notify method follows the same order: authenticate
 * the request, open a connection scope, check the database version, return early when there is no
 * SMTP client, then load the recipient rows. For each row it sets the thread UI culture to that
 * person's locale and builds a plain-text body and an HTML body. Messages are collected in a
 * dictionary keyed by recipient address, so the first row for an address decides that message. The
 * dictionary goes to SendEmails once, while the scope is still open.
 */
extern alias PortalLibs;
extern alias Mimerex_Global;
extern alias Mimerex_Global_Config;
extern alias Mimerex_Hd_HdGlobal;
extern alias Mimerex_Hd_Template;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Principal;
using System.Web;
using System.Web.Services;
using Mimerex_Global::Mimerex.Global.Connection;
using Mimerex_Hd_HdGlobal;
using Mimerex_Hd_HdGlobal::Mimerex.Hd;
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.Helpdesk.Infrastructure;
using Mimerex_Global::Mimerex.Global;
using Mimerex.Helpdesk.AAD;
using Mimerex.API.Common.Model;
using static Resources.GlobalResource;

namespace Mimerex.Helpdesk
{
    [WebService(Namespace = "http://www.vendor.example/webservices")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public partial class HelpdeskWebService : System.Web.Services.WebService, API.ExternService.WebService.ISDWebService
    {
        #region Helper methods

        /// <summary>
        /// Returns localeId unchanged when one is given, for example LangIndex(7) returns 7 without
        /// reading HttpContext. Otherwise it asks the locale helper to choose between the
        /// App_GlobalResources folder under the application's physical path and the database
        /// locale.
        /// </summary>
        internal static int LangIndex(int? localeId = null)
        {
            if (localeId != null)
                return localeId.Value;

            // This fallback path reads HttpContext.Current.Request, so it needs a live HTTP
            // request; the notify methods call it once, before their recipient loops.
            return PortalLibs::Mimerex.PortalLibs.Locale.LocaleWithFallback(
                System.IO.Path.Combine(HttpContext.Current.Request.PhysicalApplicationPath, "App_GlobalResources"),
                PortalLibs::Mimerex.PortalLibs.Locale.DatabaseLocale(ConnectionStringHelper.ConnectionString));
        }

        /// <summary>
        /// Chooses lcid, or defaultLanguageId when lcid is null, and falls back to the invariant
        /// culture's LCID when the result is zero or negative. For example, lcid null with a
        /// default of 0 gives the invariant LCID. It returns the id it applied.
        /// </summary>
        internal static int SetCulture(int? lcid, int defaultLanguageId)
        {
            var localeId = lcid ?? defaultLanguageId;
            if (localeId <= 0)
                localeId = System.Globalization.CultureInfo.InvariantCulture.LCID;

            // This changes the UI culture of the current thread only, so the statically imported
            // resource strings read afterwards in the same loop iteration can follow the
            // recipient's language. GetCultureInfo throws CultureNotFoundException for a positive
            // id the platform does not know.
            System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(localeId);

            return localeId;
        }

        /// <summary>
        /// Builds the "more details" link text from a resource format string, with a trailing
        /// space; callers append the result directly to plain-text bodies.
        /// </summary>
        internal static string GetTicketUrl(int ticketId)
        {
            var webAppUrl = API.Common.DbProperty.WebAppUrl;
            // pokud je webappurl prazdny, tak link by byl taky prazdny
            if (webAppUrl == null)
                return null;

            // The web application URL is format argument 0 and the ticket id is argument 1. A null
            // result, returned above, adds nothing when callers concatenate it. An empty but
            // non-null URL still produces text.
            return string.Format(ForMoreDetailsSeeColonBrParamHdTicketAspxParam + " ", webAppUrl, ticketId);
        }

        /// <summary>
        /// Fetches the current approval-step message for one approver inside its own connection
        /// scope, then returns it as HTML or stripped to plain text. The scope is disposed before
        /// stripping, so StripHtml runs without a connection.
        /// </summary>
        internal static string GetMessageForApprover(int approvalItemId, int personId, bool html)
        {
            string message;

            using (var scope = MimerexContext.GetConnectionScope())
            {
                message = Mimerex_Hd_HdGlobal::Mimerex.Hd.Approval.GetActualMessageForApproverForApprovalStep(scope.LegacyConnection, scope.LegacyTransaction, approvalItemId, personId, true, false);
            }

            if (html)
                return message;

            return StringLib.StripHtml(message);
        }

        /// <summary>
        /// Collects, in order of appearance, the digits of each data-act-id attribute. Duplicates
        /// are kept and a message without matches gives an empty list. For example, '&lt;div
        /// data-act-id="12"&gt;&lt;div data-act-id="7"&gt;' gives [12, 7].
        /// </summary>
        internal static List<int> GetDataActIdsFromMessage(string message)
        {
            var ret = new List<int>();

            // Matches only when data-act-id immediately follows "<div " and uses double quotes. A
            // digit run too large for int makes int.Parse throw OverflowException.
            var r = new System.Text.RegularExpressions.Regex(@"<div data-act-id=""([0-9]+)""");
            var ms = r.Matches(message);
            foreach (System.Text.RegularExpressions.Match m in ms)
            {
                ret.Add(int.Parse(m.Groups[1].Value));
            }

            return ret;
        }
        #endregion

        /// <summary>
        /// Sets the API's current user to the calling person before requesting the state-change
        /// template, so the template call runs as that caller. The caller is null when
        /// GetCallingPersonId treats the call as unpersoned.
        /// </summary>
        internal string GetNotificationForRequesterOnTicketStateChange(int ticketId, int stateId, int localeId, bool html, bool isAfterApproval, int? commentActId)
        {
            ApiUtils.SetCurrentUser(GetCallingPersonId());
            return API.SD.Ticket.GetChangeStateTemplate(ticketId, stateId, localeId, html, null, isAfterApproval, commentActId);
        }

        /// <summary>
        /// Returns ID of person that called webservice method.
        /// </summary>
        /// <returns>null, if it should be unpersoned caller. Id of caller in other case.</returns>
        /// <remarks>If PermissionCheck in wsSD_settings is disabled then it returns null.</remarks>
        private int? GetCallingPersonId()
        {
            // The checks run in a fixed order: secret key, then anonymous user, then service
            // account, then the permission setting, then custom extension, then AAD, then Windows
            // login lookup. Any unexpected exception comes out wrapped in WsApiOperationException.
            try
            {
                // With secret-key authentication the person id comes only from the configured
                // PersonId string. A null or non-numeric value is rethrown as
                // WsApiOperationException with the parse error inside.
                if (SecretKeyAuthentication.Enabled)
                {
                    try
                    {
                        //pokud jsou overeny parametry segretKeyAuthentication spusteni ws metody vrati indentifikator uzivatele ze systemu
                        return int.Parse(SecretKeyAuthentication.PersonId);
                    }
                    catch (Exception ex)
                    {
                        throw new Exceptions.WsApiOperationException("SecretKeyAuthentication: Invalid PersonId", ex);
                    }

                }
                else
                {

                    // The anonymous identity is compared by both authentication type and name.
                    // When AAD is enabled this comparison is skipped and the flow continues to the
                    // checks below.
                    WindowsIdentity AnonymousIdentity = WindowsIdentity.GetAnonymous();

                    // Not logged user
                    if (!AADConfig.AADAuthEnabled &&
                        User.Identity.AuthenticationType == AnonymousIdentity.AuthenticationType &&
                        User.Identity.Name == AnonymousIdentity.Name)
                        return null;

                    // Web service called by system account (not logged user)
                    if (User.Identity.Name == WindowsIdentity.GetCurrent().Name)
                        return null;

                    // Check permission in wsSD_settings
                    if (!API.Common.DbProperty.SD_WebService_EnablePermissionCheck)
                        return null;

                    // Calls recognised as coming from a custom extension or the system person are
                    // treated as unpersoned, like calls made by the service account.
                    if (IsCalledFromCustomExtension())
                        return null;

                    if (AADConfig.AADAuthEnabled)
                    {
                        // Reads the person id stored in the request items. If the item is missing,
                        // unboxing null to int throws NullReferenceException, which the outer
                        // catch wraps.
                        return (int)HttpContext.Current.Items["personId"];
                    }


                    // Check login, personId is retrieved by AuthorizeUser.
                    using (IConnectionScope scope = MimerexContext.GetConnectionScope())
                    {
                        // Maps the Windows login name to a person id, and 0 means no match; the
                        // second output of AuthorizeUser is discarded.
                        int personId = PortalLibs::Mimerex.PortalLibs.WebPerson.AuthorizeUser(scope.LegacyConnection, scope.LegacyTransaction, User.Identity.Name, out bool _);
                        if (personId == 0)
                            throw new Exceptions.WsApiOperationException("Unauthorized access to Service Desk Web Service – user not found.");

                        return personId;
                    }
                }
            }
            catch (Exceptions.WsApiOperationException)
            {
                // Rethrowing as is keeps exceptions already of this type from being wrapped a
                // second time by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                throw new Exceptions.WsApiOperationException("Exception during GetCallingPersonId.", ex);
            }
        }

        /// <summary>
        /// Returns true for the custom-apps identity when AAD is off. Otherwise it returns true
        /// only when the request items hold an int personId equal to the system person's id. A
        /// missing or non-int item reads as null and gives false.
        /// </summary>
        public bool IsCalledFromCustomExtension()
        {
            // call from the custom apps identity when AAD is not activated
            if (!AADConfig.AADAuthEnabled && User.Identity.Name == CustomAppsClientHelper.CaWsIdentity)
                return true;

            // Check call from SD WebClient
            int? thisPersonId = HttpContext.Current.Items["personId"] as int?;
            // The system person is looked up again on every call; nothing is cached here.
            int systemPersonId = API.Common.Person.GetSystem().iPersonId;
            return thisPersonId == systemPersonId && thisPersonId != null;
        }

        /// <summary>
        /// Nastavi autentifikaci pro provedeni webove sluzby pro SD
        /// 
        /// 1) autentifikace pomoci secret key
        /// 2) autentifikace pomoci AAD tokenu
        /// </summary>
        private void AuthenticateRequest()
        {
            // Secret-key authentication runs before the AAD step, and both run on every call. Each
            // web method below calls this before opening its connection scope.
            SecretKeyAuthentication.AuthenticateRequest();
            AzureADHelper.AuthenticateRequestWithAAD();
        }

        #region HdTicketApproval notification
        /// <summary>
        /// Notifies each valid solver or operator address that the approval item was accepted. A
        /// missing approval item or a missing SMTP client ends the call without sending and without
        /// an error.
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketAccepted(int ticketApprovalItemId)
        {
            AuthenticateRequest();
            using (MimerexContext.GetConnectionScope())
            {
                // The version check runs before any data is read. A null SMTP client means
                // notifications are switched off, so the method returns quietly.
                Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();
                if (Mail.GetSmtpClient() == null)
                    return;

                bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

                System.Data.DataRow approvalRow = Approval.GetApprovalItem(ticketApprovalItemId);
                if (approvalRow == null)
                    return;

                // Casting to int assumes TicketId is a non-null integer column; any other value
                // throws InvalidCastException.
                int iHdTicketId = (int)approvalRow["TicketId"];
                // The filter "1 = 1" adds no restriction; recipients are chosen by the act id
                // taken from the ticket.
                System.Data.DataTable tbAuthorities = TableDatasetRow.GetTicketSolverOrOperatorsTable(
                    "1 = 1", GetArbitraryActIdFromTicket(iHdTicketId));

                // DBNull.ToString() gives an empty string, so an item without notes skips the
                // comment section below.
                string sNote = approvalRow["Notes"].ToString();
                System.Data.DataRow lastUserAct = TableDatasetRow.GetLastUserActRow(iHdTicketId);
                System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage> mailMessages = new System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage>();
                Rebex.Mime.Headers.MailAddress address;

                // approval documents
                System.Data.DataSet approvalDocuments = new System.Data.DataSet();
                // Documents are loaded once and attached to every message built in the loop.
                TableDatasetRow.ApprovalAcceptedOrRejectedDocuments_DataSetFill(ref approvalDocuments, "Document", ticketApprovalItemId);
                // Resolved once, before the loop, so each row can fall back to it when the person
                // has no locale.
                var defaultLanguageId = LangIndex(null);
                foreach (System.Data.DataRow row in tbAuthorities.Rows)
                {
                    // The 'as int?' cast turns DBNull into null, which selects defaultLanguageId
                    // inside SetCulture.
                    SetCulture(row["iPersonLocaleId"] as int?, defaultLanguageId);

                    Rebex.Mail.MailMessage mailMessage = new Rebex.Mail.MailMessage();

                    // When the section email is invalid, From stays unset on this message.
                    if ((address = Mail.TryMailAddress(row["sHdSectionEmail"].ToString())) != null)
                        mailMessage.From = address;

                    // Rows with an invalid address, or an address that already has a message, are
                    // skipped. In that case the message created above is dropped, and the first
                    // row for an address decides its culture and ticket table.
                    if ((address = Mail.TryMailAddress(row["sPersonEmail"].ToString(), row["sPerson"].ToString())) != null && !mailMessages.ContainsKey(address.Address))
                    {
                        mailMessage.To.Add(address);
                        mailMessage.Subject = string.Format(ParamParam, row["sHdTicketMessageTag"].ToString(), row["sHdTicket"]) + NotificationHelper.ExtendedSolversOrOperatorsSubject((int)row["iHdTicketId"]);
                        // Remove(n) keeps the first n characters; with a limit of 100, a
                        // 130-character subject keeps characters 0 to 99.
                        mailMessage.Subject = mailMessage.Subject.Length > SUBJECT_MAX_LENGHT ? mailMessage.Subject.Remove(SUBJECT_MAX_LENGHT) : mailMessage.Subject;

                        string plainText;
                        string msgHtml = Mail.GetClearHtmlHead();
                        msgHtml += Mail.GetHtmlFriendly(RequestWasAcceptedDot);

                        plainText = RequestWasAcceptedDot;

                        List<LinkedResourceAttachment> linkedResourceAttachments = new List<LinkedResourceAttachment>();
                        // The plain body gets the Notes text. The HTML body gets NotesHtml, and
                        // its pictures are added to linkedResourceAttachments under the approval
                        // item id.
                        if (sNote != null && sNote.Length > 0)
                        {
                            plainText += string.Format(BrBrCommentColonBrParam + " ", sNote);
                            msgHtml += @"<span class=""title_font"">" + Mail.GetHtmlFriendly(BrBrCommentColonBr) + @"</span>";

                            var notes = approvalRow["NotesHtml"].ToString();

                            msgHtml = Act.insertHtmlIncludingPictures(msgHtml, notes, sNote, ticketApprovalItemId, ref linkedResourceAttachments, true);
                        }

                        plainText += System.Environment.NewLine;
                        plainText += System.Environment.NewLine;

                        // Passing the recipient's person id means the ticket table is built again
                        // for every recipient rather than shared.
                        plainText += TableDatasetRow.GetHdTicketTable(iHdTicketId, TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"]);
                        plainText += GetTicketUrl(iHdTicketId);

                        msgHtml += TableDatasetRow.GetHtmlTicketTable(iHdTicketId, TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"]);

                        // The latest user act is appended to both bodies. For HTML, only its body
                        // content is extracted and inserted, together with its pictures.
                        if (lastUserAct != null)
                        {
                            plainText += System.Environment.NewLine;
                            plainText += Act.GetOriginalMessage(lastUserAct, null, true, true, true);

                            msgHtml += "<br />";
                            var lastActMsgHtml = Act.GetOriginalMessageHtml(lastUserAct, null, true, true, true);
                            lastActMsgHtml = StringLib.ExtractBody(lastActMsgHtml);
                            msgHtml = Act.insertHtmlIncludingPictures(msgHtml, lastActMsgHtml, Act.GetOriginalMessage(lastUserAct, null, true, true, true), (int)lastUserAct["iActId"], ref linkedResourceAttachments, true);
                        }

                        // Closing tags are appended before the CRLF replacement, so the
                        // replacement also covers them.
                        msgHtml += "<br /><br /></td></tr></table></body></html>";
                        // This runs last, so line breaks coming from any inserted content become
                        // <br /> in the HTML body.
                        msgHtml = msgHtml.Replace("\r\n", "<br />");

                        // documents
                        Mail.AddContentToEmail(ref mailMessage, plainText, htmlEnabled ? msgHtml : string.Empty, linkedResourceAttachments, approvalDocuments.Tables["Document"]);

                        // The ContainsKey check above prevents Add from throwing ArgumentException
                        // for a repeated address.
                        mailMessages.Add(address.Address, mailMessage);
                    }
                }

                // All collected messages are sent in one call while the connection scope is still
                // open; an empty dictionary is passed on as well.
                SendEmails(mailMessages);
            }
        }

        /// <summary>
        /// Same recipients, checks and layout as the accepted notification, but it uses the
        /// rejection text.
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketRejected(int ticketApprovalItemId)
        {
            AuthenticateRequest();
            using (MimerexContext.GetConnectionScope())
            {
                Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();
                if (Mail.GetSmtpClient() == null)
                    return;

                bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

                System.Data.DataRow approvalRow = Approval.GetApprovalItem(ticketApprovalItemId);
                if (approvalRow == null)
                    return;

                // Assumes a non-null integer TicketId, as in the accepted notification.
                int iHdTicketId = (int)approvalRow["TicketId"];
                System.Data.DataTable tbAuthorities = TableDatasetRow.GetTicketSolverOrOperatorsTable(
                    "1 = 1", GetArbitraryActIdFromTicket(iHdTicketId));
                string sNote = approvalRow["Notes"].ToString();
                System.Data.DataRow lastUserAct = TableDatasetRow.GetLastUserActRow(iHdTicketId);
                System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage> mailMessages = new System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage>();
                Rebex.Mime.Headers.MailAddress address;

                // approval documents
                System.Data.DataSet approvalDocuments = new System.Data.DataSet();
                // Rejection documents for this approval item are attached to every message.
                TableDatasetRow.ApprovalAcceptedOrRejectedDocuments_DataSetFill(ref approvalDocuments, "Document", ticketApprovalItemId);
                var defaultLanguageId = LangIndex(null);
                foreach (System.Data.DataRow row in tbAuthorities.Rows)
                {
                    SetCulture(row["iPersonLocaleId"] as int?, defaultLanguageId);

                    Rebex.Mail.MailMessage mailMessage = new Rebex.Mail.MailMessage();

                    if ((address = Mail.TryMailAddress(row["sHdSectionEmail"].ToString())) != null)
                        mailMessage.From = address;

                    // The first row for an address wins; later duplicates and invalid addresses
                    // are skipped.
                    if ((address = Mail.TryMailAddress(row["sPersonEmail"].ToString(), row["sPerson"].ToString())) != null && !mailMessages.ContainsKey(address.Address))
                    {
                        mailMessage.To.Add(address);
                        mailMessage.Subject = string.Format(ParamParam, row["sHdTicketMessageTag"].ToString(), row["sHdTicket"]) + NotificationHelper.ExtendedSolversOrOperatorsSubject((int)row["iHdTicketId"]);
                        mailMessage.Subject = mailMessage.Subject.Length > SUBJECT_MAX_LENGHT ? mailMessage.Subject.Remove(SUBJECT_MAX_LENGHT) : mailMessage.Subject;

                        // The plain body starts with the rejection sentence; the note, ticket
                        // table, link and last act follow in that order.
                        var plainText = RequestWasRejectedDot;

                        string msgHtml = Mail.GetClearHtmlHead();
                        msgHtml += Mail.GetHtmlFriendly(RequestWasRejectedDot);

                        List<LinkedResourceAttachment> linkedResourceAttachments = new List<LinkedResourceAttachment>();
                        if (sNote != null && sNote.Length > 0)
                        {
                            plainText += string.Format(BrBrCommentColonBrParam + " ", sNote);
                            msgHtml += @"<span class=""title_font"">" + Mail.GetHtmlFriendly(BrBrCommentColonBr) + @"</span>";

                            var notes = approvalRow["NotesHtml"].ToString();
                            msgHtml = Act.insertHtmlIncludingPictures(msgHtml, notes, sNote, ticketApprovalItemId, ref linkedResourceAttachments, true);
                        }

                        plainText += System.Environment.NewLine;
                        plainText += System.Environment.NewLine;

                        plainText += TableDatasetRow.GetHdTicketTable(iHdTicketId, TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"]);
                        plainText += GetTicketUrl(iHdTicketId);

                        msgHtml += TableDatasetRow.GetHtmlTicketTable(iHdTicketId, TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"]);

                        if (lastUserAct != null)
                        {
                            plainText += System.Environment.NewLine;
                            plainText += Act.GetOriginalMessage(lastUserAct, null, true, true, true);

                            msgHtml += "<br />";
                            var lastActMsgHtml = Act.GetOriginalMessageHtml(lastUserAct, null, true, true, true);
                            lastActMsgHtml = StringLib.ExtractBody(lastActMsgHtml);
                            msgHtml = Act.insertHtmlIncludingPictures(msgHtml, lastActMsgHtml, Act.GetOriginalMessage(lastUserAct, null, true, true, true), (int)lastUserAct["iActId"], ref linkedResourceAttachments, true);
                        }

                        msgHtml += "<br /><br /></td></tr></table></body></html>";
                        msgHtml = msgHtml.Replace("\r\n", "<br />");

                        // documents
                        Mail.AddContentToEmail(ref mailMessage, plainText, htmlEnabled ? msgHtml : string.Empty, linkedResourceAttachments, approvalDocuments.Tables["Document"]);

                        // The key is the address text, which matches the ContainsKey check above.
                        mailMessages.Add(address.Address, mailMessage);
                    }
                }

                // Sends once after the loop, inside the connection scope.
                SendEmails(mailMessages);
            }
        }

        /// <summary>
        /// Notifies solvers or operators that the ticket's approval expired. It takes a ticket id
        /// rather than an approval item, so it has no note and no approval documents.
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketExpired(int ticketId)
        {
            AuthenticateRequest();
            using (MimerexContext.GetConnectionScope())
            {
                Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();
                if (Mail.GetSmtpClient() == null)
                    return;

                bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

                // Recipients are chosen by an act id of the ticket, with no extra filter.
                System.Data.DataTable tbAuthorities = TableDatasetRow.GetTicketSolverOrOperatorsTable("1 = 1", GetArbitraryActIdFromTicket(ticketId));
                System.Data.DataRow lastUserAct = TableDatasetRow.GetLastUserActRow(ticketId);
                System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage> mailMessages = new System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage>();
                Rebex.Mime.Headers.MailAddress address;

                var defaultLanguageId = LangIndex(null);
                foreach (System.Data.DataRow row in tbAuthorities.Rows)
                {
                    SetCulture(row["iPersonLocaleId"] as int?, defaultLanguageId);

                    Rebex.Mail.MailMessage mailMessage = new Rebex.Mail.MailMessage();

                    if ((address = Mail.TryMailAddress(row["sHdSectionEmail"].ToString())) != null)
                        mailMessage.From = address;

                    if ((address = Mail.TryMailAddress(row["sPersonEmail"].ToString(), row["sPerson"].ToString())) != null && !mailMessages.ContainsKey(address.Address))
                    {
                        mailMessage.To.Add(address);
                        mailMessage.Subject = string.Format(ParamParam, row["sHdTicketMessageTag"].ToString(), row["sHdTicket"]) + NotificationHelper.ExtendedSolversOrOperatorsSubject((int)row["iHdTicketId"]);
                        mailMessage.Subject = mailMessage.Subject.Length > SUBJECT_MAX_LENGHT ? mailMessage.Subject.Remove(SUBJECT_MAX_LENGHT) : mailMessage.Subject;

                        string msgHtml = Mail.GetClearHtmlHead();
                        msgHtml += Mail.GetHtmlFriendly(ApprovalOfRequestExpiredDot);

                        // The plain body is the expiry sentence, then two blank lines, the ticket
                        // table and the link.
                        string msgPlain = ApprovalOfRequestExpiredDot;

                        msgPlain += System.Environment.NewLine;
                        msgPlain += System.Environment.NewLine;

                        msgPlain += TableDatasetRow.GetHdTicketTable(ticketId, TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"]);
                        msgPlain += GetTicketUrl(ticketId);

                        msgHtml += TableDatasetRow.GetHtmlTicketTable(ticketId, TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"]);

                        List<LinkedResourceAttachment> linkedResourceAttachments = new List<LinkedResourceAttachment>();
                        if (lastUserAct != null)
                        {
                            msgPlain += System.Environment.NewLine;
                            msgPlain += Act.GetOriginalMessage(lastUserAct, null, true, true, true);

                            msgHtml += "<br />";
                            var lastActMsgHtml = Act.GetOriginalMessageHtml(lastUserAct, null, true, true, true);
                            lastActMsgHtml = StringLib.ExtractBody(lastActMsgHtml);
                            msgHtml = Act.insertHtmlIncludingPictures(msgHtml, lastActMsgHtml, Act.GetOriginalMessage(lastUserAct, null, true, true, true), (int)lastUserAct["iActId"], ref linkedResourceAttachments, true);
                        }

                        msgHtml += "<br /><br /></td></tr></table></body></html>";
                        msgHtml = msgHtml.Replace("\r\n", "<br />");

                        // No documents table is passed here, unlike the accepted and rejected
                        // notifications.
                        Mail.AddContentToEmail(ref mailMessage, msgPlain, htmlEnabled ? msgHtml : string.Empty, linkedResourceAttachments);
                        mailMessages.Add(address.Address, mailMessage);
                    }
                }

                // Sends all collected messages once after the loop.
                SendEmails(mailMessages);
            }
        }

        /// <summary>
        /// Same flow as the expired notification, but with the canceled-approval text; it has no
        /// note and no documents.
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketApprovalCanceled(int ticketId)
        {
            AuthenticateRequest();
            using (MimerexContext.GetConnectionScope())
            {
                Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();
                if (Mail.GetSmtpClient() == null)
                    return;

                bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

                // Recipients come from the ticket's solvers or operators, not from the approvers.
                System.Data.DataTable tbAuthorities = TableDatasetRow.GetTicketSolverOrOperatorsTable("1 = 1", GetArbitraryActIdFromTicket(ticketId));
                System.Data.DataRow lastUserAct = TableDatasetRow.GetLastUserActRow(ticketId);
                System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage> mailMessages = new System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage>();
                Rebex.Mime.Headers.MailAddress address;

                var defaultLanguageId = LangIndex(null);
                foreach (System.Data.DataRow row in tbAuthorities.Rows)
                {
                    SetCulture(row["iPersonLocaleId"] as int?, defaultLanguageId);

                    Rebex.Mail.MailMessage mailMessage = new Rebex.Mail.MailMessage();

                    if ((address = Mail.TryMailAddress(row["sHdSectionEmail"].ToString())) != null)
                        mailMessage.From = address;

                    if ((address = Mail.TryMailAddress(row["sPersonEmail"].ToString(), row["sPerson"].ToString())) != null && !mailMessages.ContainsKey(address.Address))
                    {
                        mailMessage.To.Add(address);
                        mailMessage.Subject = string.Format(ParamParam, row["sHdTicketMessageTag"].ToString(), row["sHdTicket"]) + NotificationHelper.ExtendedSolversOrOperatorsSubject((int)row["iHdTicketId"]);
                        mailMessage.Subject = mailMessage.Subject.Length > SUBJECT_MAX_LENGHT ? mailMessage.Subject.Remove(SUBJECT_MAX_LENGHT) : mailMessage.Subject;

                        string msgHtml = Mail.GetClearHtmlHead();
                        msgHtml += Mail.GetHtmlFriendly(ApprovalOfRequestWasCanceledDot);

                        string msgPlain = ApprovalOfRequestWasCanceledDot;

                        msgPlain += System.Environment.NewLine;
                        msgPlain += System.Environment.NewLine;

                        msgPlain += TableDatasetRow.GetHdTicketTable(ticketId, TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"]);
                        msgPlain += GetTicketUrl(ticketId);

                        msgHtml += TableDatasetRow.GetHtmlTicketTable(ticketId, TableDatasetRow.TicketField.AllFields, (int)row["iPersonId"]);

                        List<LinkedResourceAttachment> linkedResourceAttachments = new List<LinkedResourceAttachment>();
                        if (lastUserAct != null)
                        {
                            msgPlain += System.Environment.NewLine;
                            msgPlain += Act.GetOriginalMessage(lastUserAct, null, true, true, true);

                            msgHtml += "<br />";
                            var lastActMsgHtml = Act.GetOriginalMessageHtml(lastUserAct, null, true, true, true);
                            lastActMsgHtml = StringLib.ExtractBody(lastActMsgHtml);
                            msgHtml = Act.insertHtmlIncludingPictures(msgHtml, lastActMsgHtml, Act.GetOriginalMessage(lastUserAct, null, true, true, true), (int)lastUserAct["iActId"], ref linkedResourceAttachments, true);
                        }

                        msgHtml += "<br /><br /></td></tr></table></body></html>";
                        msgHtml = msgHtml.Replace("\r\n", "<br />");

                        // The linked pictures come only from the last user act; no approval
                        // documents are attached.
                        Mail.AddContentToEmail(ref mailMessage, msgPlain, htmlEnabled ? msgHtml : string.Empty, linkedResourceAttachments);
                        mailMessages.Add(address.Address, mailMessage);
                    }
                }

                SendEmails(mailMessages);
            }
        }

        /// <summary>
        /// Sends a request-for-approval mail to the approval authorities of one approval item. A
        /// positive personId is passed on, and anything else becomes 0. Unlike the other
        /// notifications, a missing item throws an exception instead of returning.
        /// </summary>
        [WebMethod]
        public void NotifyOnHdTicketApprovalItem(int ticketApprovalItemId, int personId)
        {
            AuthenticateRequest();
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                Mimerex.Helpdesk.Infrastructure.Database.CheckVersion();
                if (Mail.GetSmtpClient() == null)
                    return;

                bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

                int ticketId;
                int messageForApproverActId;
                bool? requesterAuthority;
                // The LEFT JOIN lets AuthorityRequester be null when the schema has no matching
                // item. If several schema items match, only the first row returned is read.
                using (var cmd = new System.Data.SqlClient.SqlCommand(@"
                    SELECT
                        TA.liHdTicketApprovalHdTicketId iHdTicketId,
                        TAI.dExpiration dExpiration,
                        TAI.MessageForApproverActId MessageForApproverActId,
                        TASI.AuthorityRequester AuthorityRequester
                    FROM tHdTicketApprovalItem TAI
                    INNER JOIN tHdTicketApproval TA ON TA.iHdTicketApprovalId = TAI.liHdTicketApprovalItemHdTicketApprovalId
                    LEFT JOIN tApprovalSchemaItem TASI ON TASI.liApprovalSchemaItemApprovalSchemaId = TA.liHdTicketApprovalApprovalSchemaId
                    WHERE TAI.iHdTicketApprovalItemId = @iHdTicketApprovalItemId", scope.LegacyConnection, scope.LegacyTransaction))
                {
                    // The item id is sent as a typed parameter, not inserted into the SQL text.
                    cmd.Parameters.Add("@iHdTicketApprovalItemId", System.Data.SqlDbType.Int).Value = ticketApprovalItemId;

                    using (var reader = cmd.ExecuteReader())
                    {
                        // A missing approval item row aborts the whole call with a plain Exception
                        // before any mail is built.
                        if (!reader.Read())
                            throw new Exception("Schvalovací krok již neexistuje.");

                        ticketId = Convert.ToInt32(reader["iHdTicketId"]);
                        // A NULL act id becomes 0, which later turns off the database update of
                        // the stored notification.
                        messageForApproverActId = (reader["MessageForApproverActId"] as int?) ?? 0;
                        // A NULL or missing requester-authority flag counts as false.
                        requesterAuthority = (reader["AuthorityRequester"] as bool?) ?? false;
                    }
                }

                //*** Nacteni dat
                System.Data.DataTable tbAuthorities = TableDatasetRow.GetApprovalAuthorityTableForItem("1 = 1", ticketId, personId > 0 ? personId : 0, ticketApprovalItemId);

                // mail messages
                System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage> mailMessages = new System.Collections.Generic.Dictionary<string, Rebex.Mail.MailMessage>();
                // Approval documents are loaded once and attached to every approver's message.
                System.Data.DataSet approvalDocuments = new System.Data.DataSet();
                TableDatasetRow.ApprovalDocuments_DataSetFill(approvalDocuments, "Document", ticketApprovalItemId);
                Rebex.Mime.Headers.MailAddress address;

                // It is overwritten for each recipient, so after the loop it holds the HTML of the
                // last message built, or "" when no message was built.
                string rtfBody = "";
                // Declared outside the loop, so a value set for one recipient carries into the
                // check for the next one unless ProcessFeedback sets it again.
                bool feedbackEnabled = false;
                // True only when the schema marks the requester as an authority and
                // IsActivated(2290) returns true.
                bool requesterAuthorityInvolved = (bool)(requesterAuthority == true ? IsActivated(2290) : false);
                var defaultLanguageId = LangIndex(null);
                foreach (System.Data.DataRow row in tbAuthorities.Rows)
                {
                    SetCulture(row["iPersonLocaleId"] as int?, defaultLanguageId);

                    Rebex.Mail.MailMessage mailMessage = new Rebex.Mail.MailMessage();

                    if ((address = Mail.TryMailAddress(row["sHdSectionEmail"].ToString())) != null)
                        mailMessage.From = address;

                    // Also skips section mailboxes, so an approval request never goes to a
                    // helpdesk section address.
                    if ((address = Mail.TryMailAddress(row["sPersonEmail"].ToString(), row["sPerson"].ToString())) != null && !Mail.IsHdSectionEmail(address) && !mailMessages.ContainsKey(address.Address))
                    {
                        // create message

                        List<LinkedResourceAttachment> linkedResourceAttachments = new List<LinkedResourceAttachment>();
                        // The approver text is fetched as HTML for this row's person, and parsing
                        // iPersonId through ToString throws on DBNull.
                        var approverMessage = GetMessageForApprover(ticketApprovalItemId, int.Parse(row["iPersonId"].ToString()), true);

                        mailMessage.To.Add(address);
                        // The subject is the ForApproval prefix plus the ticket tag and name,
                        // without the extended solver subject used elsewhere.
                        mailMessage.Subject = ForApproval + ": " + string.Format(ParamParam, row["sHdTicketMessageTag"].ToString(), row["sHdTicket"]);
                        mailMessage.Subject = mailMessage.Subject.Length > SUBJECT_MAX_LENGHT ? mailMessage.Subject.Remove(SUBJECT_MAX_LENGHT) : mailMessage.Subject;

                        string msgHtml = Mail.GetClearHtmlHead();
                        msgHtml = Act.insertHtmlIncludingPictures(msgHtml, approverMessage, approverMessage, ticketApprovalItemId, ref linkedResourceAttachments, true);

                        // The plain body is the stripped HTML, taken before the closing markup is
                        // added.
                        string plainText = StringLib.StripHtml(msgHtml);
                        msgHtml += Mail.GetHtmlEnd();

                        msgHtml = msgHtml.Replace("\r\n", "<br />");

                        // The snapshot is taken before feedback processing changes msgHtml, so the
                        // stored copy has no feedback images.
                        rtfBody = msgHtml;

                        Rebex.Mail.LinkedResource satisfiedImage = null;
                        Rebex.Mail.LinkedResource unsatisfiedImage = null;

                        // Feedback images are created for each recipient, and their content ids
                        // are passed to ProcessFeedback. ProcessFeedback can change both bodies
                        // and sets feedbackEnabled.
                        if (requesterAuthorityInvolved)
                        {
                            (satisfiedImage, unsatisfiedImage) = NotificationHelper.SatisfactionFeedbackHelper();

                            NotificationHelper.ProcessFeedback(ticketId, ref plainText, ref msgHtml, out feedbackEnabled, satisfiedImage.ContentId.Id, unsatisfiedImage.ContentId.Id);

                            // The feedback placeholder is removed only from the copy saved to the
                            // database.
                            rtfBody = rtfBody.Replace("[$FeedbackGeneralForm$]", "");
                        }

                        //*** Stuktura emailu
                        Mail.AddContentToEmail(ref mailMessage, plainText, htmlEnabled ? msgHtml : string.Empty, linkedResourceAttachments, approvalDocuments.Tables["Document"]);

                        // The images are attached only when an HTML body is sent and feedback is
                        // enabled.
                        if (htmlEnabled && !string.IsNullOrEmpty(msgHtml) && feedbackEnabled)
                        {
                            mailMessage.Resources.Add(satisfiedImage);
                            mailMessage.Resources.Add(unsatisfiedImage);
                        }

                        mailMessages.Add(address.Address, mailMessage);
                    }
                }

                // Stores the last recipient's HTML body on the approver-message act, and only when
                // a positive act id exists.
                if (requesterAuthorityInvolved && messageForApproverActId > 0)
                {
                    NotificationHelper.UpdateMailNotificationInDb(messageForApproverActId, rtfBody, null, false);
                }

                // Sends after the database update, inside the same connection scope.
                SendEmails(mailMessages);
            }
        }
        #endregion
    }
}
