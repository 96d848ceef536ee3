/*
 * Exposes person administration, audit logging, periodic alert sending and reading of a ticket's
 * acts as web methods, plus mail helpers that queue outgoing messages and record them as acts with
 * stored documents. Most web methods first authenticate the request and resolve the calling
 * person. When a person is found, they set that person as the current user and check a global
 * administer-persons role or a ticket read right, then check the database version and call the API
 * layer, and several wrap failures in WsApiOperationException. Both SendMail overloads return
 * early when no SMTP client is configured, queue the message, and then, if asked, resolve a sender
 * person by address and create an act. The System.Net overload also stores linked resources and
 * attachments through InsertDocument and the final HTML through InsertDocumentHtml.
 */
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.Global;
using Mimerex.Helpdesk.Exceptions;
using Mimerex.Helpdesk.Infrastructure;
using Database = Mimerex.Helpdesk.Infrastructure.Database;
using Mimerex.Helpdesk.PeriodicAlerts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Services;
using Rebex.Mime.Headers;
using Act = Mimerex.API.Common.Act;
using WsModel = Mimerex.API.ExternService.WebService.Model;
using ApiUtils = Mimerex.API.Common.Utils;
using Mimerex.API.Common;
using Person = Mimerex.API.Common.Person;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;

namespace Mimerex.Helpdesk
{
    public partial class HelpdeskWebService : System.Web.Services.WebService, Mimerex.API.ExternService.WebService.ISDWebService
    {
        /// <summary>
        /// Creates a person and returns the new id. The empty-name check runs before the rights
        /// check, so a blank name is rejected even for callers without rights. Rights are checked
        /// only when a calling person is resolved; with no calling person the creation proceeds
        /// with a null current user.
        /// </summary>
        [WebMethod]
        public int CreatePerson(string fullName, string login, string email, string phone, string personalNumber)
        {
            AuthenticateRequest();

            // IsNullOrWhiteSpace rejects null, "" and names made only of whitespace; this throw
            // sits outside the try, so the caller gets this message directly rather than wrapped.
            if (String.IsNullOrWhiteSpace(fullName))
            {
                throw new WsApiOperationException("Name cannot be empty.");
            }

            int? currentUser = GetCallingPersonId();
            if (currentUser != null)
            {
                ApiUtils.SetCurrentUser(currentUser);

                // The role check throws before any database work, and because it is outside the
                // try the permission message reaches the caller unwrapped.
                if (!PersonRights.HaveGlobalRole(currentUser.Value, RoleBehavior.BehaviorId.AdministerPersons))
                {
                    throw new WsApiOperationException("User does not have permission to create a person.");
                }
            }

            try
            {
                // CheckVersion runs inside the try, so a version mismatch is reported as a wrapped
                // WsApiOperationException.
                Database.CheckVersion();

                ApiUtils.SetCurrentUser(currentUser);
                // The person is created before the audit record is written, so a failing audit
                // write cannot block the creation.
                int newPersonId = API.Common.Person.Create(fullName, login, email, phone, personalNumber);

                try
                {
                    // Audit properties are name, email, login and the new id, in that order; email
                    // and login are passed as given and may be null.
                    var messageProps = new List<KeyValuePair<string, string>>();
                    messageProps.Add(new KeyValuePair<string, string>("Name", fullName));
                    messageProps.Add(new KeyValuePair<string, string>("Email", email));
                    messageProps.Add(new KeyValuePair<string, string>("Login", login));
                    messageProps.Add(new KeyValuePair<string, string>("ID", newPersonId.ToString()));
                    // Any exception here is caught just below, so the method still returns the id
                    // of the person that already exists.
                    AuditLog.LogAuditRecord(AuditLog.MessageType.WsCreatePerson, messageProps, true);
                }
                catch (Exception)
                {
                    // Neni zatím důležité, aby se vraceli do externí aplikace chyby související s logem událostí.
                }

                return newPersonId;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception; this catches failures
                // from CheckVersion and Person.Create alike.
                throw new WsApiOperationException("Exception during CreatePerson", ex);
            }
        }
        /// <summary>
        /// Adds a person to the group identified by roleId. It uses the same gate as CreatePerson:
        /// the administer-persons role is required only when a calling person is resolved, and any
        /// failure after the gate is wrapped.
        /// </summary>
        [WebMethod]
        public void AddPersonToGroup(int personId, int roleId)
        {
            AuthenticateRequest();

            int? currentUser = GetCallingPersonId();
            if (currentUser != null)
            {
                ApiUtils.SetCurrentUser(currentUser);

                if (!PersonRights.HaveGlobalRole(currentUser.Value, RoleBehavior.BehaviorId.AdministerPersons))
                {
                    throw new WsApiOperationException("User does not have permission to add a user to a group.");
                }
            }

            try
            {
                Database.CheckVersion();

                ApiUtils.SetCurrentUser(currentUser);
                // Any exception from Person.AddToGroup reaches the caller wrapped, with this
                // method's name in the message.
                API.Common.Person.AddToGroup(personId, roleId);
            }
            catch (Exception ex)
            {
                throw new WsApiOperationException("Exception during AddPersonToGroup", ex);
            }
        }
        /// <summary>
        /// Reports whether the person belongs to the group; it is guarded like the other membership
        /// methods, so even this read needs the administer-persons role when a caller is resolved.
        /// </summary>
        [WebMethod]
        public bool IsPersonMemberOfGroup(int personId, int roleId)
        {
            AuthenticateRequest();

            int? currentUser = GetCallingPersonId();
            if (currentUser != null)
            {
                ApiUtils.SetCurrentUser(currentUser);

                if (!PersonRights.HaveGlobalRole(currentUser.Value, RoleBehavior.BehaviorId.AdministerPersons))
                {
                    throw new WsApiOperationException("User does not have permission to check a membership of a person.");
                }
            }

            try
            {
                Database.CheckVersion();

                ApiUtils.SetCurrentUser(currentUser);
                return API.Common.Person.IsMemberOfGroup(personId, roleId);
            }
            catch (Exception ex)
            {
                throw new WsApiOperationException("Exception during IsPersonMemberOfGroup", ex);
            }
        }
        /// <summary>
        /// Removes the person from the group, with the same gate and wrapping as AddPersonToGroup.
        /// </summary>
        [WebMethod]
        public void RemovePersonFromGroup(int personId, int roleId)
        {
            AuthenticateRequest();

            int? currentUser = GetCallingPersonId();
            if (currentUser != null)
            {
                ApiUtils.SetCurrentUser(currentUser);

                if (!PersonRights.HaveGlobalRole(currentUser.Value, RoleBehavior.BehaviorId.AdministerPersons))
                {
                    throw new WsApiOperationException("User does not have permission to remove a user from a group.");
                }
            }

            try
            {
                Database.CheckVersion();

                ApiUtils.SetCurrentUser(currentUser);
                API.Common.Person.RemoveFromGroup(personId, roleId);
            }
            catch (Exception ex)
            {
                throw new WsApiOperationException("Exception during RemovePersonFromGroup", ex);
            }
        }
        /// <summary>
        /// Writes an audit record of the given type with the caller's properties plus the client's
        /// host address. No role check is made; the calling person, or null, is only set as the
        /// current user before logging.
        /// </summary>
        [WebMethod]
        public void LogAuditRecord(int messageType, WsModel.KeyValue[] properties)
        {
            AuthenticateRequest();

            try
            {
                ApiUtils.SetCurrentUser(GetCallingPersonId());
                // Concat appends one extra pair keyed "WS client address" after the caller's
                // pairs, so two input pairs become three. A null properties array throws here and
                // is reported wrapped. The projection to KeyValuePair is lazy and runs when
                // LogAuditRecord enumerates it.
                var messageProps = from item in properties.Concat(new WsModel.KeyValue[] { new WsModel.KeyValue() { Key = "WS client address", Value = Context.Request.UserHostAddress } }) select new KeyValuePair<string, string>(item.Key, item.Value);
                AuditLog.LogAuditRecord((AuditLog.MessageType)messageType, messageProps);
            }
            catch (Exception ex)
            {
                throw new WsApiOperationException("Exception during LogAuditRecord", ex);
            }
        }

        /// <summary>
        /// Runs one periodic alert inside a single transaction. With no SMTP client configured it
        /// returns without processing the alert or logging anything.
        /// </summary>
        [WebMethod]
        public void SendPeriodicAlert(int alertId)
        {
            AuthenticateRequest();

            // The connection scope is opened before the SMTP check and disposed on every path,
            // including the early return.
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                Database.CheckVersion();

                if (Mail.GetSmtpClient() == null)
                {
                    return;
                }

                // The transaction starts only after the SMTP check, so the early return never has
                // a transaction to roll back.
                scope.BeginTransaction();

                var periodicAlertProcessor = new PeriodicAlertProcessor(alertId);

                try
                {
                    periodicAlertProcessor.ProcessQueryAndSendAlerts();
                    // The alert's stored error message is cleared inside the same transaction as
                    // the send, so it is removed only if the whole run commits.
                    periodicAlertProcessor.RemoveErrorMessage();
                    scope.CommitTransaction();
                }
                catch (Exception ex)
                {
                    // Rollback comes before LogErrorMessage, so the error record is written after,
                    // and outside, the rolled-back work; the exception is then rethrown wrapped.
                    scope.RollbackTransaction();

                    periodicAlertProcessor.LogErrorMessage(ex.Message);
                    throw new WsApiOperationException("Exception during SendPeriodicAlert", ex);
                }
            }
        }
        /// <summary>
        /// Returns a caller-defined list of persons as rows of values. The columns, filter and
        /// sorting strings go to Person.GetCustomList, and ListOfDynamicToArrayOfArray flattens the
        /// result. There is no try here, so version or query errors reach the caller unwrapped, and
        /// CheckVersion runs before the rights check.
        /// </summary>
        [WebMethod]
        public object[][] GetPersonList(string columns, string filterCondition, string sorting)
        {
            AuthenticateRequest();
            Database.CheckVersion();

            int? currentUser = GetCallingPersonId();
            if (currentUser != null)
            {
                ApiUtils.SetCurrentUser(currentUser);

                if (!PersonRights.HaveGlobalRole(currentUser.Value, RoleBehavior.BehaviorId.AdministerPersons))
                {
                    throw new WsApiOperationException("User does not have permission to get person list.");
                }
            }

            ApiUtils.SetCurrentUser(currentUser);
            return ListOfDynamicToArrayOfArray(Person.GetCustomList(columns, filterCondition, sorting));
        }
        /// <summary>
        /// Returns the ids of the groups the person belongs to, as an array, behind the same
        /// administer-persons gate as the membership methods.
        /// </summary>
        [WebMethod]
        public int[] GetPersonGroupList(int personId)
        {
            AuthenticateRequest();

            int? currentUser = GetCallingPersonId();
            if (currentUser != null)
            {
                ApiUtils.SetCurrentUser(currentUser);

                if (!PersonRights.HaveGlobalRole(currentUser.Value, RoleBehavior.BehaviorId.AdministerPersons))
                {
                    throw new WsApiOperationException("User does not have permission to get person group list.");
                }
            }

            try
            {
                Database.CheckVersion();

                ApiUtils.SetCurrentUser(currentUser);
                return Person.GetGroupMembership(personId, true).ToArray();
            }
            catch (Exception ex)
            {
                throw new WsApiOperationException("Exception during GetPersonGroupList", ex);
            }
        }
        /// <summary>
        /// Returns a list of tickets as rows of values. No rights check is made here; the calling
        /// person id, possibly null, goes to GetCustomTicketList with the locale and maxRecord, and
        /// errors are not wrapped.
        /// </summary>
        [WebMethod]
        public object[][] GetTicketList(string columns, string filterCondition, string sorting, int localeId, int maxRecord)
        {
            AuthenticateRequest();
            Database.CheckVersion();

            int? currentUser = GetCallingPersonId();
            ApiUtils.SetCurrentUser(currentUser);

            return ListOfDynamicToArrayOfArray(Tickets.GetCustomTicketList(columns, filterCondition, sorting, localeId, maxRecord, currentUser));
        }
        /// <summary>
        /// Returns the acts of a ticket in creation order, filtered by what the calling person may
        /// see and by displayMode. A resolved caller must pass CanReadTicket; with no caller the id
        /// becomes 0.
        /// </summary>
        [WebMethod]
        public WsModel.ActInfo[] GetTicketActList(int ticketId, int displayMode, int localeId)
        {
            AuthenticateRequest();

            int? currentUser = GetCallingPersonId();
            if (currentUser != null)
            {
                ApiUtils.SetCurrentUser(currentUser);

                if (!PersonRights.CanReadTicket(currentUser.Value, ticketId))
                {
                    throw new WsApiOperationException("User does not have permission to read the ticket.");
                }
            }
            else
            {
                // 0 is the value the SQL tests with @personId=0; it switches off the per-person
                // visibility conditions but not the displayMode, locale or removed-ticket filters.
                currentUser = 0;
            }

            var actInfos = new List<WsModel.ActInfo>();

            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                Database.CheckVersion();

                // Each row is one act of the ticket, oldest first. HtmlText comes from tAct for
                // ordinary acts and from the approval item's notes for approval acts. From joins
                // name N and address E: with no angle brackets in E it gives "N <E>", if E
                // contains "<" just E, and if only one is set just that one. To follows a similar
                // pattern but drops E when it equals the name. For a @personId other than 0, each
                // row must meet one visibility condition, such as the caller being sender,
                // recipient or solver.
                var sql = @"
select k.sActKind as ActKind,
       va.dAct as Created, 
	   va.sAct as [Subject], 
	   va.mActNotice as PlainText, 
	   (case when va.iActId is not null then a.ActHtml
			 when va.liActHdTicketApprovalItemId is not null then tai.ApprovalItemNotesHtml
			 else null
       end) as HtmlText,
	   (case when va.sActFrom is null and va.sActFromEmail is null then null 
             else((case when va.sActFromEmail not like '%<%' or va.sActFromEmail is null then isnull(va.sActFrom, '') 
                        else '' end) + 
                  (case when va.sActFrom is not null and va.sActFromEmail is not null and va.sActFromEmail not like '%<%' then ' <' 
                        else '' end) + 
                  isnull(va.sActFromEmail, '') + 
                  (case when va.sActFrom is not null and va.sActFromEmail is not null and va.sActFromEmail not like '%>%' then '>' 
                        else '' end)) 
       end) as [From],
	   (case when va.sActTo is null and va.sActToEmail is null then null 
             else((case when va.sActToEmail not like '%<%' or va.sActToEmail is null then va.sActTo 
                        else '' end) + 
                  (case when va.sActTo is not null and va.sActToEmail is not null and va.sActTo != va.sActToEmail and va.sActToEmail not like '%<%' then ' <' 
                        else '' end) + 
                  (case when va.sActTo != va.sActToEmail then va.sActToEmail 
                        else '' end) + 
                  (case when va.sActTo is not null and va.sActToEmail is not null and va.sActTo != va.sActToEmail and va.sActToEmail not like '%>%' then '>' 
                        else '' end)) 
       end) as [To],
	   va.sActCc as Cc,
	   va.nActWorkHours as WorkHours,
	   va.nActTravelHours as TravelHours,
	   va.nActTravelKm as TravelKm
from vAct va
left join tActKind k on k.iActKindId = va.liActKindId
left join tAct a on a.iActId = va.iActId
left join tHdTicketApprovalItem tai on tai.iHdTicketApprovalItemId = va.liActHdTicketApprovalItemId
left join tHdTicket hdt on va.liActHdTicketId = hdt.iHdTicketId
left join vHdTicketPersonRead rights on rights.liHdTicketId=hdt.iHdTicketId and rights.liPersonId=@personId
left join tPerson p on p.iPersonId = va.liActFromPersonId
left join (select distinct liDocumentActId from tDocument) d on d.liDocumentActId=va.iActId
where va.liActHdTicketId = @ticketId 
        and (va.ActLocaleId = (select iDbLocaleId from tDb) or va.ActLocaleId is null)
        and (hdt.dHdTicketRemoved is null)
        and ((@personId=0) 
            or ((va.UserRead=1 and rights.OnlyRequester = 1)
                or (va.liActFromPersonId = @personId and (va.liActKindId != 9 or va.RelationId is not null)) 
                or (va.liActToPersonId = @personId)
                or (hdt.liHdTicketSolverPersonId = @personId)
                or va.liActHdTicketApprovalItemId is not null
                or rights.OnlyRequester = 0))
	    and ((@displayMode = 0) or ((@displayMode=1) and (va.iActId = liHdTicketStartingActId
		    or (va.liActKindId IN (2, 3, 4, 5, 6, 7, 8, 10)) 
            or (va.liActKindId = 1 and p.bPersonSystem = 0) 
            or (va.liActKindId = 9 and va.ActOperationId in (2, 3, 4, 5, 6, 7, 9, 10, 11, 13) and (va.mActNotice is not null or d.liDocumentActId is not null)) 
		    or (va.liActKindId = 9 and va.ActOperationId = 14))))
order by va.dAct Asc";

                // The command shares the scope's legacy connection and transaction object, so it
                // runs in the same session as other commands in this scope.
                using (var selectActs = new System.Data.SqlClient.SqlCommand(sql, scope.LegacyConnection, scope.LegacyTransaction))
                {
                    // currentUser is never null here: it is either the caller's id or the 0 set
                    // above.
                    selectActs.Parameters.Add("@personId", System.Data.SqlDbType.Int).Value = currentUser;
                    selectActs.Parameters.Add("@displayMode", System.Data.SqlDbType.Int).Value = displayMode;
                    selectActs.Parameters.Add("@ticketId", System.Data.SqlDbType.Int).Value = ticketId;

                    using (var reader = selectActs.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // String columns go through ToString, so a NULL ActKind, Subject,
                            // HtmlText, From, To or Cc arrives as an empty string, while NULL
                            // hours and kilometres become 0. Created is read with GetDateTime,
                            // which needs a non-null value.
                            actInfos.Add(new WsModel.ActInfo(reader["ActKind"].ToString(),
                                                             reader.GetDateTime(reader.GetOrdinal("Created")),
                                                             reader["Subject"].ToString(),
                                                             reader["PlainText"].ToString(),
                                                             reader["HtmlText"].ToString(),
                                                             reader["From"].ToString(),
                                                             reader["To"].ToString(),
                                                             reader["Cc"].ToString(),
                                                             !reader.IsDBNull(reader.GetOrdinal("WorkHours")) ? reader.GetDouble(reader.GetOrdinal("WorkHours")) : 0,
                                                             !reader.IsDBNull(reader.GetOrdinal("TravelHours")) ? reader.GetDouble(reader.GetOrdinal("TravelHours")) : 0,
                                                             !reader.IsDBNull(reader.GetOrdinal("TravelKm")) ? reader.GetDouble(reader.GetOrdinal("TravelKm")) : 0));
                        }
                    }
                }
            }
            return actInfos.ToArray();
        }

        /// <summary>
        /// Builds a Rebex message and queues it with the given priority. When createAct is set, it
        /// also records the message as an act on the ticket and returns the act id. It returns -1
        /// without doing anything when no SMTP client is configured, and 0 when the mail is queued
        /// without an act. A null recipients sequence throws in the foreach, while a null cc is
        /// skipped.
        /// </summary>
        public int SendMail(int ticketId, string from, IEnumerable<string> recipients, IEnumerable<string> cc, string subject, string body, bool createAct, bool notification, int priority = (int)API.Common.Email.MailQueuePriority.Normal)
        {
            if (Mail.GetSmtpClient() == null)
            {
                return -1;
            }

            int newActId = 0;
            var msg = new Rebex.Mail.MailMessage();

            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                // An empty from falls back to the e-mail of the ticket's section. If the ticket or
                // section is missing or the address is NULL, the scalar is null or DBNull, the
                // is-string test fails, and From stays unset.
                if (string.IsNullOrEmpty(from))
                {
                    using (var sectionEmailCmd = new System.Data.SqlClient.SqlCommand("select sHdSectionEmail from tHdSection where iHdSectionId = (select T.liHdTicketHdSectionId from tHdTicket T where iHdTicketId = @ticketId)", scope.LegacyConnection, scope.LegacyTransaction))
                    {
                        sectionEmailCmd.Parameters.Add("@ticketId", System.Data.SqlDbType.Int).Value = ticketId;
                        object sectionEmailResult = sectionEmailCmd.ExecuteScalar();

                        if (sectionEmailResult is string)
                        {
                            msg.From = new Rebex.Mime.Headers.MailAddress(sectionEmailResult.ToString());
                        }
                    }
                }
                else
                {
                    msg.From = new Rebex.Mime.Headers.MailAddress(from);
                }

                foreach (var recipient in recipients)
                {
                    msg.To.Add(new Rebex.Mime.Headers.MailAddress(recipient));
                }

                if (cc != null)
                {
                    foreach (var ccItem in cc)
                    {
                        msg.CC.Add(new Rebex.Mime.Headers.MailAddress(ccItem));
                    }
                }

                // An empty subject is replaced by the ticket's message tag and name joined by a
                // space. Under SQL Server's default null concatenation a NULL part makes the whole
                // value NULL, and the subject then stays unset. Both paths cut the subject with
                // Remove, which keeps its first SUBJECT_MAX_LENGHT characters.
                if (string.IsNullOrEmpty(subject))
                {
                    using (var cmdTicket = new System.Data.SqlClient.SqlCommand("select sHdTicketMessageTag + ' ' + sHdTicket as ticketName from tHdTicket where iHdTicketId = @ticketId", scope.LegacyConnection, scope.LegacyTransaction))
                    {
                        cmdTicket.Parameters.Add("@ticketId", System.Data.SqlDbType.Int).Value = ticketId;
                        using (var reader = cmdTicket.ExecuteReader())
                        {
                            if (reader.Read() && reader["ticketName"] != DBNull.Value)
                            {
                                // Limit velikosti hlavičky e-mailu je 998 znaků.
                                var subj = reader["ticketName"].ToString();
                                msg.Subject = subj.Length > SUBJECT_MAX_LENGHT ? subj.Remove(SUBJECT_MAX_LENGHT) : subj;
                            }
                        }
                    }
                }
                else
                {
                    msg.Subject = subject.Length > SUBJECT_MAX_LENGHT ? subject.Remove(SUBJECT_MAX_LENGHT) : subject;
                }

                // Singleline lets . match newlines and IgnoreCase accepts upper-case tags, so
                // "<HTML>\n<body>x</body></html>" counts as HTML, while a fragment like "<p>x</p>"
                // without html and body tags is treated as plain text.
                var regex = new Regex(".*<html.*>.*<body.*>.*</body>.*</html>.*", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                bool isHtmlBody = regex.IsMatch(body);
                // For HTML, StringLib.StripHtml derives the plain part and the original is kept as
                // the HTML part. For plain text, the HTML part is an empty string in the message
                // but null when stored on the act below.
                string plainTextBody = isHtmlBody ? StringLib.StripHtml(body) : body;
                Mail.AddContentToEmail(ref msg, plainTextBody, isHtmlBody ? body : string.Empty);
                // The priority integer is cast directly to MailQueuePriority; the message is
                // queued here, not sent.
                API.Common.Email.Queue(msg, (API.Common.Email.MailQueuePriority)priority);

                if (createAct)
                {
                    // The single-row query returns the first active person whose primary or second
                    // e-mail matches From case-insensitively, a matching active section name, and
                    // the first guest person. A person match wins, and with neither a person nor a
                    // section match the guest person is used. When From is only a section address,
                    // personId stays 0 and the system person is used below.
                    int personId = 0;
                    using (var getSenderTypeCmd = new System.Data.SqlClient.SqlCommand(@"SELECT 
	                (SELECT TOP 1 iPersonId FROM tPerson WHERE (LOWER(sPersonEmail)=LOWER(@Email) or LOWER(Email2)=LOWER(@Email)) AND dPersonRemoved IS NULL) iPersonId,
	                (SELECT TOP 1 sHdSection FROM tHdSection WHERE (LOWER(sHdSectionEmail)=LOWER(@Email) AND dHdSectionRemoved IS NULL)) sHdSection,
	                (SELECT TOP 1 iPersonId FROM tPerson WHERE bPersonGuest = 1) HostId", scope.LegacyConnection, scope.LegacyTransaction))
                    {
                        // Without a From address the parameter is an empty string, so a person or
                        // section match then depends on rows with empty addresses; otherwise the
                        // guest person is chosen.
                        getSenderTypeCmd.Parameters.Add("@Email", System.Data.SqlDbType.NVarChar, 255).Value = msg.From?.FirstOrDefault()?.Address ?? string.Empty;
                        using (var reader = getSenderTypeCmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                if (reader["iPersonId"] != DBNull.Value)
                                {
                                    personId = int.Parse(reader["iPersonId"].ToString());
                                }
                                else if (reader["sHdSection"] == DBNull.Value)
                                {
                                    personId = int.Parse(reader["HostId"].ToString());
                                }
                            }
                        }
                    }
                    // Reached when the sender address belongs to a section rather than to a
                    // person.
                    if (personId == 0)
                    {
                        personId = API.Common.Person.GetSystem().iPersonId;
                    }
                    // The act stores the truncated subject, the plain body, the HTML only when the
                    // body was detected as HTML, the sender's display name and address, To and Cc
                    // joined with "; ", the current UTC time, and the Notification or Email kind
                    // depending on notification.
                    newActId = global::Mimerex.API.Common.Act.CreateAct(ticketId, personId, msg.Subject, plainTextBody, isHtmlBody ? body : null, msg.From?.FirstOrDefault()?.DisplayName, msg.From?.FirstOrDefault()?.Address, string.Join("; ", msg.To), string.Join("; ", msg.CC), DateTime.UtcNow, notification ? (int)tActKind.ActKind.Notification : (int)tActKind.ActKind.Email);
                }
            }

            return newActId;
        }

        /// <summary>
        /// Follows the other overload's flow for a System.Net message, but returns 0 rather than -1
        /// when no SMTP client exists and does not fill in From or Subject. When it creates an act,
        /// it also stores the message's linked resources and attachments as documents of that act
        /// and the final HTML on the act.
        /// </summary>
        public int SendMail(System.Net.Mail.MailMessage msg, int ticketId, bool createAct, bool notification, int priority = (int)API.Common.Email.MailQueuePriority.Normal)
        {
            if (Mail.GetSmtpClient() == null)
            {
                return 0;
            }

            int newActId = 0;

            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                API.Common.Email.Queue(msg, (API.Common.Email.MailQueuePriority)priority);

                if (createAct)
                {
                    int personId = 0;
                    using (var getSenderTypeCmd = new System.Data.SqlClient.SqlCommand(@"SELECT 
	                (SELECT TOP 1 iPersonId FROM tPerson WHERE (LOWER(sPersonEmail)=LOWER(@Email) or LOWER(Email2)=LOWER(@Email)) AND dPersonRemoved IS NULL) iPersonId,
	                (SELECT TOP 1 sHdSection FROM tHdSection WHERE (LOWER(sHdSectionEmail)=LOWER(@Email) AND dHdSectionRemoved IS NULL)) sHdSection,
	                (SELECT TOP 1 iPersonId FROM tPerson WHERE bPersonGuest = 1) HostId", scope.LegacyConnection, scope.LegacyTransaction))
                    {
                        getSenderTypeCmd.Parameters.Add("@Email", System.Data.SqlDbType.NVarChar, 255).Value = msg.From.Address;
                        using (var reader = getSenderTypeCmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                if (reader["iPersonId"] != DBNull.Value)
                                {
                                    personId = int.Parse(reader["iPersonId"].ToString());
                                }
                                else if (reader["sHdSection"] == DBNull.Value)
                                {
                                    personId = int.Parse(reader["HostId"].ToString());
                                }
                            }
                        }
                    }
                    if (personId == 0)
                    {
                        personId = API.Common.Person.GetSystem().iPersonId;
                    }

                    string bodyPlain = null;
                    string bodyHtml = null;

                    // Each alternate view is rewound before reading, so its whole content is read
                    // regardless of earlier reads, and it is decoded with the view's own charset.
                    // If several views share a media type, the last one wins.
                    foreach (var alternateView in msg.AlternateViews)
                    {
                        var alternateViewContentStream = alternateView.ContentStream;
                        alternateViewContentStream.Seek(0, System.IO.SeekOrigin.Begin);
                        var alternateViewContent = new System.IO.StreamReader(alternateViewContentStream, System.Text.Encoding.GetEncoding(alternateView.ContentType.CharSet)).ReadToEnd();
                        if (alternateView.ContentType.MediaType == "text/plain")
                        {
                            bodyPlain = alternateViewContent;
                        }
                        else if (alternateView.ContentType.MediaType == "text/html")
                        {
                            bodyHtml = alternateViewContent;
                        }
                    }
                    // Only when no alternate view gave text does the code fall back to msg.Body,
                    // putting it in the HTML or plain slot according to IsBodyHtml.
                    if (string.IsNullOrEmpty(bodyPlain) && string.IsNullOrEmpty(bodyHtml))
                    {
                        if (msg.IsBodyHtml == true)
                        {
                            bodyHtml = msg.Body;
                        }
                        else
                        {
                            bodyPlain = msg.Body;
                        }
                    }

                    // The act is created with the HTML as it was before cid rewriting;
                    // InsertDocumentHtml writes the rewritten HTML afterwards.
                    newActId = global::Mimerex.API.Common.Act.CreateAct(ticketId, personId, msg.Subject, bodyPlain, bodyHtml, msg.From.DisplayName, msg.From.Address, string.Join("; ", msg.To), string.Join("; ", msg.CC), DateTime.UtcNow, notification ? (int)tActKind.ActKind.Notification : (int)tActKind.ActKind.Email);

                    // Every linked resource becomes a document of the new act, named by its
                    // content id, and references in the HTML are rewritten to the new document id.
                    // "[$cid:X$]" is replaced first, then bare "cid:X", so both become
                    // "[$cid:12$]" for document 12. In the reverse order, "[$cid:X$]" would turn
                    // into "[$[$cid:12$]$]".
                    foreach (var alternateView in msg.AlternateViews)
                    {
                        int documentId = -1;
                        foreach (System.Net.Mail.LinkedResource linkedResource in alternateView.LinkedResources)
                        {
                            documentId = InsertDocument(newActId, linkedResource.ContentId, linkedResource.ContentType.MediaType, linkedResource.ContentStream);
                            if (bodyHtml != null)
                            {
                                bodyHtml = bodyHtml.Replace("[$cid:" + linkedResource.ContentId + "$]", "[$cid:" + documentId + "$]");
                                bodyHtml = bodyHtml.Replace("cid:" + linkedResource.ContentId, "[$cid:" + documentId + "$]");
                            }
                            // The HTML is saved after each resource, so the stored value carries
                            // all replacements made so far; a null bodyHtml makes this call do
                            // nothing.
                            InsertDocumentHtml(newActId, bodyHtml);
                        }
                    }

                    // Attachments are stored under their file names, and the HTML is saved once
                    // more afterwards, which also covers messages with attachments but no linked
                    // resources.
                    if (msg.Attachments.Count > 0)
                    {
                        foreach (System.Net.Mail.Attachment attachment in msg.Attachments)
                        {
                            InsertDocument(newActId, attachment.Name, attachment.ContentType.MediaType, attachment.ContentStream);
                        }
                        InsertDocumentHtml(newActId, bodyHtml);
                    }
                }
            }

            return newActId;
        }

        /// <summary>
        /// Overwrites the act's ActHtml with the given HTML in a connection scope of its own. Null
        /// is ignored, so an existing value is kept rather than cleared.
        /// </summary>
        internal static void InsertDocumentHtml(int actId, string bodyHtml)
        {
            if (bodyHtml != null)
            {
                using (IConnectionScope scope = MimerexContext.GetConnectionScope())
                {
                    using (var updateAct = new System.Data.SqlClient.SqlCommand("update tAct set ActHtml=@actHtml where iActId = @actId", scope.LegacyConnection, scope.LegacyTransaction))
                    {
                        updateAct.Parameters.Add(new System.Data.SqlClient.SqlParameter("@actId", actId));
                        updateAct.Parameters.Add(new System.Data.SqlClient.SqlParameter("@actHtml", bodyHtml));
                        updateAct.ExecuteNonQuery();
                    }
                }
            }
        }
        /// <summary>
        /// Inserts one document row for the act and returns its new id. The insert and
        /// SCOPE_IDENTITY run in one batch, so the id is the one this insert generated in this
        /// scope. SCOPE_IDENTITY yields a numeric value, hence Convert.ToInt32. Name and content
        /// type are sent as NVarChar(255) and the stream as the Image parameter value.
        /// </summary>
        internal static int InsertDocument(int actId, string documentName, string mediaType, System.IO.Stream contentStream)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                int newDocumentId = 0;
                using (var cmdInsertDocument = new System.Data.SqlClient.SqlCommand(@"
                            insert into tDocument (liDocumentActId, sDocument, sDocumentContentType, oDocument)
                              values (@liDocumentActId, @sDocument, @sDocumentContentType, @oDocument)
                            select SCOPE_IDENTITY()", scope.LegacyConnection, scope.LegacyTransaction))
                {
                    cmdInsertDocument.Parameters.Add("@liDocumentActId", System.Data.SqlDbType.Int).Value = actId;
                    cmdInsertDocument.Parameters.Add("@sDocument", System.Data.SqlDbType.NVarChar, 255).Value = documentName;
                    cmdInsertDocument.Parameters.Add("@sDocumentContentType", System.Data.SqlDbType.NVarChar, 255).Value = mediaType;
                    cmdInsertDocument.Parameters.Add("@oDocument", System.Data.SqlDbType.Image).Value = contentStream;
                    newDocumentId = Convert.ToInt32(cmdInsertDocument.ExecuteScalar());
                }
                return newDocumentId;
            }
        }

        /// <summary>
        /// Merges three address-list strings into one Rebex collection in the order To, CC, From.
        /// The MailAddressCollection constructor parses each string, and the CC and From addresses
        /// are appended one by one after those of To.
        /// </summary>
        protected static Rebex.Mime.Headers.MailAddressCollection CombineMailAddressList(string To, string CC, string From)
        {
            var mailCollection = new Rebex.Mime.Headers.MailAddressCollection(To);

            var ccCC = new Rebex.Mime.Headers.MailAddressCollection(CC);
            foreach (Rebex.Mime.Headers.MailAddress ccMail in ccCC)
            {
                mailCollection.Add(ccMail);
            }


            var fromCC = new Rebex.Mime.Headers.MailAddressCollection(From);
            foreach (Rebex.Mime.Headers.MailAddress fromMail in fromCC)
            {
                mailCollection.Add(fromMail);
            }

            return mailCollection;
        }

        /// <summary>
        /// Parses the list string into a MailAddressCollection and delegates to the overload below.
        /// </summary>
        public static Boolean ContainsMailAddress(string MailAddressList, string MailToFind)
        {
            return ContainsMailAddress(new MailAddressCollection(MailAddressList), MailToFind);
        }

        /// <summary>
        /// Parses MailToFind as a single address and tests membership with LINQ Contains using the
        /// MailComparator instance, so equality is whatever that comparer defines rather than
        /// reference equality.
        /// </summary>
        public static Boolean ContainsMailAddress(MailAddressCollection MailAddressList, string MailToFind)
        {
            var address = new Rebex.Mime.Headers.MailAddress(MailToFind);
            return MailAddressList.Contains(address, MailComparator.getInstance());
        }
    }
}
