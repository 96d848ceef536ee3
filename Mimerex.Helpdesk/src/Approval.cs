/*
 * Reads approval-workflow data for helpdesk tickets: when an approval step began, whether a person
 * is an approval authority on a ticket, the details of one approval item, and the approvers to
 * notify by email about it. Every method opens the ambient scope from MimerexContext and runs its
 * SQL on that scope's legacy connection and transaction, so the queries take part in whatever
 * transaction the caller's scope holds. The methods share no state and can be called in any order.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.Helpdesk
{
    public static class Approval
    {
        /// <summary>
        /// A step starts when the step before it in the approval schema was dated. For an item at
        /// schema order 3, the date of the item at order 2 in the same ticket approval is returned.
        /// For the first step, or when the previous step has no date, the approval's own start date
        /// is used. If that is missing too, the current local time is returned, so the result is
        /// never null.
        /// </summary>
        public static DateTime GetApprovalItemStarted(int approvalItemId)
        {
            DateTime? started = null;
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand())
            {
                command.Connection = scope.LegacyConnection;
                command.Transaction = scope.LegacyTransaction;
                command.Parameters.Add("@approvalItemId", SqlDbType.Int).Value = approvalItemId;

                command.CommandText = @"
                        SELECT dHdTicketApprovalItem from tHdTicketApprovalItem ai 
                        join tApprovalSchemaItem si on ai.liHdTicketApprovalItemApprovalSchemaItemId = si.iApprovalSchemaItemId 

                        WHERE liHdTicketApprovalItemHdTicketApprovalId = (
	                        select liHdTicketApprovalItemHdTicketApprovalId from tHdTicketApprovalItem where iHdTicketApprovalItemId=@approvalItemId
	                        ) 
                        AND si.iApprovalSchemaItemOrder = (
	                        (select si2.iApprovalSchemaItemOrder from tHdTicketApprovalItem ai2 
	                        join tApprovalSchemaItem si2 on ai2.liHdTicketApprovalItemApprovalSchemaItemId = si2.iApprovalSchemaItemId
	                         WHERE iHdTicketApprovalItemId=@approvalItemId) - 1)";

                // ExecuteScalar yields null when no row matches and DBNull when the column is
                // NULL, and the as cast turns both into a null DateTime?. If several items share
                // the previous order, the first row returned wins.
                started = command.ExecuteScalar() as DateTime?;

                if (started != null)
                {
                    return started.Value;
                }
                else
                {
                    // The same command is reused, so its @approvalItemId parameter still applies;
                    // only the text changes.
                    command.CommandText = @"
                        SELECT dHdTicketApprovalStarted FROM tHdTicketApproval ta JOIN tHdTicketApprovalItem ai ON ta.iHdTicketApprovalId = ai.liHdTicketApprovalItemHdTicketApprovalId WHERE iHdTicketApprovalItemId=@approvalItemId";
                    started = command.ExecuteScalar() as DateTime?;
                    if (started == null)
                    {
                        return DateTime.Now;
                    }
                    else
                    {
                        return started.Value;
                    }
                }
            }
        }

        /// <summary>
        /// TOP 1 1 only tests whether a row exists, so Read returns true when the view holds at
        /// least one row for this ticket and person, and false otherwise.
        /// </summary>
        public static bool IsAuthority(int hdTicket, int person)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 1 FROM vApprovalAuthority WHERE liApprovalAuthorityHdTicketId=@iHdTicketId AND liApprovalAuthorityPersonId=@iLoginPersonId", scope.LegacyConnection, scope.LegacyTransaction))
            {
                cmd.Parameters.Add("@iHdTicketId", SqlDbType.Int).Value = hdTicket;
                cmd.Parameters.Add("@iLoginPersonId", SqlDbType.Int).Value = person;

                using (SqlDataReader reader = cmd.ExecuteReader())
                    return reader.Read();
            }
        }

        /// <summary>
        /// Returns the first matching row. It returns null when the item does not exist or when the
        /// inner joins to approval, ticket or section find nothing. The row stays attached to its
        /// DataTable.
        /// </summary>
        public static DataRow GetApprovalItem(int approvalItemId)
        {
            // The item id is echoed back as the ApprovalItemId column, so the row carries its own
            // key.
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var adapter = new SqlDataAdapter(@" 
                SELECT 
                    @ApprovalItemId as ApprovalItemId,
                    ta.liHdTicketApprovalHdTicketId as TicketId, 
                    tai.liHdTicketApprovalItemHdTicketApprovalItemResultId as ResultId,
                    tai.liHdTicketApprovalItemPersonId as ApproverId,
                    tai.mHdTicketApprovalItemNotes as Notes,
                    tai.ApprovalItemNotesHtml as NotesHtml,
                    tp.sPerson as ApproverName,
                    t.sHdTicketMessageTag as TicketTag,
                    t.sHdTicket as TicketName,
                    ts.sHdSectionEmail as SectionEmail
                    FROM tHdTicketApprovalItem tai 
                    JOIN tHdTicketApproval ta ON tai.liHdTicketApprovalItemHdTicketApprovalId = ta.iHdTicketApprovalId 
                    FULL OUTER JOIN tPerson tp ON tai.liHdTicketApprovalItemPersonId = tp.iPersonId
                    JOIN tHdTicket t ON ta.liHdTicketApprovalHdTicketId = t.iHdTicketId
                    JOIN tHdSection ts ON t.liHdTicketHdSectionId = ts.iHdSectionId
                    WHERE tai.iHdTicketApprovalItemId = @ApprovalItemId", scope.LegacyConnection))
            {
                adapter.SelectCommand.Transaction = scope.LegacyTransaction;
                adapter.SelectCommand.Parameters.Add("@ApprovalItemId", SqlDbType.Int).Value = approvalItemId;

                DataTable dt = new DataTable();
                adapter.Fill(dt);
                if (dt.Rows.Count > 0)
                {
                    return dt.Rows[0];
                }
                return null;
            }
        }

        /// <summary>
        /// Lists the approvers that dbo.ftApprovers returns for the item, with each person's
        /// locale. It keeps people whose non-backup SendNotificationByEmail profile value is 1, and
        /// people who have no such value, so a missing setting counts as opted in. An item with no
        /// approvers gives an empty table, not null.
        /// </summary>
        public static DataTable GetApprovalItemApprovers(int approvalItemId)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var adapter = new SqlDataAdapter(@"
                    SELECT appr.*, p.iPersonLocaleId 
                    FROM dbo.ftApprovers(@approvalItemId) appr 
                    JOIN dbo.tPerson p ON appr.iPersonId=p.iPersonId
                    LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=p.iPersonId AND [Backup] = 0
                    WHERE PV.IntValue = 1 OR PV.IntValue IS NULL", scope.LegacyConnection))
            {
                adapter.SelectCommand.Transaction = scope.LegacyTransaction;
                adapter.SelectCommand.Parameters.Add("@approvalItemId", SqlDbType.Int).Value = approvalItemId;

                DataTable dt = new DataTable();
                adapter.Fill(dt);
                return dt;
            }
        }
    }
}
