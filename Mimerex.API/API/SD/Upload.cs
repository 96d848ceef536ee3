using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using Mimerex.API.Common.Model.Database;
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.Hd;
using Rebex.Mail;
using Rebex.Mime.Headers;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Upload of a file or an e-mail in parts, over several requests. The session and its parts live in the database
    /// (UploadSession, UploadSessionPart), so that each request works on a new instance.
    /// </summary>
    public class Upload
    {
        /// <summary>
        /// The largest part that UploadDataPart takes: 2 MB.
        /// </summary>
        public const int MaxPartSize = 2 * 1024 * 1024;

        /// <summary>
        /// The fields hold one request's view of the session. Each request reloads them with
        /// CheckAndLoadSession.
        /// </summary>
        private Guid sessionId;
        private string fileName;
        /// <summary>
        /// This is the number of parts received, which is also the sequence number the next part
        /// must carry.
        /// </summary>
        private int partsCount;

        /// <summary>
        /// A new session for the file (fileType: request, act or folder); the file name may be empty for a folder.
        /// </summary>
        public Guid CreateNewSession(string filename, string fileType)
        {
            // Set before Execute, which always sends @id and @fileName from these fields.
            sessionId = Guid.NewGuid();
            fileName = filename ?? string.Empty;
            Execute("INSERT INTO UploadSession (Id, FileName, FileType) VALUES (@id, @fileName, @fileType)",
                cmd => cmd.Parameters.AddWithValue("@fileType", fileType ?? string.Empty));
            return sessionId;
        }

        /// <summary>
        /// Loads the session; throws for an unknown one or one that has ended.
        /// </summary>
        public void CheckAndLoadSession(Guid sessionId)
        {
            this.sessionId = sessionId;
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT FileName, PartsCount FROM UploadSession WHERE Id = @id", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@id", sessionId);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new ArgumentException("Upload session " + sessionId + " does not exist or has ended.");
                    }
                    // Cast directly, so FileName and PartsCount must not be NULL in the row.
                    fileName = (string)reader["FileName"];
                    partsCount = (int)reader["PartsCount"];
                }
            }
        }

        /// <summary>
        /// Throws unless the part is the next one: parts are numbered from 0.
        /// </summary>
        public void CheckSequence(int partSequenceNumber)
        {
            // After parts 0, 1 and 2 the next must be 3. Repeats and gaps are both refused.
            if (partSequenceNumber != partsCount)
            {
                throw new ArgumentException("Part " + partSequenceNumber + " is out of sequence: part " + partsCount + " is expected.");
            }
        }

        /// <summary>
        /// Stores the first dataLen bytes of data as the part.
        /// </summary>
        public void SavePart(byte[] data, int dataLen, int partSequenceNumber)
        {
            // dataLen may be less than the buffer, and only those bytes are stored. 0 is allowed
            // and stores an empty part.
            if (data == null || dataLen < 0 || dataLen > data.Length || dataLen > MaxPartSize)
            {
                throw new ArgumentException("A part has from 0 to " + MaxPartSize + " bytes of the data sent.");
            }
            // The copy keeps bytes past dataLen out of the stored part.
            byte[] part = new byte[dataLen];
            Array.Copy(data, part, dataLen);
            Execute("INSERT INTO UploadSessionPart (UploadSessionId, PartSequenceNumber, Data) VALUES (@id, @sequence, @data)", cmd =>
            {
                cmd.Parameters.AddWithValue("@sequence", partSequenceNumber);
                // Size -1 is varbinary(max), so a part is not cut to a fixed length.
                cmd.Parameters.Add("@data", SqlDbType.VarBinary, -1).Value = part;
            });
            // Only this instance is advanced. SaveSession must follow, or the next request loads
            // the old PartsCount and expects this part again.
            partsCount = partSequenceNumber + 1;
        }

        public void SaveSession()
        {
            Execute("UPDATE UploadSession SET PartsCount = @partsCount WHERE Id = @id", cmd => cmd.Parameters.AddWithValue("@partsCount", partsCount));
        }

        /// <summary>
        /// Throws unless the session has received partsCount parts.
        /// </summary>
        public void CheckPartsCount(int partsCount)
        {
            // The stored count includes parts saved by this instance, so a session with no parts
            // matches 0.
            if (partsCount != this.partsCount)
            {
                throw new ArgumentException("The upload has " + this.partsCount + " parts, not " + partsCount + ".");
            }
        }

        /// <summary>
        /// Stores the joined parts as a document of the act (unlinked for act 0): a new one for docId 0, else over document docId.
        /// An inline picture's content id is kept with it, and the act's HTML then names it by the document ([$cid:docId$]).
        /// </summary>
        public void SaveTempFile(int actId, int docId, string contentId)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                // The document and the act's HTML change together or not at all.
                scope.BeginTransaction();
                // The content type comes from the file name's extension. docId now holds the new
                // or updated id used in the replacement below.
                docId = SaveDocument(scope, actId, docId, fileName, MimeMapping.GetMimeMapping(fileName), JoinParts(scope), contentId);
                // Act 0 has no HTML to update, and without a content id there is nothing to
                // replace.
                if (actId != 0 && !string.IsNullOrEmpty(contentId))
                {
                    using (var command = new SqlCommand("SELECT ActHtml FROM tAct WHERE iActId = @actId", scope.LegacyConnection, scope.LegacyTransaction))
                    {
                        command.Parameters.AddWithValue("@actId", actId);
                        SetActHtml(scope, actId, ReplaceContentId(command.ExecuteScalar() as string, contentId, docId));
                    }
                }
                scope.CommitTransaction();
            }
        }

        /// <summary>
        /// Closes the session: the session and its parts are deleted.
        /// </summary>
        public void EndSession()
        {
            // Parts go before their session. An already ended session deletes no rows and does not
            // throw.
            Execute("DELETE FROM UploadSessionPart WHERE UploadSessionId = @id; DELETE FROM UploadSession WHERE Id = @id", null);
        }

        /// <summary>
        /// Records the joined parts, read as an e-mail, as a new e-mail act on the ticket whose message tag is in its subject,
        /// with its inline pictures and attachments as the act's documents; returns the act's id.
        /// </summary>
        public int SaveEmail()
        {
            var message = new MailMessage();
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                // The message is parsed before the transaction begins, so only the writes are
                // inside it.
                message.Load(new MemoryStream(JoinParts(scope)));
                int ticketId = HdTicket.FindTicket(message.Subject, scope.LegacyConnection, scope.LegacyTransaction);
                if (ticketId == HdTicket.TICKET_NOT_EXIST)
                {
                    throw new ArgumentException("The e-mail's subject names no ticket by its message tag.");
                }
                // Either view may be missing and is then null.
                string plain = message.AlternateViews.FirstOrDefault(v => v.MediaType == "text/plain")?.Content;
                string html = message.AlternateViews.FirstOrDefault(v => v.MediaType == "text/html")?.Content;
                MailAddress from = message.From.FirstOrDefault();
                // An absent or unknown sender is recorded as the guest.
                int personId = ((from == null ? null : Common.Person.GetByEmail(from.Address)) ?? Common.Person.GetGuest()).iPersonId;

                scope.BeginTransaction();
                int actId = Common.Act.CreateAct(ticketId, personId, message.Subject, plain, html, from?.DisplayName, from?.Address,
                    string.Join("; ", message.To), string.Join("; ", message.CC), DateTime.UtcNow, (int)tActKind.ActKind.Email);
                foreach (LinkedResource resource in message.Resources)
                {
                    // A picture with no file name is named by its content id. Its content stream
                    // must be a MemoryStream for the cast.
                    int docId = SaveDocument(scope, actId, 0, resource.FileName ?? resource.ContentId.Id, resource.MediaType,
                        ((MemoryStream)resource.GetContentStream()).ToArray(), resource.ContentId.Id);
                    // Each reference is rewritten as soon as its document id is known.
                    html = ReplaceContentId(html, resource.ContentId.Id, docId);
                }
                foreach (Attachment attachment in message.Attachments)
                {
                    SaveDocument(scope, actId, 0, attachment.FileName, attachment.MediaType, ((MemoryStream)attachment.GetContentStream()).ToArray(), null);
                }
                // With no pictures, the act keeps the HTML that CreateAct stored.
                if (message.Resources.Count > 0)
                {
                    SetActHtml(scope, actId, html);
                }
                scope.CommitTransaction();
                return actId;
            }
        }

        private byte[] JoinParts(IConnectionScope scope)
        {
            var file = new MemoryStream();
            // Ordering by sequence number puts the parts back in upload order.
            using (var command = new SqlCommand("SELECT Data FROM UploadSessionPart WHERE UploadSessionId = @id ORDER BY PartSequenceNumber",
                scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@id", sessionId);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        byte[] part = (byte[])reader["Data"];
                        file.Write(part, 0, part.Length);
                    }
                }
            }
            return file.ToArray();
        }

        private static int SaveDocument(IConnectionScope scope, int actId, int docId, string name, string contentType, byte[] content, string contentId)
        {
            // Both branches return one scalar: the new identity for docId 0, else docId itself.
            using (var command = new SqlCommand(docId == 0
                ? @"INSERT INTO tDocument (liDocumentActId, sDocument, sDocumentContentType, oDocument, sDocumentContentId)
VALUES (@actId, @name, @contentType, @content, @contentId); SELECT CAST(SCOPE_IDENTITY() AS INT)"
                : @"UPDATE tDocument SET liDocumentActId = @actId, sDocument = @name, sDocumentContentType = @contentType, oDocument = @content,
sDocumentContentId = @contentId WHERE iDocumentId = @docId; SELECT @docId", scope.LegacyConnection, scope.LegacyTransaction))
            {
                // Act 0 is stored as NULL, leaving the document unlinked.
                command.Parameters.AddWithValue("@actId", actId == 0 ? (object)DBNull.Value : actId);
                command.Parameters.AddWithValue("@docId", docId);
                command.Parameters.AddWithValue("@name", name ?? string.Empty);
                command.Parameters.AddWithValue("@contentType", contentType);
                command.Parameters.Add("@content", SqlDbType.VarBinary, -1).Value = content;
                // An empty content id is stored as NULL, like a null one.
                command.Parameters.AddWithValue("@contentId", string.IsNullOrEmpty(contentId) ? (object)DBNull.Value : contentId);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        // the HTML names an inline picture by its content id (cid:...); the product names it by its document ([$cid:docId$])
        private static string ReplaceContentId(string html, string contentId, int docId)
        {
            // The bracketed form must go first. With contentId img1 and docId 17, both
            // "[$cid:img1$]" and "cid:img1" become "[$cid:17$]". Replacing the plain form first
            // would give "[$[$cid:17$]$]". Null HTML stays null.
            return html?.Replace("[$cid:" + contentId + "$]", "[$cid:" + docId + "$]").Replace("cid:" + contentId, "[$cid:" + docId + "$]");
        }

        private static void SetActHtml(IConnectionScope scope, int actId, string html)
        {
            using (var command = new SqlCommand("UPDATE tAct SET ActHtml = @html WHERE iActId = @actId", scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@actId", actId);
                command.Parameters.AddWithValue("@html", (object)html ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        private void Execute(string sql, Action<SqlCommand> addParameters)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(sql, scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@id", sessionId);
                command.Parameters.AddWithValue("@fileName", fileName ?? string.Empty);
                addParameters?.Invoke(command);
                command.ExecuteNonQuery();
            }
        }
    }
}
