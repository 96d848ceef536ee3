/*
 * Exposes helpdesk operations as web methods: writing single columns, creating tickets and
 * activities, uploading files in parts, listing sections, reassigning and moving tickets, mailing
 * news and linking tickets. Each method first calls AuthenticateRequest, and most then call
 * Database.CheckVersion inside a connection scope from GetConnectionScope. When GetCallingPersonId
 * resolves a person, that person becomes the current API user, their rights are checked, and in
 * several methods their id replaces the person id the client passed; when it returns null, the
 * passed ids are used as given. The upload methods must be called in order: BeginUpload returns a
 * session guid, UploadDataPart is called once per part, and EndUpload, EndEmailUpload or
 * CancelUpload closes the session. Most methods rethrow failures as WsApiOperationException with
 * the original exception kept as the inner exception.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using static Mimerex.API.Common.Model.Database.RoleBehavior;
using Mimerex.API.ExternService.WebService;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.Helpdesk.Exceptions;
using Mimerex.Helpdesk.Infrastructure;
using Mimerex.Hd;
using Rebex.Mail;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.UI.WebControls;
using static Mimerex.Helpdesk.Infrastructure.FileAttachHelpers;
using Database = Mimerex.Helpdesk.Infrastructure.Database;

namespace Mimerex.Helpdesk
{
    public partial class HelpdeskWebService : System.Web.Services.WebService, ISDWebService
    {
        #region ISDWebService memebers

        /// <summary>
        /// Writes one value into one column of one record after passing two gates: a rights check
        /// per table for the resolved caller, then a column allowlist per table inside the
        /// connection scope. For tHdTicket and tRole only the listed columns pass, tPerson accepts
        /// every column except four blocked ones, and tHdTicketCust and tPersonCust accept any
        /// column. For example, an administrator writing column sDesc of table tRole passes both
        /// gates, while any column not in the tRole list throws "Unrecognized or forbidden column".
        /// </summary>
        [WebMethod]
        public void WriteColumn(int recordId, string table, string column, string value)
        {
            AuthenticateRequest();
            var currentPerson = GetCallingPersonId();
            // When no calling person is resolved, this whole rights switch is skipped, and only
            // the table and column checks below decide whether the write happens.
            if(currentPerson != null)
            {
                // The caller is set as the current API user before any rights query, so the checks
                // and the later write run under that identity.
                ApiUtils.SetCurrentUser(currentPerson);
                switch(table)
                {
                    case "tHdTicket":
                    case "tHdTicketCust":
                        // For both ticket tables, recordId is treated as the ticket id, and the
                        // caller must belong to the solver team of that ticket.
                        if(!PersonRights.IsTicketSolverTeamMember(currentPerson.Value, recordId))
                            throw new WsApiOperationException("User does not have permission to edit the request column.");
                        break;
                    case "tPerson":
                    case "tPersonCust":
                        if(!PersonRights.HaveGlobalRole(currentPerson.Value, BehaviorId.Administrator))
                            throw new WsApiOperationException("User does not have permission to write the person column.");
                        break;
                    case "tRole":
                        if(!PersonRights.HaveGlobalRole(currentPerson.Value, BehaviorId.Administrator))
                            throw new WsApiOperationException("User does not have permission to modify the role column.");
                        break;
                    // An unknown table is rejected here, before any connection scope is opened.
                    default:
                        throw new WsApiOperationException("Unrecognized or forbidden table.");
                }

            }
            // Everything in this block, including the InvalidOperationException thrown by the
            // column checks, reaches the client wrapped in a WsApiOperationException.
            try
            {
                using(MimerexContext.GetConnectionScope())
                {
                    Database.CheckVersion();
                    switch(table)
                    {
                        case "tHdTicket":
                            switch(column)
                            {
                                case "mHdTicketNotice":
                                case "sHdTicketGroup":
                                case "sHdTicketDeviceCode":
                                case "sHdTicketUserPhone":
                                case "mHdTicketUserContact":
                                case "sHdTicketUserMobile":
                                case "sHdTicketUserOffice":
                                case "sHdTicketUserDepartment":
                                case "sHdTicketUserWorkPosition":
                                case "sHdTicketUserCompany":
                                    break;
                                default:
                                    throw new InvalidOperationException("Unrecognized or forbidden column.");
                            }

                            break;
                        case "tPerson":
                            // tPerson uses a blocklist rather than an allowlist, so any column
                            // name other than these four is passed on to the write.
                            if(new string[] { "sPersonPswd", "PersonPortrait", "PersonPortraitHash", "WebAppLoginGUID" }.Contains(column))
                            {
                                throw new InvalidOperationException("Forbidden column.");
                            }
                            break;
                        case "tRole":
                            switch(column)
                            {
                                case "sRole":
                                case "sRoleAdGuid":
                                case "dRoleCreated":
                                case "sDesc":
                                case "AdDistributionGroup":
                                case "AdPath":
                                case "DistributionEmail":
                                case "LastImport":
                                case "AdCreated":
                                    break;
                                default:
                                    throw new InvalidOperationException("Unrecognized or forbidden column.");
                            }

                            break;
                        // The custom-field tables have no column restriction at this level, so any
                        // column name reaches the write.
                        case "tHdTicketCust":
                            break;
                        case "tPersonCust":
                            break;
                        // The table is checked again here because the rights switch above does not
                        // run when no caller is resolved.
                        default:
                            throw new WsApiOperationException("Unrecognized or forbidden table.");
                    }
                    // Runs inside the using block so that the write uses the connection scope
                    // opened above.
                    API.Common.Database.WriteColumn(recordId, table, column, value);
                }
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during WriteColumn", e);
            }
        }

        /// <summary>
        /// Creates a ticket together with its first activity and returns the new ticket id. The
        /// section and optional SLA are looked up by name before the transaction starts. The
        /// ticket, the author and the initial act settings are then built and passed to
        /// Ticket.Create, and the transaction is committed only if that call succeeds.
        /// </summary>
        [WebMethod]
        public int CreateTicket(int creatorId, int requesterId, string requesterName, string requesterEmail, string serviceName, string slaName, string subject, string message, string htmlMessage, string fromEmail, string toEmails, string ccEmails, DateTime messageCreated, DateTime ticketCreated, int actKindId, int? requestedForPersonId)
        {
            AuthenticateRequest();
            var currentPerson = GetCallingPersonId();

            if(currentPerson != null)
            {
                ApiUtils.SetCurrentUser(currentPerson);
                // The caller must be a solver team member in at least one section; no specific
                // section is checked at this point.
                if(!PersonRights.IsAnySectionSolverTeamMember(currentPerson.Value))
                {
                    throw new WsApiOperationException("User does not have permission to record a request.");
                }
                // A resolved caller overrides the creatorId the client sent, so the author of the
                // first activity is always the authenticated person in that case.
                creatorId = currentPerson.Value;
            }
            try
            {
                using(var connScope = MimerexContext.GetConnectionScope())
                {
                    Database.CheckVersion();
                    // The current user is set again once the scope is open, before the lookups
                    // run.
                    ApiUtils.SetCurrentUser(currentPerson);

                    //Common db checks
                    int iHdGuestPersonId = API.Common.Person.GetGuest().iPersonId;
                    // Any requesterId of zero or below is mapped to the guest person; for example,
                    // a requesterId of -1 becomes the guest's iPersonId.
                    if(requesterId <= 0)
                    {
                        requesterId = iHdGuestPersonId;
                    }

                    // A ticket from the guest person needs a requesterName, so a requesterId of 0
                    // together with an empty name throws here.
                    if(requesterId == iHdGuestPersonId && String.IsNullOrEmpty(requesterName) == true)
                    {
                        throw new WsApiOperationException("Ticket from external requester requires name.");
                    }
                    // Only the notification and inter-process communication kinds are refused; any
                    // other integer is accepted and cast to the enum further down.
                    if(actKindId == (int)tActKind.ActKind.Notification || actKindId == (int)tActKind.ActKind.InterProcessCommunication)
                    {
                        throw new ArgumentException("It is not allowed to create notifications and processes records.");
                    }

                    int iSectionId;
                    int iSlaId;

                    // The service name must match a section that has not been removed, and
                    // ExecuteScalar takes the first column of the first row returned.
                    using(SqlCommand cmdGetSectionId = new SqlCommand("SELECT iHdSectionId FROM tHdSection WHERE sHdSection = @SectionName AND dHdSectionRemoved IS NULL", connScope.LegacyConnection, connScope.LegacyTransaction))
                    {
                        cmdGetSectionId.Parameters.AddWithValue("@SectionName", serviceName);
                        // ExecuteScalar returns null when no row matches, and the "as int?" cast
                        // turns both that null and DBNull into null, which becomes 0 and then
                        // means "not found".
                        iSectionId = (cmdGetSectionId.ExecuteScalar() as int?) ?? 0;
                        if(iSectionId == 0)
                            throw new WsApiOperationException("Service not found");
                    }

                    iSlaId = 0;
                    // The SLA is optional; a null, empty or whitespace-only slaName leaves iSlaId
                    // at 0 and skips the access query.
                    if(slaName != null && slaName.Trim().Length > 0)
                    {
                        // SLA access is checked for the requester, not for the creator, and only
                        // within the section resolved above, so an SLA name that exists in another
                        // section is not found here.
                        using(SqlCommand slaAccessCmd = new SqlCommand(@"
                            SELECT iSlaId
		                    FROM vSlaAccess
                            JOIN tSla ON liSlaAccessSlaId = iSlaId
		                    WHERE liSlaAccessPersonId = @PersonId
		                    AND liSlaAccessHdSectionId = @SectionId
                            AND sSla = @SlaName", connScope.LegacyConnection, connScope.LegacyTransaction))
                        {
                            slaAccessCmd.Parameters.AddWithValue("@PersonId", requesterId);
                            slaAccessCmd.Parameters.AddWithValue("@SectionId", iSectionId);
                            slaAccessCmd.Parameters.AddWithValue("@SlaName", slaName);

                            iSlaId = (slaAccessCmd.ExecuteScalar() as int?) ?? 0;
                            if(iSlaId == 0)
                                throw new WsApiOperationException("SLA not found or user have no access to given SLA.");
                        }
                    }

                    // A null or 0 requestedForPersonId skips this check; any other id must have
                    // SLA access in the resolved section.
                    if(requestedForPersonId != null && requestedForPersonId != 0 && !Mimerex.Global.Person.HasSlaInSection ((int)requestedForPersonId, iSectionId, connScope.LegacyConnection, connScope.LegacyTransaction))
                    {
                        throw new WsApiOperationException("User to which ticket is requested for has no SLA access to given Section.");
                    }

                    // The transaction starts only after all lookups and checks, so a failed lookup
                    // throws before anything is written.
                    connScope.BeginTransaction();
                    ApiUtils.SetCurrentUser(currentPerson);

                    // A null requestedForPersonId falls back to the requester. The received time
                    // is taken from the server clock in UTC.
                    tHdTicket ticket = new tHdTicket
                    {
                        liHdTicketUserPersonId = requesterId,
                        sHdTicketUser = requesterName,
                        sHdTicketUserEmail = requesterEmail,
                        liHdTicketHdSectionId = iSectionId,
                        liHdTicketSlaId = iSlaId,
                        sHdTicket = subject,
                        dHdTicketReceived = DateTime.UtcNow,
                        RequestedForPersonId = requestedForPersonId ?? requesterId,
                    };
                    // Without an HTML body, the plain-text message is HTML-encoded and used as the
                    // description.
                    string finalHtmlMessage = !string.IsNullOrEmpty(htmlMessage) ? htmlMessage : Mimerex.Global.StringLib.HtmlEncode2(message, true);
                    tActKind.ActKind actKindEnum = (tActKind.ActKind)actKindId;
                    // The author record is built in memory from creatorId, fromEmail and
                    // requesterName only; it is passed on as the act author and is not saved here.
                    tPerson author = new tPerson
                    {
                        iPersonId = creatorId,
                        sPersonEmail = fromEmail,
                        sPerson = requesterName,
                    };
                    // LoadRequesterData and IgnoreRequiredColumns are both set to true; the ticket
                    // and its initial act are created through this single call.
                    var ticketInfo = Ticket.Create(new NewTicketModel()
                    {
                        Ticket = ticket,
                        InitialActModel = new InitialActSettings()
                        {
                            ActTo = toEmails,
                            ActCc = ccEmails,
                            ActCreated = messageCreated,
                            ActKind = actKindEnum,
                            ActAuthor = author,
                        },
                        LoadRequesterData = true,
                        Description = new HtmlTextModel(finalHtmlMessage),
                        IgnoreRequiredColumns = true,
                    });
                    int iNewTicketId = ticketInfo.iHdTicketId;

                    // The commit runs only if Ticket.Create returns normally; an exception skips
                    // it and leaves the scope through its Dispose.
                    connScope.CommitTransaction();

                    return iNewTicketId;
                }
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during CreateTicket", e);
            }
        }

        /// <summary>
        /// Lock files repository and return unique session identifier of upload. This method has to be called before file upload to repository.
        /// </summary>
        /// <param name="filename">File name of the uploaded file. Temprary folder name could be fill in empty string ("").</param>
        /// <param name="fileType">It means file type of uploaded file. Possible types: request, act, folder</param>
        /// <returns>File upload unique identifier guid</returns>
        ///<exception cref = "WsApiOperationException" ></exception>
        [WebMethod]
        public Guid BeginUpload(string filename, string fileType)
        {
            // The upload methods do not resolve a calling person, so they do not check any
            // per-ticket rights.
            AuthenticateRequest();
            try
            {
                Database.CheckVersion();
                // A new Upload instance is created on every call, so the session state is kept
                // through CreateNewSession here and through CheckAndLoadSession and SaveSession in
                // the later calls.
                Upload upload = new Upload();
                return upload.CreateNewSession(filename, fileType);
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during BeginUpload", e);
            }
        }

        /// <summary>
        /// Upload file to repository.
        /// </summary>
        /// <param name="sessionId">File upload unique identifier guid got from BeginUpload method.</param>
        /// <param name="partSequenceNumber">Part sequence number counted from 0.</param>
        /// <param name="data">Content of uploaded file part in byte array.</param>
        /// <param name="dataLen">Size of data part of uploaded file in byte. Part can be maximum 2MB size.</param>
        ///<exception cref = "WsApiOperationException" ></exception>
        [WebMethod]
        public void UploadDataPart(Guid sessionId, int partSequenceNumber, byte[] data, int dataLen)
        {
            AuthenticateRequest();
            try
            {
                Database.CheckVersion();
                Upload upload = new Upload();
                // The session must be loaded by its guid before the sequence check, because the
                // check compares against the loaded state.
                upload.CheckAndLoadSession(sessionId);
                // The part number is validated before SavePart runs, so a part that arrives out of
                // order is rejected before any of its data is stored.
                upload.CheckSequence(partSequenceNumber);
                upload.SavePart(data, dataLen, partSequenceNumber);
                // Saves the updated session so that the next call's CheckAndLoadSession sees this
                // part as received.
                upload.SaveSession();
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during UploadDataPart", e);
            }
        }

        /// <summary>
        /// Close file upload session and link uploaded file to another record.
        /// </summary>
        /// <param name="sessionId">File upload unique identifier guid got from BeginUpload method.</param>
        /// <param name="partsCount">Total count of uploaded file parts.</param>
        /// <param name="actId">Id of activity to which uploaded file will be linked. actId can empty (pass 0) if record of related activity has not been created yet.</param>
        /// <param name="contentId">Content Id of html tag in mail message.</param>
        ///<exception cref = "WsApiOperationException" ></exception>
        [WebMethod]
        public void EndUpload(Guid sessionId, int partsCount, int actId, string contentId)
        {
            AuthenticateRequest();
            try
            {
                Database.CheckVersion();
                Upload upload = new Upload();
                upload.CheckAndLoadSession(sessionId);
                // The client's total part count is checked against the session before anything is
                // saved.
                upload.CheckPartsCount(partsCount);
                // With zero parts, no file is saved and the session is only closed.
                if(partsCount != 0)
                {
                    // docId is always passed as 0 from this method; actId may be 0 when the
                    // activity does not exist yet.
                    upload.SaveTempFile(actId: actId, docId: 0, contentId: contentId);
                }
                upload.EndSession();
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during EndUpload", e);
            }
        }

        /// <summary>
        /// Close file upload session and link uploaded file to new email activity.
        /// </summary>
        /// <param name="sessionId">File upload unique identifier guid got from BeginUpload method.</param>
        /// <param name="partsCount">Total count of uploaded file parts.</param>
        /// <returns>Uploaded email.</returns>
        ///<exception cref = "WsApiOperationException" ></exception>
        [WebMethod]
        public int EndEmailUpload(Guid sessionId, int partsCount)
        {
            AuthenticateRequest();
            // actId stays 0 when no parts were uploaded, and 0 is then returned to the client.
            int actId = 0;
            try
            {
                Database.CheckVersion();
                Upload upload = new Upload();
                upload.CheckAndLoadSession(sessionId);
                upload.CheckPartsCount(partsCount);
                if(partsCount != 0)
                {
                    // The uploaded parts are saved as an email, and the id of the created activity
                    // is returned.
                    actId = upload.SaveEmail();
                }
                upload.EndSession();
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during EndUpload", e);
            }
            return actId;
        }

        /// <summary>
        /// Cancel file upload session unlock files repository
        /// </summary>
        /// <param name="sessionId">File upload unique identifier guid got from BeginUpload method.</param>
        ///<exception cref = "WsApiOperationException" ></exception>
        [WebMethod]
        public void CancelUpload(Guid sessionId)
        {
            AuthenticateRequest();
            try
            {
                Database.CheckVersion();
                Upload upload = new Upload();
                upload.CheckAndLoadSession(sessionId);
                // Cancelling only closes the session; nothing that was uploaded is saved as a file
                // or an email.
                upload.EndSession();
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during CancelUpload", e);
            }
        }

        /// <summary>
        /// Lookup for last service change across entire service.
        /// </summary>
        /// <returns> Last change of service structure.</returns>
        [WebMethod]
        public DateTime GetLastSectionChange()
        {
            AuthenticateRequest();
            try
            {
                Database.CheckVersion();
                // Reads the stored last-change value directly, without opening a connection scope
                // in this method.
                return API.Common.DbProperty.ServiceDesk_LastSectionsChange;
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during GetLastSectionChange", e);
            }
        }

        /// <summary>
        /// Returns the sections flattened into one string array, with five entries per section: id,
        /// short name, full name, escaped description, and "1" or "0" for a folder. For example,
        /// two sections give an array of length 10, and the second section starts at index 5.
        /// </summary>
        [WebMethod]
        public string[] GetHdSectionsList(int personId)
        {
            AuthenticateRequest();
            try
            {
                List<String> retList = new List<String>();

                using(IConnectionScope cs = MimerexContext.GetConnectionScope())
                {
                    Database.CheckVersion();

                    // Leaves out removed sections, the home-page section and its direct children.
                    // The locale is the person's own locale, or the DefaultLanguageId property if
                    // that is null, or the database locale if both are null.
                    using(SqlCommand cmdGetSections = new SqlCommand(@"
SELECT iHdSectionId id, LocalizedSectionShort shortName, LocalizedSection fullName, LocalizedSectionDesc [description], ISNULL(bHdSectionFolder, 0) isFolder
FROM vHdSectionLoc
WHERE dHdSectionRemoved IS NULL AND HomePage != 1 AND (liHdSectionParentHdSectionId NOT IN (SELECT top 1 HPsec.iHdSectionId from tHdSection HPsec WHERE HPsec.HomePage = 1) or liHdSectionParentHdSectionId is null)
AND iHdSectionLocaleId = COALESCE((select iPersonLocaleId from tPerson where iPersonId = @personId), (SELECT iPropertyValue FROM tProperty WHERE sProperty = 'DefaultLanguageId'), (select iDbLocaleId from tDb))
ORDER BY sHdSection",
                        cs.LegacyConnection, cs.LegacyTransaction))
                    {
                        // personId is used only to pick the locale; it does not filter which
                        // sections are returned.
                        cmdGetSections.Parameters.Add("@personId", SqlDbType.Int).Value = personId;

                        using(SqlDataReader reader = cmdGetSections.ExecuteReader())
                        {
                            while(reader.Read())
                            {
                                retList.Add((reader["id"]).ToString());
                                retList.Add((reader["shortName"]).ToString());
                                retList.Add((reader["fullName"]).ToString());
                                if(reader["description"] == null)
                                {
                                    retList.Add("");
                                }
                                else
                                {
                                    // The description is percent-encoded with
                                    // Uri.EscapeDataString, so that, for example, a space becomes
                                    // %20.
                                    retList.Add(Uri.EscapeDataString((reader["description"]).ToString()));
                                }
                                // ISNULL in the query turns a null folder flag into 0, so a bit
                                // value is always present for the cast to bool.
                                retList.Add((bool)reader["isFolder"] ? "1" : "0");
                            }
                        }
                    }

                }

                return retList.ToArray();
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during GetHdSectionsList", e);
            }
        }

        /// <summary>
        /// Create new Activity record in database.
        /// </summary>
        /// <param name="ticketId">It means existing ticketId to which the activity will be created.</param>
        /// <param name="creatorId">Person who created activity.</param>
        /// <param name="subject">The subject of the email message.</param>
        /// <param name="message">Content of email in plain text format.</param>
        /// <param name="htmlMessage">Content of email in html format.</param>
        /// <param name="senderName">Name of sender is written as text in column tAct.sActCreator.</param>
        /// <param name="fromEmail">MailFrom address of sender.</param>
        /// <param name="toEmails">To list of recipients. It should be in correct format with address, comma, display name.</param>
        /// <param name="ccEmails">CC list of recipients. It should be in correct format with address, comma, display name.</param>
        /// <param name="created">Time of creation of email activity.</param>
        /// <param name="actKindId">tActKind.ActKind.InterProcessCommunication for autogenerated messages like 'archived to email', 'history attached to...' etc. tActKind.ActKind.Email for another case.</param>
        /// <param name="showApplicant">Show act to applicant portal. If this value is not false and not true than will be used default value of column tActKind.bActKindShowApplicant.</param>
        /// <returns>Id of new ticket activity.</returns>
        [WebMethod]
        public int CreateAct(int ticketId, int creatorId, string subject, string message, string htmlMessage, string senderName, string fromEmail, string toEmails, string ccEmails, DateTime created, int actKindId, bool showApplicant)
        {
            // The calling person is used only for the rights check; creatorId is passed to
            // Act.CreateAct exactly as the client sent it.
            AuthenticateRequest();

            int iActId = 0;

            // This flag is always false in this method and is passed as the last argument of
            // Act.CreateAct.
            var noAppMailNote = false;

            try
            {
                using(var connScope = MimerexContext.GetConnectionScope())
                {
                    Database.CheckVersion();
                    var currentPerson = GetCallingPersonId();
                    // With a resolved caller, that caller must be in the solver team of the target
                    // ticket. With no caller resolved, no rights check is made.
                    if(currentPerson != null && !PersonRights.IsTicketSolverTeamMember((int)currentPerson, ticketId))
                    {
                        throw new WsApiOperationException("User does not have permission to edit the request.");
                    }
                    // The activity kind is checked after the transaction has begun, so a refused
                    // kind throws before the commit is reached.
                    connScope.BeginTransaction();

                    //Common db checks
                    if(actKindId == (int)tActKind.ActKind.Notification || actKindId == (int)tActKind.ActKind.InterProcessCommunication)
                    {
                        throw new ArgumentException("It is not allowed to create notifications and processes records.");
                    }

                    // The literal false passed before noAppMailNote is fixed for every call made
                    // through this web method.
                    iActId = Act.CreateAct(ticketId, creatorId, subject, message, htmlMessage, senderName, fromEmail, toEmails, ccEmails, created, actKindId, showApplicant, false, noAppMailNote);

                    connScope.CommitTransaction();
                }

                return iActId;
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during CreateAct", e);
            }
        }

        [WebMethod]
        public string GetPersonNameFromMail(string emailAdress, string displayName)
        {
            // This method has no try block, so exceptions from the version check or the name
            // lookup reach the client without being wrapped.
            AuthenticateRequest();
            Database.CheckVersion();
            ApiUtils.SetCurrentUser(GetCallingPersonId());
            return API.Common.Person.GetNameFromMail(emailAdress, displayName);
        }

        /// <summary>
        /// Return true value if ModuleId is activated. Return false if it has not been activated or activation key is not load in database.
        /// </summary>
        [WebMethod]
        public bool IsActivated(int moduleId)
        {
            AuthenticateRequest();
            // An id that is not a value of the ModuleId enum returns false without touching the
            // database.
            if(Enum.IsDefined(typeof(Mimerex.Global.ModuleInfo.ModuleId), moduleId))
            {
                Mimerex.ActivationKey.ActivationKey ActKey = new Mimerex.ActivationKey.ActivationKey();
                bool retVal;
                try
                {
                    using(IConnectionScope cs = MimerexContext.GetConnectionScope())
                    {
                        Database.CheckVersion();
                        // The key is loaded inside the scope, and the module check after the scope
                        // closes works from the key already loaded in memory.
                        ActKey.LoadKey(cs.LegacyConnection, cs.LegacyTransaction);
                    }
                    retVal = ActKey.CheckModuleValidity(moduleId);
                }
                catch(Exception e)
                {
                    throw new WsApiOperationException("Exception during IsActivated", e);

                }
                return retVal;
            }
            else
            {
                return false;
            }
        }

        [WebMethod]
        public string[] GetPersonCommunicationTickets(int personId, int ticketsCount)
        {
            AuthenticateRequest();
            string[] retVal = null;
            try
            {
                Database.CheckVersion();
                // The two arguments are passed through unchanged; an empty result, a zero count or
                // a negative count is handled by that method.
                retVal = TableDatasetRow.GetLastPersonCommunicationTickets(personId, ticketsCount);
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during GetPersonCommunicationTickets", e);
            }

            return retVal;
        }

        /// <summary>
        /// Assign ticket to selected person.
        /// </summary>
        /// <param name="ticketId">Id of ticket.</param>
        /// <param name="newPersonId">Id of person to assign ticketi on.</param>
        /// <param name="message">Message of the notice.</param>

        [WebMethod]
        public void AssignTicketToSolver(int ticketId, int newPersonId, int personId, string message, string htmlMessage, bool sendNotification)
        {
            AuthenticateRequest();
            // The version check runs outside the try block, so a version failure is not wrapped
            // like the other failures below.
            Database.CheckVersion();
            var currentPerson = GetCallingPersonId();
            if(currentPerson != null)
            {
                ApiUtils.SetCurrentUser(currentPerson);
                if(!PersonRights.IsTicketSolverTeamMember((int)currentPerson, ticketId))
                {
                    throw new WsApiOperationException("User does not have permission to assign the request.");
                }
                // A resolved caller replaces the personId sent by the client as the person who
                // makes the change.
                personId = (int)currentPerson;
            }
            try
            {
                int? realNewPersonId = newPersonId;
                // A newPersonId of 0 is turned into null, which is passed to ChangeSolver as no
                // solver.
                if(realNewPersonId == 0)
                    realNewPersonId = null;
                HtmlTextModel htmlTextModel;
                // An empty or whitespace-only htmlMessage makes the plain message the notice text;
                // otherwise the HTML message is used.
                if(string.IsNullOrWhiteSpace(htmlMessage))
                {
                    htmlTextModel = new HtmlTextModel(message);
                }
                else
                {
                    htmlTextModel = new HtmlTextModel(htmlMessage);
                }

                ApiUtils.SetCurrentUser(currentPerson);
                // Setting sendNotification to false selects the ByApi flag, and true selects None.
                Ticket.ChangeSolverFlags flags = sendNotification ? Ticket.ChangeSolverFlags.None : Ticket.ChangeSolverFlags.ByApi;
                Ticket.ChangeSolver(ticketId, realNewPersonId, htmlTextModel, null, personId, flags);
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during AssignTicketToSolver.", e);
            }
        }

        /// <summary>
        /// Changes the current state of the ticket. Used for end to end telephony integration
        /// </summary>
        /// <param name="ticketId">Ticket ID</param>
        /// <param name="personId">Person ID for security reasons</param>
        /// <param name="newStateId">New state ID</param>
        [WebMethod]
        public void SetTicketState(int ticketId, int personId, int newStateId)
        {
            AuthenticateRequest();
            try
            {
                Database.CheckVersion();
                var currentPerson = GetCallingPersonId();
                if(currentPerson != null)
                {
                    ApiUtils.SetCurrentUser(currentPerson);
                    if(!PersonRights.IsTicketSolverTeamMember((int)currentPerson, ticketId))
                    {
                        throw new WsApiOperationException("User does not have permission to edit the request.");
                    }
                    personId = (int)currentPerson;
                }

                // IgnoreRights is true, so the only rights gate here is the solver-team check
                // above, and it runs only when a caller is resolved.
                var model = new ChangeTicketStateSettingsModel()
                {
                    IgnoreRights = true
                };

                ApiUtils.SetCurrentUser(currentPerson);
                // A false result is turned into an exception, which the catch below wraps again
                // together with the ticket, person and state ids.
                if(!API.SD.Ticket.ChangeState(ticketId, newStateId, personId, model))
                {
                    throw new WsApiOperationException("Ticket " + ticketId + " can not be moved to state " + newStateId);
                }
            }
            catch(Exception ex)
            {
                throw new WsApiOperationException("Exception during SetTicketState (ticketId = "+ticketId+", personId = "+personId+", newStateId = "+newStateId+")", ex);
            }
        }

        /// <summary>
        /// Returns ticket state Id for ticket with id = ticketId for state after assign to solver using when person assign the ticket to him self
        /// </summary>
        /// <param name="ticketId">Ticket ID</param>
        [WebMethod]
        public int GetTicketStateAfterAssignToSolver(int ticketId)
        {
            AuthenticateRequest();
            int ret = 0;
            // The scope is opened outside the try block, so a failure while opening it is not
            // wrapped.
            using(var connScope = MimerexContext.GetConnectionScope())
            {
                try
                {
                    Database.CheckVersion();

                    ret = HdTicket.GetTicketStateAfterAssignToSolver(connScope.LegacyConnection, connScope.LegacyTransaction, ticketId);
                }
                catch(Exception ex)
                {
                    throw new WsApiOperationException("Exception during GetTicketStateAfterAssignToSolver (ticketId = " + ticketId + ")", ex);
                }
            }
            return ret;
        }

        /// <summary>
        /// Send Sd news based on news id to mimerex admins, mimerex users, requesters from sections what the news belongs to and specific recepients
        /// </summary>
        [WebMethod]
        public void SendNews(int newsId, bool sendToRequesters, bool sendToSectionTeam, string specificRecipients)
        {
            AuthenticateRequest();

            // This method has no try block, so mail or database errors reach the client without
            // being wrapped.
            using(var connScope = MimerexContext.GetConnectionScope())
            {
                Database.CheckVersion();

                // Without a configured SMTP client the method returns at once and sends nothing,
                // without any error.
                if(Mail.GetSmtpClient() == null)
                {
                    return;
                }

                List<string> emails = new List<string>();
                // The news item's section ids drive the requester and team lookups and also the
                // choice of language below.
                List<int> sectionIds = News.GetNewsSectionIds(newsId);

                if(sendToRequesters)
                {
                    emails.AddRange(News.GetSectionRequesterEmails(sectionIds));
                }
                if(sendToSectionTeam)
                {
                    emails.AddRange(News.GetSectionTeamEmails(sectionIds));
                }
                if(!string.IsNullOrEmpty(specificRecipients))
                {
                    var specificEmails = specificRecipients.Split(';').ToList();
                    // An entry in the form display name, space, address in angle brackets is
                    // reduced to the address inside the brackets; an entry without brackets is
                    // kept as it is.
                    specificEmails = specificEmails.Select(r => System.Text.RegularExpressions.Regex.Replace(r, @".+ <([^>]+)>", "$1")).ToList();
                    emails.AddRange(specificEmails);
                }

                // Duplicates are removed by exact string comparison, so one address that appears
                // in two source lists is mailed once.
                emails = emails.Distinct().ToList();

                if(emails.Count > 0)
                {
                    int langId = News.GetCommonLangId(sectionIds);
                    // The culture is set to the language shared by the news sections before the
                    // bodies are built, so the built text uses that language.
                    SetCulture(null, langId);

                    MailMessage mailMessage = new Rebex.Mail.MailMessage();
                    DataRow news = News.GetNews(newsId);
                    mailMessage.Subject = news["Subject"].ToString();

                    string newsLink = API.Common.DbProperty.WebAppUrl + "/News/" + newsId;
                    string bodyText = News.BuildTextBody(news, newsLink);
                    string bodyHtml = News.BuildHtmlBody(news, newsLink);

                    List<LinkedResourceAttachment> linkedResources = new List<LinkedResourceAttachment>();
                    // Embedded pictures in the HTML are moved into linked resources, and the
                    // returned HTML replaces the original body.
                    bodyHtml = Act.EncodeEmbeddedPictures(ref bodyHtml, ref linkedResources);

                    DataSet docs = new DataSet();
                    TableDatasetRow.NewsDocuments_DataSetFill(docs, "Document", newsId);

                    // The news documents are attached along with both bodies and the linked
                    // resources.
                    Mail.AddContentToEmail(ref mailMessage, bodyText, bodyHtml, linkedResources, docs.Tables["Document"]);

                    mailMessage.From = Mail.TryMailAddress(Hd.Db.GetStandardSenderAddress(connScope.LegacyConnection));

                    // One message is sent to all collected addresses as BCC, split into batches.
                    Mail.SendMailAsBccInBatches(mailMessage, emails);
                }
            }
        }

        /// <summary>
        /// Send provider news based on news id to administrators or users of all tenants
        /// </summary>
        [WebMethod]
        public void SendProviderNews(int newsId, int sendTo)
        {
            AuthenticateRequest();

            // Without multitenancy there are no other tenants to mail, so the method returns
            // without doing anything.
            if(!Mimerex.Global.Connection.Multitenant.IsEnabled)
            {
                return; //Nothig to send if not multitenant enabled
            }

            using(var connScope = MimerexContext.GetConnectionScope())
            {
                Database.CheckVersion();

                if(Mail.GetSmtpClient() == null)
                {
                    return;
                }

                MailMessage mailMessage = new Rebex.Mail.MailMessage();
                // The sender address and the news content come from the current tenant's
                // connection, and they are reused for every tenant.
                mailMessage.From = Mail.TryMailAddress(Hd.Db.GetStandardSenderAddress(connScope.LegacyConnection));

                DataRow news = News.GetNews(newsId);
                mailMessage.Subject = news["Subject"].ToString();

                DataSet docs = new DataSet();
                TableDatasetRow.NewsDocuments_DataSetFill(docs, "Document", newsId);

                // The current tenant id is put into each link as providerId, so the link names the
                // tenant that published the news.
                int currentTenantId = Mimerex.Global.Connection.Multitenant.CurrentTenant.Id;

                foreach(var tenant in Mimerex.Global.Connection.Multitenant.AllTennats)
                {
                    // The same message object is reused for every tenant, so the views and
                    // attachments added in the previous iteration are removed before this tenant's
                    // content is added.
                    for(int i = mailMessage.AlternateViews.Count - 1; i >= 0; i--)
                    {
                        mailMessage.AlternateViews.RemoveAt(i);
                    }

                    for(int i = mailMessage.Attachments.Count - 1; i >= 0; i--)
                    {
                        mailMessage.Attachments.RemoveAt(i);
                    }

                    List<string> emails = new List<string>();

                    // Each tenant's recipients are read through a separate connection opened from
                    // that tenant's connection string.
                    using(SqlConnection conn = new SqlConnection(tenant.ConnectionString))
                    {
                        conn.Open();

                        // A sendTo of 1 selects all administrator emails, and 2 selects all user
                        // emails. Any other value throws while the first tenant is being
                        // processed, before any mail is sent.
                        switch(sendTo)
                        {
                            case 1:
                                emails = News.GetAllAdministratorsEmails(conn);
                                break;
                            case 2:
                                emails = News.GetAllUsersEmails(conn);
                                break;
                            default:
                                throw new WsApiOperationException("Unrecognized value for parameter 'sendTo'.");
                        }

                        if(emails.Count > 0)
                        {
                            // The language index is worked out with no person, and the culture set
                            // here shapes the bodies built below.
                            int langId = LangIndex(null);
                            SetCulture(null, langId);

                            // The link base is read from the tenant's own database. For example,
                            // with newsId 7 and current tenant 3, the link ends in
                            // /ProviderNews/7?providerId=3.
                            string newsLink = string.Format(
                                "{0}/ProviderNews/{1}?providerId={2}",
                                Mimerex.Global.Db.GetWebAppUrl(conn, null),
                                newsId,
                                currentTenantId);
                            string bodyText = News.BuildTextBody(news, newsLink);
                            string bodyHtml = News.BuildHtmlBody(news, newsLink);

                            List<LinkedResourceAttachment> linkedResources = new List<LinkedResourceAttachment>();
                            bodyHtml = Act.EncodeEmbeddedPictures(ref bodyHtml, ref linkedResources);

                            Mail.AddContentToEmail(ref mailMessage, bodyText, bodyHtml, linkedResources, docs.Tables["Document"]);
                            Mail.SendMailAsBccInBatches(mailMessage, emails);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check basic properties of current database and return value true if they are equal.
        /// </summary>
        /// <param name="serverName">Name of server.</param>
        /// <param name="dbName">Name of database.</param>
        /// <returns>
        /// Return true value if all given properties are same as properties of current database.
        /// Return false value if any properties are not same.
        /// </returns>
        ///<exception cref = "WsApiOperationException" ></exception>
        [WebMethod]
        public bool IsConnectedToDb(string serverName, string dbName)
        {
            AuthenticateRequest();
            String serverInstanceName = String.Empty;
            String databaseName = String.Empty;
            using(var connScope = MimerexContext.GetConnectionScope())
            {
                try
                {
                    Database.CheckVersion();
                    // SERVERPROPERTY('ServerName') includes the instance name for a named
                    // instance, so serverName must be passed in that same form to match.
                    using(SqlCommand cmd = new SqlCommand(@"SELECT SERVERPROPERTY('ServerName') AS [ServerInstanceName], DB_NAME() AS [DatabaseName]", connScope.LegacyConnection, connScope.LegacyTransaction))
                    {
                        using(SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while(reader.Read())
                            {
                                serverInstanceName = reader["ServerInstanceName"].ToString();
                                databaseName = reader["DatabaseName"].ToString();
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    throw new WsApiOperationException("Exception during IsConnectedToDb", e);
                }
            }

            // Both values are compared with ordinal, case-sensitive string equality, and both must
            // match for true to be returned.
            return serverInstanceName == serverName && databaseName == dbName;
        }

        /// <summary>
        /// Check if user has sla and access to section.
        /// </summary>
        /// <param name="personId">Id of person to be checked.</param>
        /// <param name="sectionId">Id of section to be checked.</param>
        /// <returns>
        /// Return true value if access is allowed.
        /// Return false value if access is not allowed.
        /// </returns>
        [WebMethod]
        public bool HasPersonSlaInSection(int personId, int sectionId)
        {
            AuthenticateRequest();

            using(var connScope = MimerexContext.GetConnectionScope())
            {
                Database.CheckVersion();
                // No try block is used, so exceptions reach the client without being wrapped.
                return Mimerex.Global.Person.HasSlaInSection(personId, sectionId, connScope.LegacyConnection, connScope.LegacyTransaction);
            }
        }

        [WebMethod]
        public int CreateTicketRelation(int beginTicketId, int endTicketId, int ticketRelationTypeId, int personId)
        {
            AuthenticateRequest();

            var currentPerson = GetCallingPersonId();
            if(currentPerson != null)
            {
                ApiUtils.SetCurrentUser(currentPerson);

                // The caller must be able to read both tickets and must be in the solver team of
                // at least one of them.
                if(!PersonRights.CanReadTicket((int)currentPerson, beginTicketId) ||
                    !PersonRights.CanReadTicket((int)currentPerson, endTicketId) ||
                    (!PersonRights.IsTicketSolverTeamMember((int)currentPerson, beginTicketId) && !PersonRights.IsTicketSolverTeamMember((int)currentPerson, endTicketId)))
                {
                    throw new WsApiOperationException("User does not have permission to create ticket relation.");
                }
                // A resolved caller replaces the personId the client sent.
                personId = (int)currentPerson;
            }

            // The zero checks run after the rights checks and outside the try block, so this
            // ArgumentException is not wrapped.
            if(beginTicketId == 0 || endTicketId == 0 || ticketRelationTypeId == 0)
            {
                throw new ArgumentException("Arguments beginTicketId, endTicketId and ticketRelationTypeId have to be filled in.");
            }

            try
            {
                Database.CheckVersion();

                // A personId of 0 falls back to the system person, who then becomes the current
                // user and the creator of the relation.
                if(personId == 0)
                    personId = API.Common.Person.GetSystem().iPersonId;

                ApiUtils.SetCurrentUser(personId);
                return Relation.Create(beginTicketId, endTicketId, ticketRelationTypeId, personId);
            }
            catch(Exception e)
            {
                throw new WsApiOperationException("Exception during CreateTicketRelation", e);
            }
        }

        #endregion
    }
}
