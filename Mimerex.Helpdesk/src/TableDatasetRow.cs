/*
 * Reads helpdesk data from SQL Server and returns it as DataSet tables, DataTables, single
 * DataRows or rendered ticket summaries. Each method that queries opens a connection scope from
 * MimerexContext, runs a SqlDataAdapter or SqlCommand on the scope's legacy connection and legacy
 * transaction, and disposes the scope before returning. GetHdTicketTable and GetHtmlTicketTable
 * load one ticket row through GetTicketRow and render the fields chosen by TicketField flags,
 * grouped and labelled by GetGroups. GetHdTicketFields builds those flags from a list of
 * table.column names through ticketFieldsMap. Several notification-recipient queries filter people
 * by removal, hidden flag, email presence and an email-notification profile value, and append a
 * caller-supplied SQL condition to their WHERE clause.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using Mimerex.Helpdesk.SharedFunctionality;
using Mimerex.Hd;
using Mimerex.Context;
using Mimerex.Context.DB;
using System.Threading;
using System.Data;
using Resources;

namespace Mimerex.Helpdesk
{
    /// <summary>
    /// Static helpers only. Any query made here runs inside whatever legacy transaction the current
    /// connection scope carries, so it can see uncommitted changes made earlier in that
    /// transaction.
    /// </summary>
    public static class TableDatasetRow
    {
        /// <summary>
        /// Adds a table named TableName to DS and fills it with at most one row: the ticket joined
        /// to its starting act, section, requester person, localized section name and SLA. The
        /// INNER JOIN to vHdTicket means a ticket missing from that view leaves the new table
        /// empty.
        /// </summary>
        internal static void HdTicket_DataSetFill(System.Data.DataSet DS, string TableName, int nHdTicketId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                // The section name is taken from vHdSectionLoc for the requester's iPersonLocaleId
                // and falls back to the base tHdSection name through ISNULL. The starting act's
                // sAct is exposed again as sHdTicketCaption, and the SLA hours and opening-hours
                // id get renamed columns.
                var SA = new SqlDataAdapter(@"SELECT HDT.*, A.*,
					ISNULL(vHdSectionLoc.sHdSection, HDS.sHdSection) sHdSection,
					HDS.*, HDTUP.sPersonPreferredLanguage AS sHdTicketUserPreferredLanguage, A.sAct sHdTicketCaption,
					HDTUP.iPersonCountryCode AS iPersonCountryCode,
					HDTUP.iPersonLocaleId,
                    S.Pause,
					S.nSlaReactionHours as nTicketReactionHours, S.liOpeningHoursId liSlaOpeningHoursId
				FROM tHdTicket AS HDT
                    INNER JOIN vHdTicket vt on vt.liHdTicketId=HDT.iHdTicketId
					LEFT JOIN tAct AS A ON A.iActId=HDT.liHdTicketStartingActId
					LEFT JOIN tHdSection AS HDS ON HDS.iHdSectionId=HDT.liHdTicketHdSectionId
					LEFT JOIN tPerson AS HDTUP ON HDTUP.iPersonId=HDT.liHdTicketUserPersonId
					LEFT JOIN vHdSectionLoc ON vHdSectionLoc.iHdSectionId = HDS.iHdSectionId AND vHdSectionLoc.iHdSectionLocaleId = iPersonLocaleId
					LEFT JOIN tSla S ON HDT.liHdTicketSlaId = S.iSlaId
				WHERE HDT.iHdTicketId=@iHdTicketId",
                    connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                // Typed Int parameter, so the ticket id is never spliced into the SQL text.
                SA.SelectCommand.Parameters.Add("@iHdTicketId", SqlDbType.Int).Value = nHdTicketId;

                // The table must be added before Fill because Fill receives it by name.
                // DataTableCollection.Add throws DuplicateNameException if DS already holds a
                // table with this name, so each name can be filled only once per DataSet.
                DS.Tables.Add(TableName);
                SA.Fill(DS.Tables[TableName]);
            }
        }

        /// <summary>
        /// Adds TableName to DS and fills it with the tAct row whose id is nActId; an unknown id
        /// leaves the table empty.
        /// </summary>
        internal static void Act_DataSetFill(System.Data.DataSet DS, string TableName, int nActId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter(@"SELECT * FROM tAct WHERE iActId=@iActId",
                   connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                SA.SelectCommand.Parameters.Add("@iActId", SqlDbType.Int).Value = nActId;

                DS.Tables.Add(TableName);
                SA.Fill(DS.Tables[TableName]);
            }
        }

        /// <summary>
        /// Fills a new TableName table with the documents of act nActId that have content
        /// (oDocument not NULL), sorted by sDocument. The inner query selects by act, and the outer
        /// one drops rows without content.
        /// </summary>
        internal static void ActDocuments_DataSetFill(System.Data.DataSet DS, string TableName, int nActId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter(@"
                    SELECT * FROM (
                        SELECT * FROM tDocument 
					    WHERE liDocumentActId=@iActId 
					 ) docs WHERE docs.oDocument IS NOT NULL ORDER BY sDocument",
                   connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                SA.SelectCommand.Parameters.Add("@iActId", SqlDbType.Int).Value = nActId;

                DS.Tables.Add(TableName);
                SA.Fill(DS.Tables[TableName]);
            }
        }

        /// <summary>
        /// Same shape as ActDocuments_DataSetFill, but selects documents by their NewsId column
        /// instead of by act.
        /// </summary>
        internal static void NewsDocuments_DataSetFill(System.Data.DataSet DS, string TableName, int newsId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var sqlDataAdapter = new SqlDataAdapter(@"
                    SELECT * FROM (
                        SELECT * FROM tDocument 
					    WHERE NewsId=@newsId 
					 ) docs WHERE docs.oDocument IS NOT NULL ORDER BY sDocument",
                   connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                sqlDataAdapter.SelectCommand.Parameters.Add("@newsId", SqlDbType.Int).Value = newsId;

                DS.Tables.Add(TableName);
                sqlDataAdapter.Fill(DS.Tables[TableName]);
            }
        }

        /// <summary>
        /// Selects documents attached to the act that the approval item stores as
        /// MessageForApproverActId. Because of the join, each row carries both the tDocument
        /// columns and the tHdTicketApprovalItem columns.
        /// </summary>
        internal static void ApprovalDocuments_DataSetFill(System.Data.DataSet DS, string TableName, int approvalItemId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var sqlDataAdapter = new SqlDataAdapter(@"
					SELECT * FROM tDocument
					JOIN tHdTicketApprovalItem ON tDocument.liDocumentActId= tHdTicketApprovalItem.MessageForApproverActId
					WHERE iHdTicketApprovalItemId = @approvalItemId
					AND oDocument IS NOT NULL
					ORDER BY sDocument",
                   connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                sqlDataAdapter.SelectCommand.Parameters.Add("@approvalItemId", SqlDbType.Int).Value = approvalItemId;

                DS.Tables.Add(TableName);
                sqlDataAdapter.Fill(DS.Tables[TableName]);
            }
        }

        /// <summary>
        /// Selects documents linked to the approval item directly through
        /// tDocument.HdTicketApprovalItemId. DS is passed by ref, but the method only adds a table
        /// to it and never replaces the reference.
        /// </summary>
        internal static void ApprovalAcceptedOrRejectedDocuments_DataSetFill(ref System.Data.DataSet DS, string TableName, int approvalItemId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var sqlDataAdapter = new SqlDataAdapter(@"
					SELECT * FROM tDocument
					JOIN tHdTicketApprovalItem ON tDocument.HdTicketApprovalItemId = tHdTicketApprovalItem.iHdTicketApprovalItemId
					WHERE iHdTicketApprovalItemId = @approvalItemId
					AND oDocument IS NOT NULL
					ORDER BY sDocument",
                   connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                sqlDataAdapter.SelectCommand.Parameters.Add("@approvalItemId", SqlDbType.Int).Value = approvalItemId;

                DS.Tables.Add(TableName);
                sqlDataAdapter.Fill(DS.Tables[TableName]);
            }
        }

        /// <summary>
        /// Returns the single row that both ticket renderers read by column name. The section, SLA
        /// and priority texts are localized for the current thread's UI culture. The method throws
        /// when the query yields anything other than exactly one row.
        /// </summary>
        private static DataRow GetTicketRow(int hdTicketId)
        {
            DataRow row = null;
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                // Bracketed aliases such as [HDTUP.sPerson] produce result columns whose names
                // literally contain the dot. The DatabaseField strings in GetGroups must match
                // them exactly, and the prefixes keep the requester's and solver's sPerson apart.
                // Because the localized, SLA and priority joins are LEFT joins, a missing
                // translation gives DBNull, and the renderers then skip that field.
                using (var sqlDataAdapter = new SqlDataAdapter(@"
					SELECT HDT.*, A.*,
						HDS.LocalizedSection sHdSection,
						HDS.*,
						A.sAct sHdTicketCaption,

						-- User
						HDTUA.sAccount [HDTUA.sAccount],

						HDTUP.sPersonPreferredLanguage sHdTicketUserPreferredLanguage,
						HDTUP.sPerson                  [HDTUP.sPerson],
						HDTUP.sPersonEmail             [HDTUP.sPersonEmail],
						HDTUP.sPersonPhone             [HDTUP.sPersonPhone],
						HDTUP.sPersonMobile            [HDTUP.sPersonMobile],
						HDTUP.iPersonCountryCode       iPersonCountryCode,
						HDTUP.iPersonLocaleId          iPersonLocaleId,

						-- Solver Group
						HDTSR.sRole [HDTSR.sRole],

						-- Solver
						HDTSP.sPerson [HDTSP.sPerson],

						-- Ticket
						LocalizedSla AS sSla,
						PRI.LocalizedColumnValueShort AS sHdTicketPriority,
						sRoom,
						sBuilding

					FROM tHdTicket AS HDT
						LEFT JOIN tAct AS A ON A.iActId=HDT.liHdTicketStartingActId
						LEFT JOIN vHdSectionLoc AS HDS ON HDS.iHdSectionId=HDT.liHdTicketHdSectionId AND HDS.iHdSectionLocaleId = @iLocaleId
						LEFT JOIN tPerson AS HDTUP ON HDTUP.iPersonId=HDT.liHdTicketUserPersonId
						LEFT JOIN tAccount AS HDTUA ON HDTUA.iAccountId = HDTUP.liAccountId
						LEFT JOIN tPerson AS HDTSP ON HDTSP.iPersonId=HDT.liHdTicketSolverPersonId
						LEFT JOIN tRole AS HDTSR ON HDTSR.iRoleId=HDT.SolverGroupRoleId
						LEFT JOIN vSlaLoc ON iSlaId = liHdTicketSlaId AND SlaLocaleId = @iLocaleId
						LEFT JOIN vColumnValueLoc AS PRI ON PRI.iColumnValueId=HDT.Priority AND PRI.ColumnValueLocaleId = @iLocaleId
						LEFT JOIN tRoom ON iRoomId = liHdTicketRoomId
						LEFT JOIN tBuilding ON iBuildingId = liRoomBuildingId
					WHERE HDT.iHdTicketId=@iHdTicketId",
                   connectionScope.LegacyConnection))
                {
                    // Fill adds the columns on first use. The returned row belongs to this table,
                    // which the using block disposes; callers only read column values from it.
                    using (var tb = new DataTable())
                    {
                        sqlDataAdapter.SelectCommand.Transaction = connectionScope.LegacyTransaction;
                        sqlDataAdapter.SelectCommand.Parameters.AddWithValue("@iHdTicketId", hdTicketId);
                        // The locale parameter is the LCID of the current UI culture, for example
                        // 1033 for en-US. A culture with no row in the localized views leaves
                        // sHdSection, sSla and sHdTicketPriority NULL.
                        sqlDataAdapter.SelectCommand.Parameters.AddWithValue("@iLocaleId", Thread.CurrentThread.CurrentUICulture.LCID);

                        sqlDataAdapter.Fill(tb);
                        // Zero rows means the ticket id does not exist. More than one row would
                        // come from a LEFT JOIN fanning out. Both cases raise a plain Exception
                        // with no message.
                        if (tb.Rows.Count != 1)
                        {
                            throw new Exception();
                        }

                        row = tb.Rows[0];
                    }
                }
            }

            return row;
        }

        /// <summary>
        /// Pairs one TicketField flag with the result-column name read from the ticket row and the
        /// label printed beside its value. Instances are built fresh by GetGroups and
        /// GetHtmlTicketTable.
        /// </summary>
        internal class HdTicketTableFieldData
        {
            public TicketField Field;
            public String DatabaseField;
            public String Label;

            public HdTicketTableFieldData(TicketField field, String databaseField, String label)
            {
                this.Field = field;
                this.DatabaseField = databaseField;
                this.Label = label;
            }
        }

        /// <summary>
        /// Each selectable field owns one bit, 0 through 16, and the group members OR those bits
        /// together. None is 0, and AllFields equals 2^17 − 1 = 131071.
        /// </summary>
        [Flags]
        internal enum TicketField
        {
            None,
            // General
            MessageTag = 1 << 0,
            Name = 1 << 1,
            Deadline = 1 << 2,
            SolverGroup = 1 << 3,
            Solver = 1 << 4,
            // User
            User = 1 << 5,
            Account = 1 << 6,
            UserEmail = 1 << 7,
            UserPhone = 1 << 8,
            UserMobile = 1 << 9,
            // Detail
            Section = 1 << 10,
            Sla = 1 << 11,
            Priority = 1 << 12,
            Created = 1 << 13,
            DeviceNumber = 1 << 14,
            Building = 1 << 15,
            Room = 1 << 16,

            /// <summary>
            /// GeneralFields = 1+2+4+8+16 = 31, UserFields = bits 5–9 = 992, and DetailFields =
            /// bits 10–16 = 130048. Together they give 131071, so every single-bit member belongs
            /// to exactly one group.
            /// </summary>
            GeneralFields = MessageTag | Name | Deadline | SolverGroup | Solver,
            UserFields = User | Account | UserEmail | UserPhone | UserMobile,
            DetailFields = Section | Sla | Priority | Created | DeviceNumber | Building | Room,

            AllFields = GeneralFields | DetailFields | UserFields
        }

        /// <summary>
        /// Builds a new jagged array on every call. The outer order (general, user, detail) fixes
        /// the order of lines in both renderers and where the text renderer places its separators.
        /// Labels are read from GlobalResource at call time. Every DatabaseField must be a column
        /// produced by GetTicketRow.
        /// </summary>
        internal static HdTicketTableFieldData[][] GetGroups()
        {
            return new HdTicketTableFieldData[][]
            {
                // GeneralFields
                new HdTicketTableFieldData[]
                {
                    new HdTicketTableFieldData(TicketField.MessageTag, "sHdTicketMessageTag", GlobalResource.RequestNumber),
                    new HdTicketTableFieldData(TicketField.Name, "sHdTicket", GlobalResource.Subject),
                    new HdTicketTableFieldData(TicketField.Deadline, "dHdTicketDeadline", GlobalResource.Deadline),
                    new HdTicketTableFieldData(TicketField.SolverGroup, "HDTSR.sRole", GlobalResource.SolverGroup),
                    new HdTicketTableFieldData(TicketField.Solver, "HDTSP.sPerson", GlobalResource.Solver),
                },
                // UserFields
                new HdTicketTableFieldData[]
                {
                    new HdTicketTableFieldData(TicketField.User, "HDTUP.sPerson", GlobalResource.Requestor),
                    new HdTicketTableFieldData(TicketField.Account, "HDTUA.sAccount", GlobalResource.Account),
                    new HdTicketTableFieldData(TicketField.UserEmail, "HDTUP.sPersonEmail", GlobalResource.Email),
                    new HdTicketTableFieldData(TicketField.UserPhone, "HDTUP.sPersonPhone", GlobalResource.Phone),
                    new HdTicketTableFieldData(TicketField.UserMobile, "HDTUP.sPersonMobile", GlobalResource.Mobile)
                },

                // DetailFields
                new HdTicketTableFieldData[]
                {
                    new HdTicketTableFieldData(TicketField.Section, "sHdSection", GlobalResource.Service),
                    new HdTicketTableFieldData(TicketField.Sla, "sSla", GlobalResource.SLA),
                    new HdTicketTableFieldData(TicketField.Priority, "sHdTicketPriority", GlobalResource.Priority),
                    new HdTicketTableFieldData(TicketField.Created, "dHdTicket", GlobalResource.Created),
                    new HdTicketTableFieldData(TicketField.DeviceNumber, "sHdTicketDeviceCode", GlobalResource.DeviceNumber),
                    new HdTicketTableFieldData(TicketField.Building, "sBuilding", GlobalResource.Building),
                    new HdTicketTableFieldData(TicketField.Room, "sRoom" , GlobalResource.Room)
                },
            };
        }

        /// <summary>
        /// Renders the selected ticket fields as plain text lines of the form "Label: value". A
        /// separator line opens each group that prints something: '=' for the first such group and
        /// '-' for later ones. A closing '=' line follows only if at least one value was printed.
        /// Example: MessageTag|User with both present gives "===", tag line, "---", requester line,
        /// "===".
        /// </summary>
        internal static String GetHdTicketTable(Int32 hdTicketId, TicketField fields, int? recordId = null, bool forUser = true, bool showTimeShift = false, string firstReaction = null)
        {
            // Returns before any database access, so None never triggers the ticket lookup or its
            // exception.
            if (fields == TicketField.None) return String.Empty;

            // Throws through GetTicketRow when the ticket does not exist or the query yields more
            // than one row.
            DataRow row = GetTicketRow(hdTicketId);

            Boolean anyGroupAppended = false;
            StringBuilder sb = new StringBuilder();

            foreach (var group in GetGroups())
            {
                // Reset for each group, so a group whose selected values are all empty prints no
                // separator at all.
                Boolean isHeaderWritten = false;
                foreach (var item in group)
                {
                    if ((item.Field & fields) != 0)
                    {
                        // The DataRow string indexer throws ArgumentException when no column has
                        // this name, so a DatabaseField that GetTicketRow does not select breaks
                        // rendering.
                        Object value = row[item.DatabaseField];

                        // NULL, DBNull and the empty string count as absent and are skipped. A
                        // whitespace-only string still prints.
                        if ((value != null) && (value != DBNull.Value) &&
                            !((value is string) && (((string)value) == "")))
                        {
                            if (!isHeaderWritten)
                            {
                                // anyGroupAppended stays false until the first value is printed,
                                // so only the first visible group gets the '=' line.
                                if (!anyGroupAppended)
                                {
                                    sb.AppendLine("==============================================");
                                }
                                else
                                {
                                    sb.AppendLine("----------------------------------------------");
                                }
                                isHeaderWritten = true;
                            }

                            // Date columns are stored in UTC and converted for display; recordId,
                            // forUser and showTimeShift pass straight through to the converter.
                            if (value is DateTime)
                                value = UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone((DateTime)value, recordId, forUser, showTimeShift);

                            // AppendFormat with no provider formats the value, including converted
                            // dates, using the current culture.
                            sb.AppendFormat("{0}: {1}", item.Label, value);
                            sb.AppendLine();

                            // The first-reaction deadline line sits directly under the subject
                            // line. It appears only when the subject is selected and non-empty and
                            // firstReaction is non-empty.
                            if (!string.IsNullOrEmpty(firstReaction) && item.Field == TicketField.Name)
                            {
                                sb.AppendFormat("{0}: {1}", GlobalResource.FirstReactionDeadline, firstReaction);
                                sb.AppendLine();
                            }

                            anyGroupAppended = true;
                        }
                    }
                }
            }

            // If nothing was printed the result is an empty string, with no lone separator.
            if (anyGroupAppended)
            {
                sb.AppendLine("==============================================");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Renders an HTML table. Its header cell shows the requester, the account if present, and
        /// then the message tag and subject. After the header comes one row per non-empty selected
        /// field, in GetGroups order, and a final row links to the ticket page. Unlike the text
        /// form there are no group separators, and the header is written for any fields value other
        /// than None.
        /// </summary>
        internal static string GetHtmlTicketTable(Int32 hdTicketId, TicketField fields, int? recordId = null, bool forUser = true, bool showTimeShift = false)
        {
            if (fields == TicketField.None) return string.Empty;

            DataRow row = GetTicketRow(hdTicketId);

            // The subject label is only stored on the local name descriptor. The header cell
            // prints the subject value without any label.
            var labelColumnName = GlobalResource.Subject;

            string table = @"<table class=""ticket_table_body"">" +
                           @"<tr><td colspan=""2"" class=""ticket_table_header"">";

            var caption = new HdTicketTableFieldData(TicketField.MessageTag, "sHdTicketMessageTag", GlobalResource.RequestNumber);
            var name = new HdTicketTableFieldData(TicketField.Name, "sHdTicket", labelColumnName);

            var user = new HdTicketTableFieldData(TicketField.User, "HDTUP.sPerson", GlobalResource.Requestor);
            var account = new HdTicketTableFieldData(TicketField.Account, "HDTUA.sAccount", GlobalResource.Account);
            // DBNull.ToString() returns an empty string, so a ticket with no requester person
            // yields an empty title span rather than an error. Cell values are HTML-encoded with
            // WebUtility.HtmlEncode.
            table += @"<span class=""ticket_table_header_title_font"">" + System.Net.WebUtility.HtmlEncode(row[user.DatabaseField].ToString());

            // The account is appended after a comma only when it is non-empty, which avoids a
            // trailing ", ".
            if (row[account.DatabaseField].ToString().Length > 0)
            {
                table += @", " + System.Net.WebUtility.HtmlEncode(row[account.DatabaseField].ToString());
            }
            table += "</span>";

            // Tag and subject are joined with one space and encoded together, so a tag "T-12" with
            // subject "Printer" shows as "T-12 Printer". Either part may be empty.
            table += @"<br><span class =""ticket_table_header_name_font"">" + System.Net.WebUtility.HtmlEncode(row[caption.DatabaseField].ToString() + " " + row[name.DatabaseField].ToString());

            table += @"</span></td></tr>";

            foreach (var group in GetGroups())
            {
                foreach (var item in group)
                {
                    if ((item.Field & fields) != 0)
                    {
                        Object value = row[item.DatabaseField];

                        // The same absence rule as the text renderer applies. Absent fields
                        // produce no table row at all, not an empty cell.
                        if ((value != null) && (value != DBNull.Value) &&
                            !((value is string) && (((string)value) == "")))
                        {
                            // Conversion happens before value.ToString(), so the cell shows the
                            // converted local time formatted in the current culture.
                            if (value is DateTime)
                                value = UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone((DateTime)value, recordId, forUser, showTimeShift);

                            table += @"<tr class=""ticket_table_font""><td width=""22%"" class=""ticket_table_cell"">";

                            table += item.Label + ": </td><td>" + System.Net.WebUtility.HtmlEncode(value.ToString()) + "</td></tr>";
                        }
                    }
                }
            }

            // The link is WebAppUrl followed by "/Ticket/" and the id; for ticket 42 the href ends
            // in "/Ticket/42".
            var urlHdTicketShow = Mimerex.API.Common.DbProperty.WebAppUrl;
            urlHdTicketShow = urlHdTicketShow + "/Ticket/" + hdTicketId.ToString();

            table += @"<tr class=""ticket_table_font""><td colspan=""2"" align=""right""><a class=""url_style"" href=""" + urlHdTicketShow + @""" target=""_blank"">" + GlobalResource.Details + @"</a></td></tr></table>";

            return table;
        }

        /// <summary>
        /// Returns notification recipients for the ticket that owns act actId, picked by assignment
        /// state. Branch one covers tickets with no solver and no solver group: section operators
        /// matched through any role of the requester. Branch two returns the assigned solver.
        /// Branch three covers tickets with a solver group but no solver: group members who are
        /// section persons. The assignment conditions are mutually exclusive, so one ticket matches
        /// only one branch.
        /// </summary>
        internal static DataTable GetTicketSolverOrOperatorsTable(string expression, int actId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                // expression is appended after AND in each of the three branches. It must
                // therefore be a boolean SQL condition over column names valid in all of them.
                // DISTINCT applies only to the first branch, and UNION ALL does not merge rows
                // across branches.
                var SA = new SqlDataAdapter(@"
				SELECT DISTINCT P.sPersonEmail, P.sPerson, P.iPersonId, P.iPersonLocaleId, HDT.*, HDS.*, A.*, FA.sAct sHdTicketCaption
				FROM tAct A
					INNER JOIN tHdTicket HDT ON HDT.iHdTicketId = A.liActHdTicketId
					INNER JOIN tRolePerson RP ON RP.liRolePersonPersonId = HDT.liHdTicketUserPersonId
					INNER JOIN tAct FA ON FA.iActId = HDT.liHdTicketStartingActId
					INNER JOIN vHdSectionOperator SO ON SO.RequesterRoleId = RP.liRolePersonRoleId and HdSectionId = HDT.liHdTicketHdSectionId
					INNER JOIN tPerson P ON P.iPersonId = SO.PersonId AND P.dPersonRemoved IS NULL
					INNER JOIN tHdSection HDS ON HDS.iHdSectionId = HDT.liHdTicketHdSectionId
					INNER JOIN vHdSectionPerson AS HDSP ON HDSP.liHdSectionPersonHdSectionId = HDT.liHdTicketHdSectionId AND HDSP.liHdSectionPersonPersonId=P.iPersonId
					LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=P.iPersonId AND [Backup] = 0
				WHERE A.iActId=@ActId and P.sPersonEmail IS NOT NULL AND P.dPersonRemoved IS NULL AND P.bHidden = 0
					AND HDT.liHdTicketSolverPersonId IS NULL AND HDT.SolverGroupRoleId IS NULL
					AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
					AND " + expression +
                @"
					UNION ALL

					SELECT P.sPersonEmail, P.sPerson, P.iPersonId, P.iPersonLocaleId, HDT.*, HDS.*, A.*, FA.sAct sHdTicketCaption
					FROM tAct A
						INNER JOIN tHdTicket HDT ON HDT.iHdTicketId = A.liActHdTicketId
						INNER JOIN tAct FA ON FA.iActId = HDT.liHdTicketStartingActId
						INNER JOIN vHdSectionPerson HDSP ON HDSP.liHdSectionPersonHdSectionId = HDT.liHdTicketHdSectionId
						INNER JOIN tPerson P ON P.iPersonId = HDSP.liHdSectionPersonPersonId AND P.dPersonRemoved IS NULL
						INNER JOIN tHdSection HDS ON HDS.iHdSectionId = HDT.liHdTicketHdSectionId
						LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=P.iPersonId AND [Backup] = 0
					WHERE A.iActId=@ActId and P.sPersonEmail IS NOT NULL AND P.dPersonRemoved IS NULL AND P.bHidden = 0
						AND liHdTicketSolverPersonId = iPersonId
						AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
						AND " + expression +
                @"
					UNION ALL

					SELECT P.sPersonEmail, P.sPerson, P.iPersonId, P.iPersonLocaleId, HDT.*, HDS.*, A.*, FA.sAct sHdTicketCaption
					FROM tAct A
						INNER JOIN tHdTicket HDT ON HDT.iHdTicketId = A.liActHdTicketId
						INNER JOIN tAct FA ON FA.iActId = HDT.liHdTicketStartingActId 
						INNER JOIN tRolePerson RP ON RP.liRolePersonRoleId = HDT.SolverGroupRoleId
						INNER JOIN tPerson P ON P.iPersonId = RP.liRolePersonPersonId AND P.dPersonRemoved IS NULL
						INNER JOIN vHdSectionPerson AS HDSP ON HDSP.liHdSectionPersonHdSectionId = HDT.liHdTicketHdSectionId AND HDSP.liHdSectionPersonPersonId=P.iPersonId
						INNER JOIN tHdSection HDS ON HDS.iHdSectionId = HDT.liHdTicketHdSectionId
						LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=P.iPersonId AND [Backup] = 0
					WHERE A.iActId=@ActId and P.sPersonEmail IS NOT NULL AND P.dPersonRemoved IS NULL AND P.bHidden = 0
						AND HDT.SolverGroupRoleId IS NOT NULL AND HDT.liHdTicketSolverPersonId IS NULL
						AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
						AND " + expression, connectionScope.LegacyConnection)
                {
                    // Besides the assignment filters, each branch requires an email, a person that
                    // is neither removed nor hidden, and a notification profile value of 1 or no
                    // value at all. A person who stored any other value is left out.
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                // Example: a ticket with SolverGroupRoleId 7 and no solver can return rows only
                // from the third branch, that is, members of role 7 who also belong to the
                // ticket's section.
                SA.SelectCommand.Parameters.Add("@ActId", SqlDbType.Int).Value = actId;
                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Lists unresolved, non-removed tickets related to the resolved ticket R. The first branch
        /// takes ParentOf relations that end at R, with the related ticket on the Begin side. The
        /// second takes Blocked relations that begin at R, with the related ticket on the End side.
        /// RelatedTicketMessageTag comes from the related ticket, while the Resolved columns
        /// describe R. UNION drops duplicate rows.
        /// </summary>
        internal static DataTable GetTicketChildAndBlocksRelations(int resolvedTicketId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter(
                    @"
					SELECT  
					BeginHdTicketId, 
					EndHdTicketId,
					TicketRelationTypeId, 
					t.sHdTicketMessageTag as RelatedTicketMessageTag,
					tt.sHdTicketMessageTag as ResolvedTicketMessageTag,
					tt.sHdTicket as ResolvedTicketName
					FROM vTicketRelation tr
					JOIN tHdTicket t ON tr.BeginHdTicketId=t.iHdTicketId
					JOIN tHdTicket tt ON tr.EndHdTicketId=tt.iHdTicketId
					WHERE TicketRelationTypeId = @parentOf AND EndHdTicketId = @resolvedTicketId
						AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL
					UNION
					SELECT  
					BeginHdTicketId, 
					EndHdTicketId,
					TicketRelationTypeId, 
					t.sHdTicketMessageTag as RelatedTicketMessageTag,
					tt.sHdTicketMessageTag as ResolvedTicketMessageTag,
					tt.sHdTicket as ResolvedTicketName
					FROM vTicketRelation tr
					JOIN tHdTicket t ON tr.EndHdTicketId=t.iHdTicketId
					JOIN tHdTicket tt ON tr.BeginHdTicketId=tt.iHdTicketId
					WHERE TicketRelationTypeId = @blocked AND BeginHdTicketId = @resolvedTicketId 
						AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL",
                    connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };

                SA.SelectCommand.Parameters.Add("resolvedTicketId", SqlDbType.Int).Value = resolvedTicketId;
                // The relation kinds are passed as their int enum values, so the query compares
                // TicketRelationTypeId against the numeric ids from RelationTypeKind.
                SA.SelectCommand.Parameters.Add("parentOf", SqlDbType.Int).Value = (int)RelationTypeKind.ParentOf;
                SA.SelectCommand.Parameters.Add("blocked", SqlDbType.Int).Value = (int)RelationTypeKind.Blocked;

                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Returns section operators reached through the requester's roles, for the ticket of act
        /// actId. It uses the same joins as the first branch of GetTicketSolverOrOperatorsTable,
        /// but has no assignment condition, no notification profile filter and no extra expression.
        /// DISTINCT removes duplicate rows.
        /// </summary>
        internal static DataTable GetTicketOperatorsTable(int actId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter(@"
					SELECT DISTINCT P.sPersonEmail, P.sPerson, P.iPersonId, P.iPersonLocaleId, HDT.*, HDS.*, A.*, FA.sAct sHdTicketCaption
					FROM tAct A
						INNER JOIN tHdTicket HDT ON HDT.iHdTicketId = A.liActHdTicketId
						INNER JOIN tRolePerson RP ON RP.liRolePersonPersonId = HDT.liHdTicketUserPersonId
						INNER JOIN tAct FA ON FA.iActId = HDT.liHdTicketStartingActId
						INNER JOIN vHdSectionOperator SO ON SO.RequesterRoleId = RP.liRolePersonRoleId and HdSectionId = HDT.liHdTicketHdSectionId
						INNER JOIN tPerson P ON P.iPersonId = SO.PersonId AND P.dPersonRemoved IS NULL
						INNER JOIN tHdSection HDS ON HDS.iHdSectionId = HDT.liHdTicketHdSectionId
						INNER JOIN vHdSectionPerson AS HDSP ON HDSP.liHdSectionPersonHdSectionId = HDT.liHdTicketHdSectionId AND HDSP.liHdSectionPersonPersonId=P.iPersonId
					WHERE A.iActId=@ActId and P.sPersonEmail IS NOT NULL AND P.dPersonRemoved IS NULL AND P.bHidden = 0", connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                SA.SelectCommand.Parameters.Add("@ActId", SqlDbType.Int).Value = actId;
                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Returns subscribers of the act's ticket, skipping removed tickets and sections. Excluded
        /// are the act's creator, sender and To person, the ticket's solver, and anyone whose
        /// primary or secondary email already appears in the act's sender, To or Cc text. The
        /// address used is sPersonEmail, or Email2 when that is NULL.
        /// </summary>
        internal static DataTable GetSubscribersTable(int actId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                // The CROSS APPLY computes helper values per row. Emails joins the act's address
                // fields, lower-cased and separated by ';'. FindEmail1 and FindEmail2 are
                // '%address%' patterns. Example: Cc "A@x;B@y" becomes "...;a@x;b@y", a subscriber
                // "b@y" matches '%b@y%', and that subscriber is excluded because the act already
                // reaches them.
                var SA = new SqlDataAdapter(@"
SELECT * 
FROM
	(
    SELECT 
	    SubPerson.sPerson sUser,
        HelpValues.Email sUserEmail,
        tHdTicket.sHdTicket sHdTicketCaption,
        A.*,
        SubPerson.iPersonLocaleId,
        SubPerson.iPersonId,
        tHdTicket.*,
	    tHdSection.*
    FROM tAct A
        INNER JOIN tHdTicket ON iHdTicketId = liActHdTicketId AND dHdTicketRemoved IS NULL
        INNER JOIN tHdSection ON iHdSectionId = liHdTicketHdSectionId AND dHdSectionRemoved IS NULL
        INNER JOIN Subscriber ON TicketId = iHdTicketId
        INNER JOIN tPerson SubPerson ON iPersonId = PersonId AND dPersonRemoved IS NULL AND bHidden = 0
        LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=SubPerson.iPersonId AND [Backup] = 0
        CROSS APPLY 
        (
            SELECT ISNULL(sPersonEmail,Email2) Email,
				LOWER(ISNULL(A.sActFromEmail,'')+';'+ISNULL(A.sActTo,'')+';'+ISNULL(A.sActToEmail,'')+';'+ISNULL(A.sActCc,'')) Emails, 
				'%' +LOWER(SubPerson.sPersonEmail)+ '%' FindEmail1, '%' +LOWER(SubPerson.Email2)+ '%' FindEmail2
        ) HelpValues
    WHERE A.iActId = @ActId  AND( HelpValues.Email IS NOT NULL 
        AND (SubPerson.iPersonId <> A.CreatedByPersonId OR A.CreatedByPersonId IS NULL)
        AND (SubPerson.iPersonId <> A.liActFromPersonId OR A.liActFromPersonId IS NULL)
	    AND (SubPerson.iPersonId <> liHdTicketSolverPersonId OR liHdTicketSolverPersonId IS NULL)
        AND (A.liActToPersonId IS NULL OR SubPerson.iPersonId <> A.liActToPersonId)
        AND (SubPerson.sPersonEmail IS NULL OR HelpValues.Emails NOT LIKE HelpValues.FindEmail1) 
		AND (SubPerson.Email2 IS NULL OR HelpValues.Emails NOT LIKE HelpValues.FindEmail2))
        AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
    ) AS Subscribers", connectionScope.LegacyConnection)
                {
                    // Each "(X <> Y OR Y IS NULL)" pair keeps the subscriber when the act or
                    // ticket has no such person; a plain <> against NULL would drop every row.
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                SA.SelectCommand.Parameters.AddWithValue("@ActId", actId);
                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Returns the requester (requester = 1) and the subscribers (requester = 0) with their
        /// email, falling back to Email2. UNION merges only identical rows, so a requester who also
        /// subscribes appears twice because the requester column differs. ORDER BY requester places
        /// the requester row last.
        /// </summary>
        internal static DataTable GetTicketUserAndSubscribers(int ticketId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                // With the LEFT JOIN to tPerson, a ticket without a requester person yields a NULL
                // email, and the email condition removes that row, so only subscriber rows come
                // back.
                var adapter = new SqlDataAdapter(@"
select sPerson, isnull(sPersonEmail, Email2) email, iPersonLocaleId, iPersonId, 1 requester
from tHdTicket 
left join tPerson ON liHdTicketUserPersonId = iPersonId
left join ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=iPersonId AND [Backup] = 0
where iHdTicketId = @TicketId
AND isnull(sPersonEmail, Email2) is not null
AND dPersonRemoved IS NULL 
AND bHidden = 0
AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
UNION
select sPerson, isnull(sPersonEmail, Email2) email, iPersonLocaleId, iPersonId, 0 requester 
from Subscriber 
left join tPerson ON PersonId = iPersonId
left join ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=iPersonId AND [Backup] = 0
where TicketId = @TicketId
AND isnull(sPersonEmail, Email2) is not null
AND dPersonRemoved IS NULL 
AND bHidden = 0
AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
ORDER BY requester --zadatel musi byt posledni kvuli preulozeni udalosti v db", connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };

                adapter.SelectCommand.Parameters.AddWithValue("@TicketId", ticketId);
                var dt = new DataTable();
                adapter.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Returns the ticket requester for the act's ticket, provided the requester is a person of
        /// the section. When the ticket has no requester person, it instead returns every guest
        /// person (bPersonGuest = 1) of the section. The ticket's own sHdTicketUserEmail must be
        /// non-NULL, and sUser and sUserEmail come from the ticket columns, not from tPerson.
        /// </summary>
        internal static DataTable GetUserTable(string expression, int actId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter(@"
				SELECT
					tPerson.sPersonEmail, tPerson.sPerson, tPerson.iPersonId, 
                    tPerson.iPersonLocaleId,
					tHdTicket.*,
					tHdSection.*,
					tAct.*,
					sHdTicketUser as sUser,
					sHdTicketUserEmail as sUserEmail,
					FirstAct.sAct sHdTicketCaption
				FROM tAct
					INNER JOIN tHdTicket ON iHdTicketId = tAct.liActHdTicketId
					INNER JOIN tAct FirstAct ON FirstAct.iActId = liHdTicketStartingActId
					INNER JOIN vHdSectionPerson ON liHdSectionPersonHdSectionId = liHdTicketHdSectionId
					INNER JOIN tPerson ON iPersonId = liHdSectionPersonPersonId AND dPersonRemoved IS NULL
					INNER JOIN tHdSection ON iHdSectionId = liHdTicketHdSectionId
                    LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=iPersonId AND [Backup] = 0
				WHERE tAct.iActId = @ActId
					AND ( iPersonId=liHdTicketUserPersonId OR (liHdTicketUserPersonId IS NULL AND bPersonGuest = 1 ))
					AND sHdTicketUserEmail IS NOT NULL
					AND dPersonRemoved IS NULL 
                    AND bHidden = 0
                    AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
					AND " + expression, connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                // expression is appended as a final AND condition and may reference any column of
                // the joined tables.
                SA.SelectCommand.Parameters.Add("@ActId", SqlDbType.Int).Value = actId;
                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Returns request participants of the ticket, other than the requester, who are persons of
        /// the ticket's section and have an email (Email2 as fallback). When the ticket has no
        /// requester person, the != comparison with NULL is unknown and no participant passes.
        /// </summary>
        internal static DataTable GetRequestParticipantsTable(string expression, int ticketId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter(@"
				SELECT P.sPerson as sUser, ISNULL(P.sPersonEmail, P.Email2) as sUserEmail, P.iPersonId, P.iPersonLocaleId
				FROM TicketRequestParticipant TRP
				JOIN tHdTicket T ON T.iHdTicketId=TRP.TicketId
				JOIN tPerson P ON P.iPersonId=TRP.PersonId
				JOIN vHdSectionPerson HSP ON HSP.liHdSectionPersonHdSectionId = T.liHdTicketHdSectionId
				LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=P.iPersonId AND [Backup] = 0
				WHERE TRP.TicketId = @ticketId 
					AND P.iPersonId != T.liHdTicketUserPersonId 
					AND P.dPersonRemoved IS NULL
					AND P.bHidden = 0
					AND ISNULL(P.sPersonEmail, P.Email2) IS NOT NULL
					AND HSP.liHdSectionPersonPersonId=P.iPersonId
					AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
					AND " + expression, connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                SA.SelectCommand.Parameters.Add("@ticketId", SqlDbType.Int).Value = ticketId;
                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Passing 0 as personId means "all approvers"; the three-argument overload turns 0 into a
        /// NULL parameter.
        /// </summary>
        internal static System.Data.DataTable GetApprovalAuthorityTable(string expression, int hdTicketId)
        {
            return GetApprovalAuthorityTable(expression, hdTicketId, 0);
        }

        /// <summary>
        /// Returns approvers of the ticket from vApprovalAuthority who are section persons with an
        /// email, are not hidden or removed, and allow email notification. Each row also carries
        /// one act of the ticket (NULL columns if none). That act is the newest by dAct among the
        /// starting act and the acts sent by the requester whose kind is not Messaged.
        /// </summary>
        internal static System.Data.DataTable GetApprovalAuthorityTable(string expression, int hdTicketId, int personId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            using (var SA = new SqlDataAdapter(@"
				SELECT tAct.*, tPerson.sPersonEmail, tPerson.sPerson, tPerson.iPersonId, tPerson.iPersonLocaleId, tHdTicket.*, tHdSection.*
					from
					tHdTicket 
					INNER JOIN tHdSection ON iHdSectionId = liHdTicketHdSectionId
					---------------------------------------------------------------------------
					-- INNER JOIN Person that can approve ticket
					INNER JOIN vApprovalAuthority ON liApprovalAuthorityHdTicketId = iHdTicketId
					INNER JOIN tPerson ON iPersonId = liApprovalAuthorityPersonId
					INNER JOIN vHdSectionPerson ON liHdSectionPersonHdSectionId = liHdTicketHdSectionId AND liHdSectionPersonPersonId = iPersonId
                    LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=iPersonId AND [Backup] = 0
					---------------------------------------------------------------------------
					-- LEFT JOIN Last User Non-Process Act, OR Starting Act, what is newer
					LEFT JOIN (
						SELECT
							liHdTicketId = iHdTicketId,
							liActId = (
								SELECT TOP 1 iActId
								FROM tAct
								WHERE liActHdTicketId = iHdTicketId
									AND (
										liActKindId <> @iActKindId
										AND liActFromPersonId = liHdTicketUserPersonId
										OR iActId = liHdTicketStartingActId
									)
								ORDER BY dAct DESC
							)
					FROM tHdTicket
					) tHdTicketLastUserAct ON tHdTicketLastUserAct.liHdTicketId = iHdTicketId
					LEFT JOIN tAct ON tAct.iActId = tHdTicketLastUserAct.liActId
				---------------------------------------------------------------------------
				WHERE
					iHdTicketId = @iHdTicketId
					AND (@personId IS NULL OR iPersonId = @personId)
					AND sPersonEmail IS NOT NULL
					AND bHidden = 0
					AND dPersonRemoved IS NULL
                    AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
					AND (" + (expression ?? "1 = 1") + ")",
                    connectionScope.LegacyConnection))
            {
                SA.SelectCommand.Transaction = connectionScope.LegacyTransaction;
                SA.SelectCommand.Parameters.Add("@iHdTicketId", SqlDbType.Int).Value = hdTicketId;
                SA.SelectCommand.Parameters.Add("@iActKindId", SqlDbType.Int).Value = ActKind.Messaged;
                // 0 becomes DBNull, making "@personId IS NULL" true so every approver passes.
                // Example: personId 15 keeps only approver 15. A null expression is replaced by "1
                // = 1" in the SQL text.
                SA.SelectCommand.Parameters.Add("@personId", SqlDbType.Int).Value = personId == 0 ? DBNull.Value : (object)personId;

                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Returns the approvers that ftApprovers yields for the approval item, joined to the
        /// approval, ticket and section. The email, visibility and notification filters match
        /// GetApprovalAuthorityTable, and personId 0 again means no person filter. SELECT * returns
        /// the columns of all joined sources.
        /// </summary>
        internal static DataTable GetApprovalAuthorityTableForItem(string expression, int hdTicketId, int personId, int approvalItemId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            using (var sqlDataAdapter = new SqlDataAdapter(@"
				select * from tHdTicketApprovalItem ai
					cross apply ftApprovers(ai.iHdTicketApprovalItemId) approver
					join tPerson p on approver.iPersonId=p.iPersonId
					join tHdTicketApproval a on ai.liHdTicketApprovalItemHdTicketApprovalId=a.iHdTicketApprovalId
					join tHdTicket t on a.liHdTicketApprovalHdTicketId=t.iHdTicketId
					join tHdSection s on t.liHdTicketHdSectionId=s.iHdSectionId
					LEFT JOIN ProfileValue PV ON PV.ValueName = 'Software\ALC\Service Desk\SendNotificationByEmail' AND PV.PersonId=p.iPersonId AND [Backup] = 0
					where iHdTicketApprovalItemId=@approvalItemId
					AND (@personId IS NULL OR p.iPersonId = @personId)
					AND p.sPersonEmail IS NOT NULL
					AND bHidden = 0
					AND dPersonRemoved IS NULL
					AND (PV.IntValue = 1 OR PV.IntValue IS NULL)
					AND (" + (expression ?? "1 = 1") + ")",
                    connectionScope.LegacyConnection))
            {
                sqlDataAdapter.SelectCommand.Transaction = connectionScope.LegacyTransaction;
                sqlDataAdapter.SelectCommand.Parameters.Add("@approvalItemId", SqlDbType.Int).Value = approvalItemId;
                sqlDataAdapter.SelectCommand.Parameters.Add("@personId", SqlDbType.Int).Value = personId == 0 ? DBNull.Value : (object)personId;

                DataTable dt = new DataTable();
                sqlDataAdapter.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Passes a null locale, which becomes a NULL parameter. Under SQL's default null
        /// comparison the localized join then never matches, and the base section name is returned.
        /// </summary>
        internal static DataRow GetHdSectionRow(int hdSectionId)
        {
            return GetHdSectionRow(hdSectionId, null);
        }

        /// <summary>
        /// Returns a row with the single column sHdSection: the localized name for localeId when
        /// one exists, otherwise the base name. Rows[0] throws IndexOutOfRangeException for an
        /// unknown section id.
        /// </summary>
        internal static DataRow GetHdSectionRow(int hdSectionId, int? localeId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter(@"
				SELECT ISNULL(vHdSectionLoc.sHdSection, tHdSection.sHdSection) sHdSection
				FROM tHdSection
					LEFT JOIN vHdSectionLoc ON vHdSectionLoc.iHdSectionId = tHdSection.iHdSectionId AND iHdSectionLocaleId = @iLocaleId
				WHERE tHdSection.iHdSectionId=@iHdSectionId",
                   connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                SA.SelectCommand.Parameters.Add("iHdSectionId", SqlDbType.Int).Value = hdSectionId;
                SA.SelectCommand.Parameters.Add("iLocaleId", SqlDbType.Int).Value = localeId ?? (object)DBNull.Value;

                DataSet DS = new DataSet();
                SA.Fill(DS, "tHdSection");

                return DS.Tables["tHdSection"].Rows[0];
            }
        }

        /// <summary>
        /// Returns every tPerson column for the id. Rows[0] throws IndexOutOfRangeException when
        /// the person does not exist.
        /// </summary>
        internal static DataRow GetPersonRow(int personId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter("SELECT * FROM tPerson WHERE iPersonId = @PersonId",
                    connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                SA.SelectCommand.Parameters.Add("@PersonId", SqlDbType.Int).Value = personId;

                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt.Rows[0];
            }
        }

        /// <summary>
        /// Returns every tRole column for the id. Rows[0] throws IndexOutOfRangeException when the
        /// role does not exist.
        /// </summary>
        internal static DataRow GetRoleRow(int roleId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter("SELECT * FROM tRole WHERE iRoleId = @RoleId",
                    connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                SA.SelectCommand.Parameters.Add("@RoleId", SqlDbType.Int).Value = roleId;

                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt.Rows[0];
            }
        }

        /// <summary>
        /// Maps a lower-cased "table.column" key to the flags that column feeds. One stored column
        /// can feed several displayed fields: the requester id maps to User, Account, UserEmail and
        /// UserPhone, and the room id to Building and Room. Keys are built by
        /// CreateTicketFieldsMapping when the static field initializes.
        /// </summary>
        internal static Dictionary<string, TicketField> ticketFieldsMap = new Dictionary<string, TicketField>()
        {
            // GeneralFields
            { CreateTicketFieldsMapping("tHdTicket", "sHdTicketMessageTag"), TicketField.MessageTag },
            { CreateTicketFieldsMapping("tHdTicket", "sHdTicket"), TicketField.Name },
            { CreateTicketFieldsMapping("tHdTicket", "dHdTicketDeadline"), TicketField.Deadline },
            { CreateTicketFieldsMapping("tHdTicket", "liHdTicketSolverPersonId"), TicketField.Solver },
            // UserFields
            { CreateTicketFieldsMapping("tHdTicket", "liHdTicketUserPersonId"), TicketField.User | TicketField.Account | TicketField.UserEmail | TicketField.UserPhone },
            // DetailFields
            { CreateTicketFieldsMapping("tHdTicket", "liHdTicketHdSectionId"), TicketField.Section },
            { CreateTicketFieldsMapping("tHdTicket", "liHdTicketSlaId"), TicketField.Sla },
            { CreateTicketFieldsMapping("tHdTicket", "Priority"), TicketField.Priority },
            { CreateTicketFieldsMapping("tHdTicket", "dHdTicket"), TicketField.Created },
            { CreateTicketFieldsMapping("tHdTicket", "sHdTicketDeviceCode"), TicketField.DeviceNumber },
            { CreateTicketFieldsMapping("tHdTicket", "liHdTicketRoomId"), TicketField.Building | TicketField.Room },
        };

        /// <summary>
        /// Lower-cases both parts and joins them with a dot, so "tHdTicket" and "Priority" give
        /// "thdticket.priority". GetHdTicketFields lower-cases its tokens the same way, so matching
        /// ignores case.
        /// </summary>
        private static string CreateTicketFieldsMapping(string table, string column)
        {
            table = table.ToLower();
            column = column.ToLower();
            return String.Format("{0}.{1}", table, column);
        }

        /// <summary>
        /// Splits the list on commas, semicolons and spaces, looks each trimmed, lower-cased token
        /// up in ticketFieldsMap, and ORs the matching flags. Unknown or empty tokens are ignored.
        /// The mandatory fields are then always added, so the result is never None. A null fields
        /// string throws before any lookup.
        /// </summary>
        internal static TicketField GetHdTicketFields(string fields)
        {
            TicketField flags = TicketField.None;
            var splitted = fields.Split(new char[] { ',', ';', ' ' });
            foreach (var s in splitted)
            {
                TicketField f = TicketField.None;
                if (ticketFieldsMap.TryGetValue(s.Trim().ToLower(), out f))
                {
                    flags |= f;
                }
            }

            // Add mandatory fields
            return flags
                | TicketField.MessageTag
                | TicketField.Name
                | TicketField.Deadline
                | TicketField.UserFields
                | TicketField.Section
                | TicketField.Sla
                | TicketField.Created;
        }

        /// <summary>
        /// Returns a flat array with three strings per ticket: id, message tag, and subject (""
        /// when NULL). Tickets are those where the person sent a non-removed act, newest last-act
        /// first, with ties broken by descending ticket id. Removed tickets and tickets without a
        /// tag are skipped. countRecords 5 yields up to 15 strings.
        /// </summary>
        internal static string[] GetLastPersonCommunicationTickets(int personId, int countRecords)
        {
            List<string> result = new List<string>();
            using (var communicationTickets = MimerexContext.GetConnectionScope())
            {
                // countRecords is an int, so only a number is interpolated into TOP; 0 returns no
                // rows and an empty array.
                using (var command = new SqlCommand($@"
SELECT TOP {countRecords} T.iHdTicketId, T.sHdTicketMessageTag, T.sHdTicket 
FROM
    (   SELECT A.liActHdTicketId, MAX(A.dAct) LastReaction
    	FROM vAct A
	    WHERE A.liActFromPersonId = @PersonId AND A.dActRemoved IS NULL
		GROUP BY A.liActHdTicketId
	) AS CommunicationTickets
    INNER JOIN tHdTicket AS T ON CommunicationTickets.liActHdTicketId = T.iHdTicketId
WHERE T.dHdTicketRemoved IS NULL AND T.sHdTicketMessageTag IS NOT NULL
ORDER BY LastReaction DESC, T.iHdTicketId DESC
",
                    communicationTickets.LegacyConnection,
                    communicationTickets.LegacyTransaction))
                {
                    command.Parameters.AddWithValue("@PersonId", personId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(reader["iHdTicketId"].ToString());
                            result.Add(reader["sHdTicketMessageTag"].ToString());
                            result.Add(reader["sHdTicket"] == DBNull.Value ? "":reader["sHdTicket"].ToString());
                        }
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns the ticket's most recent act that is either the starting act or a non-removed,
        /// non-Messaged act sent by the requester, joined with the ticket and section columns. It
        /// returns null when nothing qualifies. The match is by dAct value, so acts sharing that
        /// timestamp all match, and only the first returned row is used.
        /// </summary>
        public static DataRow GetLastUserActRow(int hdTicketId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var adapter = new SqlDataAdapter(@"select * from tAct
                        inner join tHdTicket on iHdTicketId = liActHdTicketId
                        inner join tHdSection on liHdTicketHdSectionId=iHdSectionId
                        where dAct = (
		                    select max(dAct) from (
			                    select dAct from tAct where liActHdTicketId = @iHdTicketId and liActKindId <> @iActKindId and liActFromPersonId = liHdTicketUserPersonId and dActRemoved IS NULL
			                    union
			                    select dAct from tAct where liActHdTicketId = @iHdTicketId and iActId = liHdTicketStartingActId
		                    ) as a
	                    )
	                    and liActHdTicketId = @iHdTicketId",
                    connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                adapter.SelectCommand.Parameters.Add("@iActKindId", SqlDbType.Int).Value = ActKind.Messaged;
                adapter.SelectCommand.Parameters.Add("@iHdTicketId", SqlDbType.Int).Value = hdTicketId;

                DataTable table = new DataTable();
                adapter.Fill(table);
                if (table.Rows.Count > 0)
                    return table.Rows[0];
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns distinct members of role groupId who are persons of section sectionId, are not
        /// removed, disabled or hidden, and have at least one email. Each row also carries the
        /// section's columns. The filters sit in the last join's ON clause, which for inner joins
        /// acts like WHERE. Unlike the other recipient queries, there is no notification profile
        /// filter here.
        /// </summary>
        internal static DataTable GetGroupMembers(string expression, int groupId, int sectionId)
        {
            using (IConnectionScope connectionScope = MimerexContext.GetConnectionScope())
            {
                var SA = new SqlDataAdapter(@"
					SELECT P.*, HDS.*
					FROM (SELECT distinct liRolePersonPersonId
						  FROM tRolePerson RP
                          WHERE liRolePersonRoleId = @groupId) s
	                JOIN tPerson P ON s.liRolePersonPersonId = P.iPersonId
                    JOIN vHdSectionPerson AS HDSP ON HDSP.liHdSectionPersonPersonId=P.iPersonId AND HDSP.liHdSectionPersonHdSectionId = @sectionId
					JOIN tHdSection HDS ON HDS.iHdSectionId = @sectionId
	                AND dPersonRemoved IS NULL 
	                AND bPersonAccountDisabled = 0
	                AND bHidden = 0
	                AND (P.sPersonEmail IS NOT NULL OR P.Email2 IS NOT NULL)
					AND " + expression, connectionScope.LegacyConnection)
                {
                    SelectCommand = { Transaction = connectionScope.LegacyTransaction }
                };
                // Both ids are bound as parameters, and expression is appended as the final AND
                // condition of the last join.
                SA.SelectCommand.Parameters.AddWithValue("@groupId", groupId);
                SA.SelectCommand.Parameters.AddWithValue("@sectionId", sectionId);
                DataTable dt = new DataTable();
                SA.Fill(dt);

                return dt;
            }
        }

    };
}
