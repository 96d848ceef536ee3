/*
 * Exposes group (role) management and a few related operations as web methods, plus private
 * helpers for HTML notification bodies, solver out-of-office lookup and converting dynamic rows to
 * arrays. Each guarded method first authenticates the request and resolves the calling person.
 * When that person is known, it sets them as the current user and requires the global MngUsr
 * behavior. The method then checks the database version and delegates to Role or TicketProcess,
 * wrapping any failure in WsApiOperationException. DeleteGroup reads the deleted role's
 * memberships before deleting it, so it can write one audit record per membership afterwards.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.ExternService.WebService;
using Mimerex.API.ExternService.WebService.Model;
using Mimerex.API.SD;
using Mimerex.Context;
using Mimerex.Helpdesk.AAD;
using Mimerex.Helpdesk.Exceptions;
using Rebex.Mime.Headers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Services;

namespace Mimerex.Helpdesk
{
    public partial class HelpdeskWebService : WebService, ISDWebService
    {
        internal static int SUBJECT_MAX_LENGHT = 160;

        protected class MailComparator : IEqualityComparer<MailAddress>
        {
            private static MailComparator Instance;

            private MailComparator()
            {
            }

            /// <summary>
            /// Lazily creates a single shared instance on first call and returns that same instance
            /// afterwards.
            /// </summary>
            public static MailComparator getInstance()
            {
                if (Instance == null)
                {
                    Instance = new MailComparator();
                }
                return Instance;
            }

            /// <summary>
            /// A null on either side makes the result false, even when both arguments are null.
            /// </summary>
            public bool Equals(MailAddress x, MailAddress y)
            {
                return x != null && y != null && x.Address.Equals(y.Address, StringComparison.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// A null address, or an address with a null Address, hashes to 0; otherwise the hash
            /// uses the same case-insensitive comparer as Equals.
            /// </summary>
            public int GetHashCode(MailAddress obj)
            {
                return obj?.Address == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.Address);
            }
        }

        /// <summary>
        /// Returns every role as a GroupInfo built from its id, name and description.
        /// </summary>
        [WebMethod]
        public GroupInfo[] GetGroupList()
        {
            AuthenticateRequest();

            int? callingPersonId = GetCallingPersonId();
            if (callingPersonId != null)
            {
                ApiUtils.SetCurrentUser(callingPersonId);

                // The rights check runs only when a calling person id was resolved; this exception
                // is thrown outside the try block, so it reaches the caller without being wrapped
                // again.
                if (!PersonRights.HaveGlobalRole(callingPersonId.Value, RoleBehavior.BehaviorId.MngUsr))
                {
                    throw new WsApiOperationException("User does not have permission to get person group list.");
                }
            }

            // Any failure from the version check or the role lookup is rethrown as
            // WsApiOperationException, with the original exception as its inner exception.
            try
            {
                Helpdesk.Infrastructure.Database.CheckVersion();
                ApiUtils.SetCurrentUser(callingPersonId);

                return Role.GetAll().Select(R => new GroupInfo(R.iRoleId, R.sRole, R.sDesc)).ToArray();
            }
            catch (Exception e)
            {
                throw new WsApiOperationException("Exception during GetGroupList", e);
            }

        }

        [WebMethod]
        public int CreateGroup(string name, string description)
        {
            AuthenticateRequest();

            int? callingPersonId = GetCallingPersonId();
            if (callingPersonId != null)
            {
                ApiUtils.SetCurrentUser(callingPersonId);

                if (!PersonRights.HaveGlobalRole(callingPersonId.Value, RoleBehavior.BehaviorId.MngUsr))
                {
                    throw new WsApiOperationException("User does not have permission to create new group.");
                }
            }

            try
            {
                Helpdesk.Infrastructure.Database.CheckVersion();
                ApiUtils.SetCurrentUser(callingPersonId);

                // Returns the integer produced by Role.Create for the new group.
                return Role.Create(name, description);
            }
            catch (Exception e)
            {
                throw new WsApiOperationException("Exception during CreateGroup", e);
            }
        }

        /// <summary>
        /// Deletes a role and writes an RMMBER audit record for each role it was a member of.
        /// </summary>
        [WebMethod]
        public void DeleteGroup(int roleId)
        {
            AuthenticateRequest();

            int? callingPersonId = GetCallingPersonId();
            if (callingPersonId != null)
            {
                ApiUtils.SetCurrentUser(callingPersonId);

                if (!PersonRights.HaveGlobalRole(callingPersonId.Value, RoleBehavior.BehaviorId.MngUsr))
                {
                    throw new WsApiOperationException("User does not have permission to delete group.");
                }
            }

            try
            {
                // Each tuple holds the deleted role's name and the name of a role that contained
                // it.
                List<Tuple<string, string>> removedMembersAndMemberOfRoleNames = new List<Tuple<string, string>>();

                using (var conn = MimerexContext.GetConnectionScope())
                {
                    Helpdesk.Infrastructure.Database.CheckVersion();

                    // Selects the rows where the deleted role is the member, not the container.
                    // Left joins keep a row even if a name is missing; that name is then read as
                    // DBNull, whose ToString gives an empty string.
                    string loadRemovedMembersQuery = @"select MEM.sRole AS removedMemberName, R.sRole as memberOfRoleName
                        from tRoleRole RR 
                        left join tRole MEM on MEM.iRoleId = RR.liRoleRoleMemberRoleId
                        left join tRole R on R.iRoleId = RR.liRoleRoleRoleId 
                        WHERE RR.liRoleRoleMemberRoleId = @roleId;";

                    using (var cmdLoadRemovedMembers = new SqlCommand(loadRemovedMembersQuery, conn.LegacyConnection, conn.LegacyTransaction))
                    {
                        cmdLoadRemovedMembers.Parameters.AddWithValue("@roleId", roleId);

                        using (var reader = cmdLoadRemovedMembers.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // With a role that belongs to two groups, this adds two tuples,
                                // and two audit records follow.
                                removedMembersAndMemberOfRoleNames.Add(new Tuple<string, string>(reader["removedMemberName"].ToString(), reader["memberOfRoleName"].ToString()));
                            }
                        }
                    }
                }

                ApiUtils.SetCurrentUser(callingPersonId);
                // Runs after the connection scope above is disposed. If it throws, the catch wraps
                // the error and no audit records are written.
                Role.Delete(roleId);

                foreach (var item in removedMembersAndMemberOfRoleNames)
                {
                    var logValues = new Dictionary<string, string>();
                    logValues.Add("Group/person", item.Item1);
                    logValues.Add("Group name", item.Item2);

                    // Logs a membership removal with the member and group names captured before
                    // the delete.
                    AuditLog.LogAuditRecord(AuditLog.MessageType.RMMBER, logValues, true);
                }
            }
            catch (Exception e)
            {
                throw new WsApiOperationException("Exception during DeleteGroup", e);
            }
        }

        /// <summary>
        /// Returns the configured client id and tenant id from AADConfig, with no database access.
        /// </summary>
        [WebMethod]
        public AzureApplicationOptions GetAzureApplicationOptions()
        {
            return new AzureApplicationOptions
            {
                ApplicationId = AADConfig.ClientId,
                TenantId = AADConfig.TenantId
            };
        }

        /// <summary>
        /// Checks the database version, then passes ticketId and recursionDepth (0 by default)
        /// straight to TicketProcess. The exception message records both arguments.
        /// </summary>
        [WebMethod]
        public void EvaluateRelatedTicketRules(int ticketId, int recursionDepth = 0)
        {
            AuthenticateRequest();

            try
            {
                Helpdesk.Infrastructure.Database.CheckVersion();
                TicketProcess.EvaluateRelatedTicketRules(ticketId, recursionDepth);
            }
            catch (Exception e)
            {
                throw new WsApiOperationException($"Exception during {nameof(EvaluateRelatedTicketRules)} ({nameof(ticketId)} = {ticketId}, {nameof(recursionDepth)} = {recursionDepth})", e);
            }
        }

        /// <summary>
        /// Wraps an HTML fragment in a full document whose style block holds the HTMLHeader
        /// property text plus a rule removing paragraph margins inside .msgbodyform.
        /// </summary>
        public string HtmlNotificationBody(string htmlBody)
        {
            string style = "";

            //Vytvorenie tela oznamu
            string notificationBody = @"<!DOCTYPE html><html><head><style>";
            style = Mimerex.API.Common.DbProperty.HTMLHeader;

            // Collapses "};." into "}.", so "a{x};.b{y}" becomes "a{x}.b{y}". The next step
            // removes CRLF line breaks from the stored style text.
            style = style.Replace("};.", "}.");
            style = style.Replace("\r\n", "");
            style += ".msgbodyform p{margin: 0px; padding: 0px;}";
            notificationBody += style;
            notificationBody += "</style></head><body>";
            notificationBody += htmlBody;
            notificationBody += "</body></html>";


            return notificationBody;
        }

        /// <summary>
        /// Reads tPerson.IsOutOfOffice for one person id.
        /// </summary>
        private bool GetIsSolverOutOfOffice(int solverId)
        {
            bool isOutOfOffice = false;

            using (var cn = MimerexContext.GetConnectionScope())
            {
                using (var command = new SqlCommand(
                    "select IsOutOfOffice from tPerson " +
                    "where iPersonId = @personId", cn.LegacyConnection, cn.LegacyTransaction))
                {
                    command.Parameters.Add("@personId", SqlDbType.Int).Value = solverId;
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // A missing row, a NULL value or a value that is not a bool all yield
                            // false.
                            isOutOfOffice = reader["IsOutOfOffice"] as bool? ?? false;
                        }
                    }
                }
            }
            return isOutOfOffice;
        }

        /// <summary>
        /// Turns each dynamic row into an array of its values. Every item must be castable to
        /// IDictionary&lt;string, object&gt;, or the cast throws InvalidCastException.
        /// </summary>
        private object[][] ListOfDynamicToArrayOfArray(IEnumerable<dynamic> source)
        {
            // The source is enumerated twice, once here for the count and once in the loop, so
            // both passes must yield the same items.
            var result = new object[source.Count()][];
            int index = 0;
            foreach (var item in source)
            {
                // Values come out in the dictionary's enumeration order, so a row {Id=1, Name="a"}
                // becomes [1, "a"].
                result[index] = ((IDictionary<String, Object>)item).Values.ToArray();
                index++;
            }

            return result;
        }
    }
}
