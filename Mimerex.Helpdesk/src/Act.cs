/*
 * Builds and stores helpdesk acts (ticket messages) on top of the legacy database connection and
 * the SD API. Every query runs through MimerexContext.GetConnectionScope, using that scope's
 * legacy connection and transaction, so the reads and writes join whatever transaction the caller
 * has open. One group of methods turns a tAct row into a quoted "original message" block, as plain
 * text or as HTML, for replies and forwards. A second group prepares outgoing mail: it attaches
 * stored documents, skips the ones referenced inline as [$cid:id$], and rewrites those inline
 * references into linked resources. CreateAct validates its input, resolves the creator and
 * creates the act through the API, optionally marking it as the ticket's starting act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.IO;

using Rebex.Mail;

using Resources;
using Mimerex.Context;
using Mimerex.Global;
using Mimerex.Hd;
using Db = Mimerex.Hd.Db;
using Mimerex.API.Common;
using Mimerex.API.SD;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD.Model;
using Mimerex.API.Common.Model;
using Mimerex.API.ExternService.WebService;
using Mimerex.Global.Connection;

using static Mimerex.Helpdesk.Mail.Actions;
using static Mimerex.Helpdesk.Mail.Actions.Reply;
using static Mimerex.Hd.AttachmentFile;

namespace Mimerex.Helpdesk
{
    public class Act
    {
        /// <summary>
        /// Looks up the ticket of the given act with TOP 1, then reads that ticket's starting act
        /// id.
        /// </summary>
        internal static int GetStartingAct(int nActId)
        {
            using (var connectionScope = MimerexContext.GetConnectionScope())
            using (SqlCommand cmd = new SqlCommand(@"
                    SELECT liHdTicketStartingActId
                    FROM tHdTicket
                    WHERE iHdTicketId = (SELECT TOP 1 liActHdTicketId FROM tAct WHERE iActId = @nActId)", connectionScope.LegacyConnection, connectionScope.LegacyTransaction))
            {
                cmd.Parameters.Add("@nActId", System.Data.SqlDbType.Int).Value = nActId;
                // ExecuteScalar gives null when no row matches and DBNull when the column is
                // empty. The first makes ToString throw, and the second yields "", which int.Parse
                // rejects, so there is no default value.
                return int.Parse(cmd.ExecuteScalar().ToString());
            }
        }

        /// <summary>
        /// returns the last comment (SDD message) which was sent to applicant in a given ticket
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns>id of act witch represent the comment</returns>
        public static string GetLastMessageToApplicant(int ticket)
        {
            DataTable dt = new DataTable();

            // Takes the newest act, by dAct descending, that is flagged as waiting for the user
            // and was addressed to the ticket's own user email.
            using (var connectionScope = MimerexContext.GetConnectionScope())
            using (SqlDataAdapter da = new SqlDataAdapter(@"
                        SELECT TOP 1 *
                        FROM tAct a
                            JOIN tHdTicket t ON t.iHdTicketId=a.liActHdTicketId
                        WHERE a.bWaitingForUser=1
                            AND t.sHdTicketUserEmail=a.sActToEmail
                            AND t.iHdTicketId=@ticket
                        ORDER BY a.dAct desc", connectionScope.LegacyConnection))
            {
                da.SelectCommand.Transaction = connectionScope.LegacyTransaction;
                da.SelectCommand.Parameters.Add("@ticket", System.Data.SqlDbType.Int).Value = ticket;
                da.Fill(dt);
            }

            // A ticket with no such message gives an empty string instead of null.
            if (dt.Rows.Count == 0)
            {
                return "";
            }

            return Act.GetOriginalMessage(dt.Rows[0]);
        }

        /// <summary>
        /// Return html code with from, sent, to, cc, subject and a text. This complex message could be using for forwarding an message or for calling analogical reply.
        /// </summary>
        /// <param name="row">data row with an records from tAct</param>
        /// <returns></returns>
        internal static string GetOriginalMessage(DataRow row, int? recordId = null, bool forUser = true, bool fillTimeShift = true, bool fillFromEmail = true, string attachmentList = "")
        {
            // ToString turns DBNull columns into "", so each later Length check treats a missing
            // value as empty. When fillFromEmail is false the sender address is left out entirely.
            string from = row["sActFrom"].ToString();
            string fromEmail = fillFromEmail ? row["sActFromEmail"].ToString() : "";
            string sent = row["dAct"].ToString();
            string to = row["sActTo"].ToString();
            string toEmail = row["sActToEmail"].ToString();
            string subject = row["sAct"].ToString();
            string body = row["mActNotice"].ToString();
            string cc = row["sActCc"].ToString();

            return GetOriginalMessage(from, fromEmail, sent, to, toEmail, cc, subject, body, recordId, forUser, fillTimeShift, attachmentList);
        }

        internal static string GetOriginalMessage(string from, string fromEmail, string sent, string to, string toEmail, string cc, string subject, string body, int? recordId = null, bool forUser = true, bool fillTimeShift = true, string attachmentList = "")
        {
            // sent arrives as the row's DateTime rendered by ToString, so parsing it back uses the
            // same current culture. The UTC value is then converted to local time, optionally for
            // the record's time zone.
            sent = UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(DateTime.Parse(sent), recordId, forUser, fillTimeShift);

            // A trailing space and angle brackets join name and address, e.g. "Jan" and "jan@x"
            // become "Jan <jan@x>"; with the name empty, only "<jan@x>" is left.
            if (from.Length > 0)
            {
                from += " ";
            }
            if (fromEmail.Length > 0)
            {
                fromEmail = "<" + fromEmail + ">";
            }

            if (to.Length > 0)
            {
                to += " ";
            }

            string toReceipts = string.Empty;
            if (toEmail.Length > 0)
            {
                toEmail = "<" + toEmail + ">";
            }
            // The To line, and the Cc line below, carry their own leading CRLF. An empty value
            // therefore fills its placeholder with "" and no blank header line is left.
            if ((to + toEmail).Length > 0)
            {
                toReceipts = "\r\n" + GlobalResource.To + ": " + to + toEmail;
            }

            if (cc.Length > 0)
            {
                cc = "\r\n" + GlobalResource.Cc + ": " + cc;
            }

            // With attachment names present, a different resource pattern is used. It has an extra
            // placeholder, so the argument order differs from the pattern below.
            if (!String.IsNullOrEmpty(attachmentList))
            {
                attachmentList = "\r\n" + GlobalResource.Attachments + ": " + attachmentList;
                return string.Format(GlobalResource.BrOriginalMessageBrFromColonParamParamBrSentColonParamBrToColonParamParamBrSubjectColonParamAttachmentsColonParamBrBrParamBrBr1, from, fromEmail, sent, toReceipts, cc, subject, attachmentList, body);
            }

            return string.Format(GlobalResource.BrOriginalMessageBrFromColonParamParamBrSentColonParamBrToColonParamParamBrSubjectColonParamBrBrParamBrBr, from, fromEmail, sent, toReceipts, cc, subject, body);
        }

        /// <summary>
        /// Return html code with from, sent, to, cc, subject and a text. This complex message could be using for forwarding an message or for calling analogical reply.
        /// </summary>
        /// <param name="row">data row with an records from tAct</param>
        /// <returns></returns>
        internal static string GetOriginalMessageHtml(DataRow row, int? recordId = null, bool forUser = true, bool fillTimeShift = true, bool fillFromEmail = true, string attachmentList = "")
        {
            string from = row["sActFrom"].ToString();
            string fromEmail = fillFromEmail ? row["sActFromEmail"].ToString() : "";
            string sent = row["dAct"].ToString();
            string to = row["sActTo"].ToString();
            string toEmail = row["sActToEmail"].ToString();
            string subject = row["sAct"].ToString();

            // The stored HTML body is preferred. Its line breaks become spaces because the markup
            // already carries its own layout. The plain-text fallback is HTML-encoded, and its
            // breaks become <br>.
            string body = GetHTMLContent(row["ActHtml"].ToString());
            string newLineReplacement = " ";
            // GetHTMLContent returns null for an empty ActHtml, so this check catches both a
            // missing and an empty HTML body.
            if (string.IsNullOrEmpty(body))
            {
                body = Mail.GetHtmlFriendly(row["mActNotice"].ToString(), false);
                newLineReplacement = "<br>";
            }

            string cc = row["sActCc"].ToString();

            return GetOriginalMessageHtml(from, fromEmail, sent, to, toEmail, cc, subject, body, newLineReplacement, recordId, forUser, fillTimeShift, attachmentList);
        }

        /// <summary>
        /// Return html code with from, sent, to, cc, subject and a text. This complex message could be using for forwarding an message or for calling analogical reply.
        /// </summary>
        /// <returns></returns>
        internal static string GetOriginalMessageHtml(string from, string fromEmail, string sent, string to, string toEmail, string cc, string subject, string body, string newLineReplacement, int? recordId = null, bool forUser = true, bool fillTimeShift = true, string attachmentList = "")
        {
            sent = UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(DateTime.Parse(sent), recordId, forUser, fillTimeShift);

            if (from.Length > 0) { from += " "; }
            if (fromEmail.Length > 0) { fromEmail = "<" + fromEmail + ">"; }

            if (to.Length > 0) { to += " "; }
            if (toEmail.Length > 0) { toEmail = "<" + toEmail + ">"; }

            // From, Sent and Subject rows are always written, and To, Cc and Attachments rows only
            // when they have text. Header values pass through GetHtmlFriendly before going into
            // the markup.
            string html = "<hr noshade class=\"quoted_message_line\">";
            html += "<span class=\"quoted_header_font\">";
            html += "<b>" + Mail.GetHtmlFriendly(GlobalResource.From) + ": </b>" + Mail.GetHtmlFriendly(from) + Mail.GetHtmlFriendly(fromEmail) + "<br>";
            html += "<b>" + Mail.GetHtmlFriendly(GlobalResource.Sent) + ": </b>" + Mail.GetHtmlFriendly(sent) + "<br>";
            if (to.Length > 0)
            {
                html += "<b>" + Mail.GetHtmlFriendly(GlobalResource.To) + ": </b>" + Mail.GetHtmlFriendly(to) + Mail.GetHtmlFriendly(toEmail) + "<br>";
            }
            if (cc.Length > 0)
            {
                html += "<b>" + Mail.GetHtmlFriendly(GlobalResource.Cc) + ": </b>" + Mail.GetHtmlFriendly(cc) + "<br>";
            }
            html += "<b>" + Mail.GetHtmlFriendly(GlobalResource.SubjectMail) + ": </b>" + Mail.GetHtmlFriendly(subject) + "<br>";
            if (!String.IsNullOrEmpty(attachmentList))
            {
                // The attachment list is not passed through GetHtmlFriendly, so it enters the
                // markup exactly as given.
                html += "<b>" + Mail.GetHtmlFriendly(GlobalResource.Attachments) + ": </b>" + attachmentList + "<br>";
            }
            html += "</span><br><br>";

            // These two steps make line endings uniform: "a\r\nb\nc" first becomes
            // "a\r\r\nb\r\nc", then "a\r\nb\r\nc". Every break can then be matched by the single
            // newline replacement below.
            body = body.Replace("\n", "\r\n");
            body = body.Replace("\r\r\n", "\r\n");

            html += "<div class=\"msgbodyform\">" + body.Replace(System.Environment.NewLine, newLineReplacement) + "</div>";
            return html;
        }

        /// <summary>
        /// Returns the inner part of the body element. Empty input gives null, input without
        /// "&lt;body" is returned whole, and a missing "&lt;/body&gt;" means reading to the end.
        /// Both tag searches ignore case.
        /// </summary>
        internal static string GetHTMLContent(string htmlMsg)
        {
            if (htmlMsg == "")
            {
                return null;
            }
            int iBodyBegin = htmlMsg.IndexOf("<body", StringComparison.CurrentCultureIgnoreCase);
            int iBodyEnd = htmlMsg.IndexOf("</body>", StringComparison.CurrentCultureIgnoreCase);

            if (iBodyBegin == -1)
            {
                return htmlMsg;
            }
            if (iBodyEnd == -1)
            {
                iBodyEnd = htmlMsg.Length;
            }
            string sResultContent = htmlMsg;

            int iOpeningBodyTagEnd = sResultContent.IndexOf('>', iBodyBegin);
            // If the opening tag has attributes, the body element becomes a span that keeps them:
            // "<body class=\"x\">Hi</body>" gives "<span class=\"x\">Hi</span>". A bare
            // "<body>Hi</body>" gives just "Hi".
            if (iOpeningBodyTagEnd > iBodyBegin + "<body".Length)
            {
                sResultContent = "<span " + sResultContent.Substring(iBodyBegin + "<body".Length, iBodyEnd - (iBodyBegin + "<body".Length)).Trim() + "</span>";
            }
            else
            {
                sResultContent = sResultContent.Substring(iOpeningBodyTagEnd + 1, iBodyEnd - iOpeningBodyTagEnd - 1).Trim();
            }

            return sResultContent;
        }

        /// <summary>
        /// Attach to message all attachment in an appropriate act.
        /// </summary>
        /// <param name="m">message</param>
        /// <param name="actId">act id</param>
        internal static void SetAttachments(MailMessage m, int actId, string originalHtml)
        {
            // Adds each stored document of the act to the message. Rows with no content are
            // skipped, and so are documents that originalHtml references inline, because those
            // travel as linked resources instead.
            using (var connectionScope = MimerexContext.GetConnectionScope())
            using (SqlCommand command = new SqlCommand("SELECT * FROM tDocument WHERE liDocumentActId = @ActId", connectionScope.LegacyConnection, connectionScope.LegacyTransaction))
            {
                command.Parameters.Add("@ActId", System.Data.SqlDbType.Int).Value = actId;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!(reader["oDocument"] is System.DBNull))
                        {
                            if (!IsAttachmentInlineImage(originalHtml, (int)reader["iDocumentId"]))
                            {
                                Attachment attachment = new Attachment();

                                attachment.Options = Rebex.Mime.MimeOptions.CreateMimeMultiparts;

                                //there is same miming in Rebex lib v7. If you change this, change also version requirement in dlls and update MIMEREX wiki page MIMEREX supported software and utilities
                                attachment.SetContent(new MemoryStream((byte[])reader["oDocument"]), reader["sDocument"].ToString(), reader["sDocumentContentType"].ToString());
                                m.Attachments.Add(attachment);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks if the attachment is an inline picture embedded in the HTML content of the message.
        /// </summary>
        /// <param name="originalHtml">HTML content of the message</param>
        /// <param name="attachmentId">id of attachment to check</param>
        /// <returns></returns>
        internal static bool IsAttachmentInlineImage(string originalHtml, int attachmentId)
        {
            // With no HTML, no attachment counts as inline, so every document with content gets
            // attached.
            if (string.IsNullOrEmpty(originalHtml))
            {
                return false;
            }
            // The reference token has the form [$cid:ID$], so document 42 is inline when the HTML
            // contains "[$cid:42$]".
            return originalHtml.Contains("[$cid:" + attachmentId.ToString() + "$]");
        }

        /// <summary>
        /// Return string with all attachment names in an appropriate act
        /// </summary>
        /// <param name="actId">act id</param>
        /// <returns></returns>
        internal static string GetAttachmentNames(int actId)
        {
            // Unlike SetAttachments, this lists every document row of the act, including rows with
            // no stored content.
            string attachmentsString = "";
            using (var connectionScope = MimerexContext.GetConnectionScope())
            using (SqlCommand command = new SqlCommand("SELECT * FROM tDocument WHERE liDocumentActId = @ActId", connectionScope.LegacyConnection, connectionScope.LegacyTransaction))
            {
                command.Parameters.Add("@ActId", System.Data.SqlDbType.Int).Value = actId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        attachmentsString += reader["sDocument"].ToString() + ", ";
                    }
                }
            }
            // Strips the last separator: "a.pdf, b.png, " becomes "a.pdf, b.png". An act with no
            // documents gives "".
            return attachmentsString.TrimEnd().TrimEnd(',');
        }

        /// <summary>
        /// Get encoded pictures from message, get attachments and replace encoded pictures in message body
        /// </summary>
        /// <returns></returns>
        internal static string EncodeEmbeddedPictures(ref string body, ref List<LinkedResourceAttachment> attachments)
        {
            using (var connectionScope = MimerexContext.GetConnectionScope())
            {
                // Matches a double-quoted value ending in the token, for example
                // "images/[$cid:42$]" in quotes. Group 1 captures the document id. The text before
                // the token may not contain a quote or a backslash.
                Regex regex = new Regex("\"" + @"[^\""\\]*\[\$cid:(\d+)\$\]" + "\"", RegexOptions.IgnoreCase);
                MatchCollection matches = regex.Matches(body);

                // Each id is fetched and attached once, even when the body references the same
                // image several times.
                var fetchedItems = new HashSet<int>();
                foreach (Match match in matches)
                {
                    var id = System.Convert.ToInt32(match.Groups[1].Value);
                    if (fetchedItems.Contains(id)) // item has been already processed
                        continue;

                    fetchedItems.Add(id);
                    using (SqlCommand command = new SqlCommand("SELECT sDocument, oDocument, sDocumentContentType FROM tDocument WHERE iDocumentId = @attachmentId", connectionScope.LegacyConnection, connectionScope.LegacyTransaction))
                    {
                        command.Parameters.Add("@attachmentId", System.Data.SqlDbType.Int).Value = id;
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (!(reader["oDocument"] is System.DBNull))
                                {
                                    LinkedResourceAttachment attachment = new LinkedResourceAttachment(reader["sDocument"] as string, Guid.NewGuid(), id, reader["sDocumentContentType"] as string, new MemoryStream((byte[])reader["oDocument"]));
                                    attachments.Add(attachment);
                                    // Replaces every quoted reference to this id, prefix included,
                                    // with "cid:" plus the new attachment's UniqueName. Ids with
                                    // no stored content keep their original token.
                                    body = regex.Replace(body, m => m.Groups[1].Value == match.Groups[1].Value ? string.Format("\"cid:{0}\"", attachment.UniqueName) : m.Value);
                                }
                            }
                        }
                    }
                }
            }
            return body;
        }

        internal static string GetHdTicketName(DataRow row)
        {
            return GetHdTicketName(row, "sHdTicket");
        }

        internal static string GetHdTicketName(DataRow row, string column)
        {
            // A ticket without a name shows only its message tag. Otherwise a resource pattern
            // combines the tag and the name.
            if (row[column] is System.DBNull)
            {
                return row["sHdTicketMessageTag"].ToString();
            }
            else
            {
                return string.Format(GlobalResource.ParamSquareBracketParamSquareBracket, row["sHdTicketMessageTag"].ToString(), row[column] as string);
            }
        }

        internal static string GetHdTicketTag(DataRow row)
        {
            return row["sHdTicketMessageTag"].ToString();
        }

        /// <summary>
        /// Creates a new act based on specific properties.
        /// </summary>
        /// <param name="ticketId">Id of ticket to which the act should be added.</param>
        /// <param name="creatorId">Id of actor who created the act.</param>
        /// <param name="subject">Subject of the act.</param>
        /// <param name="message">Text of the act.</param>
        /// <param name="intActKindId">Act kind.</param>
        /// <param name="showApplicant">Should be act visible to applicant? 0-false, 1-true</param>
        /// <param name="isStarttingAct">Is act should be set as starting act of ticket?(For workflow use only). 0-false, 1-true</param>
        /// <param name="checkMessage">Check if email message is valid. 0-false, 1-true</param>
        /// <returns>The id of the act.</returns>
        public static int CreateAct(int ticketId, int creatorId, string subject, string message, string HTMLmessage, string senderName, string fromEmail, string ToEmails, string CcEmails, DateTime created, int intActKindId, bool? showApplicant, bool isStarttingAct, bool checkMessage)
        {
            // All checks, the act creation and the starting-act update share this scope's legacy
            // transaction.
            using (var connectionScope = MimerexContext.GetConnectionScope())
            {
                //validate ticket existence
                if (!HdTicket.IsExistingTicket(connectionScope.LegacyConnection, connectionScope.LegacyTransaction, ticketId))
                {
                    throw new ArgumentException(string.Format("Ticket id {0} not found.", ticketId));
                }

                // Sets the acting user for the API calls below to creatorId, even when the
                // recorded creator is later resolved from fromEmail.
                ApiUtils.SetCurrentUser(creatorId);

                tActKind.ActKind actkind;
                // Only values defined in tActKind.ActKind are accepted; any other number is
                // rejected before anything is written.
                if (Enum.IsDefined(typeof(tActKind.ActKind), intActKindId))
                {
                    actkind = (tActKind.ActKind)intActKindId;
                }
                else
                {
                    throw new ArgumentException(string.Format("Unsupported ActKind id {0}.", intActKindId));
                }

                if (string.IsNullOrEmpty(subject))
                {
                    // A missing subject is replaced by the ticket's shared subject string.
                    subject = Db.GetSharedStringByTicket(connectionScope.LegacyConnection, connectionScope.LegacyTransaction, ticketId, Db.SharedResourceString.Subject);
                }

                // The body and recipient checks run only for email acts and only when checkMessage
                // is set. Either the plain or the HTML body is enough.
                if (actkind == tActKind.ActKind.Email && checkMessage)
                {
                    bool isMsgNull = string.IsNullOrEmpty(message);
                    bool isHMTLMsgNull = string.IsNullOrEmpty(HTMLmessage);
                    if (isMsgNull && isHMTLMsgNull)
                    {
                        throw new ArgumentException("Email message body can not be empty.");
                    }

                    if (string.IsNullOrEmpty(ToEmails))
                    {
                        throw new ArgumentException("Email recipients was not filled.");
                    }
                }

                tPerson creator;
                // For email and telephone acts the creator is found by sender address. An unknown
                // address gets the guest person, named after senderName or, if that is empty,
                // after the address itself. ToEmails and CcEmails are trimmed later, so for these
                // kinds they must not be null.
                if (actkind == tActKind.ActKind.Email || actkind == tActKind.ActKind.Telephone)
                {
                    // use email to find creator
                    creator = Mimerex.API.Common.Person.GetByEmail(fromEmail);
                    if (creator == null)
                    {
                        creator = API.Common.Person.GetGuest();
                        if (!string.IsNullOrEmpty(senderName))
                        {
                            creator.sPerson = senderName;
                            creator.sPersonEmail = fromEmail;
                        }
                        else
                        {
                            creator.sPerson = fromEmail;
                            creator.sPersonEmail = fromEmail;
                        }
                    }
                }
                else
                {
                    // set defaults - act is existing only in MIMEREX, set current logged user
                    creator = API.Common.Person.GetById(creatorId);
                    // Other kinds always take the current UTC time and have no recipients,
                    // whatever the caller passed.
                    created = DateTime.UtcNow;
                    ToEmails = string.Empty;
                    CcEmails = string.Empty;
                }

                ActCreateSettings settings = new ActCreateSettings() { ActCreated = created };
                // Only a starting act gets a mark; otherwise the mark stays null.
                settings.ActMark = isStarttingAct ? ActMark.ActMarkId.Start : (ActMark.ActMarkId?)null;
                settings.ShowToRequester = showApplicant;
                // Rights checks are skipped for acts created through this method.
                settings.IgnoreRights = true;
                settings.ActTo = ToEmails.Trim();
                settings.ActCc = CcEmails.Trim();
                settings.RemoveServiceMail = false;

                // Plain text alone is HTML-encoded and wrapped into a minimal document, so the API
                // always receives HTML.
                if (string.IsNullOrEmpty(HTMLmessage))
                {
                    HTMLmessage = "<html><body>" + StringLib.HtmlEncode2(message, true) + "</body></html>";
                }
                HTMLmessage = Mimerex.Global.StringLib.ConvertMSOListToHTML(HTMLmessage);
                HtmlTextModel html = new API.Common.Model.HtmlTextModel(HTMLmessage);

                var act = Mimerex.API.SD.Act.Create(ticketId, subject, html, creator, null, actkind, settings);

                if (isStarttingAct)
                {
                    //write id of newly created act to database
                    SqlCommand cmd = new SqlCommand("update tHdTicket set liHdTicketStartingActId=@iActId where iHdTicketId=@iHdTicketId", connectionScope.LegacyConnection, connectionScope.LegacyTransaction);
                    cmd.Parameters.Add("@iActId", System.Data.SqlDbType.Int).Value = act.iActId;
                    cmd.Parameters.Add("@iHdTicketId", System.Data.SqlDbType.Int).Value = ticketId;
                    cmd.ExecuteNonQuery();
                    // The ticket is pointed at the new act first, then approval entry runs for the
                    // ticket's current state, or for state 0 when it has none.
                    HdTicket.EnterApprovalDuringChangeState(connectionScope.LegacyConnection, connectionScope.LegacyTransaction, ticketId, HdTicket.GetCurrentStateId(connectionScope.LegacyConnection, connectionScope.LegacyTransaction, ticketId) ?? 0);
                }

                return act.iActId;
            }
        }

        //insert html into fullbody if exist
        internal static string insertHtmlIncludingPictures(string htmlAtStart, string originalHtml, string comment, int actId, ref List<LinkedResourceAttachment> attachments, bool extractBody = true)
        {
            // With no HTML or an act id of 0, the result is the prefix plus the comment as
            // HTML-friendly text; a null comment counts as empty.
            if (string.IsNullOrEmpty(originalHtml) || actId == 0)
            {
                return htmlAtStart + Mail.GetHtmlFriendly(comment ?? "", true);
            }
            // Inline [$cid:id$] images become linked resources, added to the caller's attachments
            // list before the body is assembled.
            originalHtml = Act.EncodeEmbeddedPictures(ref originalHtml, ref attachments);
            string fullBodyNew;
            // extractBody keeps only the body content inside a msgbodyform div; otherwise the
            // whole HTML document is appended after the prefix.
            if (extractBody)
            {
                fullBodyNew = "<div class=\"msgbodyform\">" + StringLib.ExtractBody(originalHtml) + "</div>";
            }
            else
            {
                fullBodyNew = originalHtml;
            }

            fullBodyNew = htmlAtStart + fullBodyNew;
            return fullBodyNew;
        }
    }
}
