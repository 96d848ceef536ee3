using System;
using System.Data;
using System.Data.SqlClient;
using Mimerex.Global;

namespace Mimerex.Hd
{
    /// <summary>
    /// Approval steps of tickets.
    /// </summary>
    public static class Approval
    {
        /// <summary>
        /// The HTML message for the approvers of the step: the item's message act (MessageForApproverActId), else the ticket's
        /// starting act, as &lt;div data-act-id="N"&gt; with the act's HTML body, else its text; empty when there is none.
        /// </summary>
        public static string GetActualMessageForApproverForApprovalStep(SqlConnection connection, SqlTransaction transaction, int approvalItemId, int personId, bool b1, bool b2)
        {
            // ISNULL takes the item's own message act and falls back to the ticket's starting act.
            // The inner joins give no row when the item, approval, ticket or act is missing.
            using (var command = new SqlCommand(@"
                SELECT a.iActId, a.ActHtml, a.mActNotice
                FROM tHdTicketApprovalItem ai
                JOIN tHdTicketApproval ta ON ta.iHdTicketApprovalId = ai.liHdTicketApprovalItemHdTicketApprovalId
                JOIN tHdTicket t ON t.iHdTicketId = ta.liHdTicketApprovalHdTicketId
                JOIN tAct a ON a.iActId = ISNULL(ai.MessageForApproverActId, t.liHdTicketStartingActId)
                WHERE ai.iHdTicketApprovalItemId = @approvalItemId", connection, transaction))
            {
                command.Parameters.Add("@approvalItemId", SqlDbType.Int).Value = approvalItemId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return string.Empty;
                    }
                    string html = reader["ActHtml"] as string;
                    // Only the body of the stored HTML is kept. The plain-text notice is
                    // HTML-encoded, with its line breaks turned into br.
                    string body = string.IsNullOrEmpty(html) ? StringLib.HtmlEncode2(reader["mActNotice"] as string, true) : StringLib.ExtractBody(html);
                    return "<div data-act-id=\"" + reader["iActId"] + "\">" + body + "</div>";
                }
            }
        }
    }
}
