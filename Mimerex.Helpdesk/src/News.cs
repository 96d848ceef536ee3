/*
 * Gathers what is needed to email a news item: the helpdesk sections it targets, recipient
 * addresses for those sections or for all users or administrators, one language for the message,
 * and plain-text and HTML bodies. Section ids from GetNewsSectionIds feed the section email
 * lookups and GetCommonLangId, while GetNews supplies the DataRow that the two body builders
 * format. Methods that take no connection open their own connection scope and run on its
 * LegacyConnection and LegacyTransaction. The two all-users and administrator lookups run on the
 * caller's connection with no transaction. All members are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace Mimerex.Helpdesk
{
    public class News
    {
        /// <summary>
        /// Returns the sections linked to a news item in NewsHdSection. A news item with no linked
        /// non-null section counts as targeting every section, so all non-removed sections are
        /// returned instead. For example, rows for sections 2 and 7 give [2, 7], and no rows give
        /// GetAllSectionIds().
        /// </summary>
        public static List<int> GetNewsSectionIds(int NewsId) {
            List<int> ret = new List<int>();
            // The fallback is only flagged here and runs after the reader and scope are disposed,
            // so the second query never runs while this reader is open.
            bool noneFound = false;

            using (Mimerex.Context.DB.IConnectionScope ConCtx = Mimerex.Context.MimerexContext.GetConnectionScope()) {

                using (SqlCommand sc = new SqlCommand(String.Format(@"
                    SELECT HdSectionId 
                    FROM NewsHdSection
                    WHERE NewsId = @NewsId
					AND HdSectionId IS NOT NULL"), ConCtx.LegacyConnection, ConCtx.LegacyTransaction)) {

                    sc.Parameters.Add(@"@NewsId", SqlDbType.Int).Value = NewsId;

                    using (SqlDataReader dr = sc.ExecuteReader()) {

                        // Rows with a null HdSectionId are filtered out in SQL, so a news item
                        // whose rows all have null sections also takes the fallback.
                        if (dr.HasRows) {
                            while (dr.Read()) {
                                ret.Add((int)dr["HdSectionId"]);
                            }
                        }
                        else {
                            noneFound = true;
                        }
                        
                    }
                }

            }

            if (noneFound)
                return GetAllSectionIds();

            return ret;
        }

        /// <summary>
        /// A section counts as present while dHdSectionRemoved is null; if none exist, the list is
        /// empty.
        /// </summary>
        public static List<int> GetAllSectionIds() {
            List<int> sectionIds = new List<int>();
            using (Mimerex.Context.DB.IConnectionScope ConCtx = Mimerex.Context.MimerexContext.GetConnectionScope()) {
                using (SqlCommand sc = new SqlCommand("select iHdSectionId from tHdSection where dHdSectionRemoved is null", ConCtx.LegacyConnection, ConCtx.LegacyTransaction)) {
                    using (SqlDataReader dr = sc.ExecuteReader()) {
                        if (dr.HasRows) {
                            while (dr.Read()) {
                                sectionIds.Add((int)dr["iHdSectionId"]);
                            }
                        }
                    }
                }
            }
            return sectionIds;

        }

        /// <summary>
        /// Collects emails of people with SLA access to any given section who are not removed, not
        /// disabled, not hidden, have PersonBehaviorId 1 and have an email. The ids are joined into
        /// the IN list as text, for example [2, 7] becomes "in (2,7)".
        /// </summary>
        public static List<string> GetSectionRequesterEmails(List<int> SectionIds) {
            List<string> ret = new List<string>();

            // An empty list would build "in ()", which is invalid SQL, so it returns early with no
            // query.
            if (SectionIds.Count == 0) {
                return ret;
            }

            using (Mimerex.Context.DB.IConnectionScope ConCtx = Mimerex.Context.MimerexContext.GetConnectionScope()) {
                using (SqlCommand sc = new SqlCommand(string.Format(@"
                    select distinct p.iPersonId, p.sPersonEmail, p.sPerson 
                    from vSlaAccess vsa
                    left join tPerson p on p.iPersonId = vsa.liSlaAccessPersonId
                    where vsa.liSlaAccessHdSectionId in (" + string.Join(",", SectionIds.ToArray()) + @")
                    and p.dPersonRemoved is null 
                    and p.bPersonAccountDisabled = 0 
                    and p.bHidden = 0 
                    and p.PersonBehaviorId = 1 
                    and p.sPersonEmail is not null"), ConCtx.LegacyConnection, ConCtx.LegacyTransaction)) {
                    using (SqlDataReader dr = sc.ExecuteReader()) {
                        while (dr.Read()) {
                            // DISTINCT covers id, email and name together, so two people sharing
                            // an address both add it.
                            ret.Add(dr["sPersonEmail"].ToString());
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Collects emails of the sections' managers, operators and solvers under the same person
        /// filter as the requester lookup. The {0} placeholder is filled three times with the same
        /// comma-joined id list.
        /// </summary>
        public static List<string> GetSectionTeamEmails(List<int> SectionIds) {

            List<string> ret = new List<string>();

            // Returns early for the same reason as the requester lookup: an empty IN list is
            // invalid SQL.
            if (SectionIds.Count == 0) {
                return ret;
            }

            using (Mimerex.Context.DB.IConnectionScope ConCtx = Mimerex.Context.MimerexContext.GetConnectionScope()) {
                // UNION ALL keeps a person listed under several roles, and the outer DISTINCT
                // collapses them to one row per person.
                using (SqlCommand sc = new SqlCommand(string.Format(@"
                select distinct p.iPersonId, p.sPersonEmail, p.sPerson 
	                from (
	                select PersonId as PersonId
	                from HdSectionManager
	                where HdSectionId in ({0})
	                union all
	                select PersonId as PersonId
	                from vHdSectionOperator
	                where HdSectionId in ({0})
	                union all
	                select PersonId as PersonId
	                from HdSectionSolver
	                where HdSectionId in ({0})) st
                left join tPerson p on  p.iPersonId = st.PersonId
                where p.dPersonRemoved is null and p.bPersonAccountDisabled = 0 and p.bHidden = 0 and p.PersonBehaviorId = 1 and p.sPersonEmail is not null",
                string.Join(",", SectionIds.ToArray())), ConCtx.LegacyConnection, ConCtx.LegacyTransaction)) {
                    using (SqlDataReader dr = sc.ExecuteReader()) {
                        while (dr.Read()) {
                            ret.Add(dr["sPersonEmail"].ToString());
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns addresses of active people holding a role whose RoleBehaviorId is 3. The primary
        /// email is used, or Email2 when it is null. A login or account name is required. The
        /// caller's connection must already be open.
        /// </summary>
        public static List<string> GetAllAdministratorsEmails(SqlConnection Con) {


            List<string> ret = new List<string>();

            using (SqlCommand sc = new SqlCommand(string.Format(@"
                select distinct isnull(p.sPersonEmail, p.Email2) sPersonEmail
                from tRolePerson rp
				join tPerson p on rp.liRolePersonPersonId = p.iPersonId
				join tRole r on rp.liRolePersonRoleId = r.iRoleId and r.RoleBehaviorId = 3
                where p.dPersonRemoved is null 
	                and p.bPersonAccountDisabled = 0 
	                and p.bHidden = 0 
	                and p.PersonBehaviorId = 1 
	                and (p.sPersonEmail is not null or p.Email2 is not null)
	                and (p.sPersonLogin is not null or p.SamAccountName is not null)"), Con)) {
                using (SqlDataReader dr = sc.ExecuteReader()) {
                    while (dr.Read()) {
                        ret.Add(dr["sPersonEmail"].ToString());
                    }
                }
            }


            return ret;
        }

        /// <summary>
        /// Same person filter as the administrator lookup but with no role join. DISTINCT runs on
        /// the resolved address, so duplicate addresses appear once.
        /// </summary>
        public static List<string> GetAllUsersEmails(SqlConnection Con) {


            List<string> ret = new List<string>();

            using (SqlCommand sc = new SqlCommand(string.Format(@"
                select distinct isnull(p.sPersonEmail, p.Email2) sPersonEmail
                from tPerson p
                where p.dPersonRemoved is null 
	                and p.bPersonAccountDisabled = 0 
	                and p.bHidden = 0 
	                and p.PersonBehaviorId = 1 
	                and (p.sPersonEmail is not null or p.Email2 is not null)
	                and (p.sPersonLogin is not null or p.SamAccountName is not null)"), Con)) {
                using (SqlDataReader dr = sc.ExecuteReader()) {
                    while (dr.Read()) {
                        ret.Add(dr["sPersonEmail"].ToString());
                    }
                }
            }


            return ret;
        }

        /// <summary>
        /// Returns the News row with this id, or null when none exists. The row lives in an
        /// in-memory DataTable, so it stays readable after the scope is disposed.
        /// </summary>
        public static DataRow GetNews(int NewsId) {

            using (Mimerex.Context.DB.IConnectionScope ConCtx = Mimerex.Context.MimerexContext.GetConnectionScope()) {

                // The nested initializer sets Transaction on the command the adapter already
                // created, so the select runs inside the scope's transaction.
                SqlDataAdapter da = new SqlDataAdapter(@"select * from News
                        where id = @newsId",
                    ConCtx.LegacyConnection) {
                    SelectCommand = {
						Transaction = ConCtx.LegacyTransaction
					}
                };
                da.SelectCommand.Parameters.Add(@"@newsId", SqlDbType.Int).Value = NewsId;
                DataTable dt = new DataTable();
                da.Fill(dt);
                if (dt.Rows.Count > 0) {
                    return dt.Rows[0];
                }
            }
            return null;

        }

        /// <summary>
        /// Picks one language for a message to several sections. A section with no default language
        /// counts as the database locale. If every section then agrees, that language is used;
        /// otherwise the database locale is used. For example, with locale 1, section defaults 0
        /// and 3 become [1, 3] and give 1, while defaults 3 and 3 give 3.
        /// </summary>
        public static int GetCommonLangId(List<int> SectionIds) {
            using (Mimerex.Context.DB.IConnectionScope ConCtx = Mimerex.Context.MimerexContext.GetConnectionScope()) {

                int DBLocaleId = Mimerex.Hd.Db.GetDBLocaleId(ConCtx.LegacyConnection, ConCtx.LegacyTransaction);

                List<int> sectionsLangIds = new List<int>();
                using (SqlCommand sc = new SqlCommand(String.Format(@"
                select isnull(DefaultLanguageId , 0) DefaultLanguageId
                from tHdSection
                where iHdSectionId in (" + string.Join(",", SectionIds.ToArray()) + ")"), ConCtx.LegacyConnection, ConCtx.LegacyTransaction)) {
                    using (SqlDataReader dr = sc.ExecuteReader()) {
                        while (dr.Read()) {
                            int sectionlangId = Convert.ToInt32(dr["DefaultLanguageId"]);
                            // isnull in the query turns a null default into 0, so any id of 0 or
                            // below falls back to the database locale.
                            sectionsLangIds.Add(sectionlangId > 0 ? sectionlangId : DBLocaleId);
                        }
                    }
                }
                int firstSectionLangId = sectionsLangIds.First();
                bool allLangsIdentical = sectionsLangIds.All(x => x == firstSectionLangId);
                int returnLangId = allLangsIdentical ? firstSectionLangId : DBLocaleId;
                return returnLangId;

            }
        }

        /// <summary>
        /// Concatenates the news Text, the link label, ": ", the link and the automatic-message
        /// notice, in that order.
        /// </summary>
        public static string BuildTextBody(DataRow news, string newsLink) {
            string body = news["Text"].ToString() + Resources.GlobalResource.OpenNewsInWebBrowser + ": " + newsLink +
                          Resources.GlobalResource.BrThisMessageWasSentAutomaticallyDotDoNotReplyDotSourceMailboxIsNotConfiguredToReceiveMessageDot;

            return body;
        }


        public static string BuildHtmlBody(DataRow news, string newsLink) {

            string htmlTextBody = news["HtmlText"].ToString();
            // An empty HtmlText becomes null so that the ?? below falls back to the plain Text
            // converted by Mail.GetHtmlFriendly.
            if (string.IsNullOrEmpty(htmlTextBody)) {
                htmlTextBody = null;
            }

            string htmlPageBody = Mail.GetClearHtmlHead();

            htmlPageBody += @"<div class=""msgbodyform"">" + (htmlTextBody ?? Mail.GetHtmlFriendly(news["Text"].ToString())) + "</div>";
            htmlPageBody += @"<br />";
            htmlPageBody += @"<div style=""color:#666666 !important;font-size:11pt !important;font-family:'Segoe UI' !important;"">";
            htmlPageBody += @"<a href=""" + newsLink +
                            @""">" + Resources.GlobalResource.OpenNewsInWebBrowser +
                            @"</a><br />";
            htmlPageBody += Resources.GlobalResource.BrThisMessageWasSentAutomaticallyDotDoNotReplyDotSourceMailboxIsNotConfiguredToReceiveMessageDot;
            htmlPageBody += @"</div>";
            htmlPageBody += Mail.GetHtmlEnd();
            // Strips every CRLF pair from the whole page, including the news content; lone line
            // feeds stay.
            htmlPageBody = htmlPageBody.Replace("\r\n", "");

            return htmlPageBody;
        }
    }
}
