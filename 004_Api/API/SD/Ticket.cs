using System;
using System.Data.SqlClient;
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.Global;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD.Model;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Ticket operations; they trigger the web service's notifications through ProviderSetting.WebServiceInstance.
    /// </summary>
    public static class Ticket
    {
        [Flags]
        public enum ChangeSolverFlags
        {
            None = 0,
            /// <summary>Called by the web service's client: no notification.</summary>
            ByApi = 1,
        }

        [Flags]
        public enum ResolveFlags
        {
            AddActCommentSolverResolve = 1,
        }

        /// <summary>
        /// The requester's notification of the ticket's state: the state's RequesterTemplate (else its name) with [$RequestNumber$],
        /// [$Subject$], [$State$] and [$Comment$] (the comment act's message) filled in; HTML, or its text when html is false.
        /// </summary>
        public static string GetChangeStateTemplate(int ticketId, int stateId, int localeId, bool html, object options, bool isAfterApproval, int? commentActId)
        {
            string template;
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(@"SELECT ISNULL(s.RequesterTemplate, '[$RequestNumber$] [$Subject$]: [$State$]<br />[$Comment$]') AS Template,
    t.sHdTicketMessageTag, t.sHdTicket, s.Name, a.ActHtml, a.mActNotice
FROM tHdTicket t JOIN TicketState s ON s.Id = @stateId LEFT JOIN tAct a ON a.iActId = @actId
WHERE t.iHdTicketId = @ticketId", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@stateId", stateId);
                command.Parameters.AddWithValue("@actId", (object)commentActId ?? DBNull.Value);
                command.Parameters.AddWithValue("@ticketId", ticketId);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return string.Empty;
                    }
                    string comment = reader["ActHtml"] as string;
                    template = reader["Template"].ToString().Replace("[$RequestNumber$]", StringLib.HtmlEncode2(reader["sHdTicketMessageTag"] as string, false))
                        .Replace("[$Subject$]", StringLib.HtmlEncode2(reader["sHdTicket"] as string, false)).Replace("[$State$]", StringLib.HtmlEncode2(reader["Name"] as string, false))
                        .Replace("[$Comment$]", string.IsNullOrEmpty(comment) ? StringLib.HtmlEncode2(reader["mActNotice"] as string, true) : StringLib.ExtractBody(comment));
                }
            }
            return html ? template : StringLib.StripHtml(template);
        }

        public static tHdTicket Create(NewTicketModel model)
        {
            throw new NotImplementedException("issue 9");
        }

        public static void ChangeSolver(int ticketId, int? newSolverId, HtmlTextModel message, object options, int personId, ChangeSolverFlags flags)
        {
            throw new NotImplementedException("issue 9");
        }

        public static bool ChangeState(int ticketId, int newStateId, int personId, ChangeTicketStateSettingsModel model)
        {
            throw new NotImplementedException("issue 9");
        }

        public static void Resolve(int ticketId, int personId, HtmlTextModel description, object options, object settings, ResolveFlags flags)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
