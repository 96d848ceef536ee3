/*
 * Drives the upload web service through its chunked-upload calls and checks each result by
 * querying the database directly. A session starts with BeginUpload, which returns the session id
 * as text, receives numbered parts through UploadDataPart, and is closed by EndUpload,
 * EndEmailUpload or CancelUpload. The helpers build sessions from byte arrays, make names and
 * ticket tags unique per run so that queries by name find one row, and turn refused calls into
 * their fault messages.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;
using static Mimerex.Tests.WebService.ServiceDatabase;

namespace Mimerex.Tests.WebService
{
    public class UploadTests
    {
        [Fact]
        public void BeginUploadStartsASessionInTheDatabase()
        {
            string name = Unique("report") + ".pdf";
            Guid session = Guid.Parse(Service.Text("BeginUpload", ("filename", name), ("fileType", "request")));
            try
            {
                // The new session is stored with the given file type and a parts count of zero.
                Assert.Equal("request|0", ServiceDatabase.Scalar("SELECT FileType + '|' + CAST(PartsCount AS NVARCHAR(10)) FROM UploadSession WHERE Id = @p0 AND FileName = @p1", session, name));
            }
            finally
            {
                // Cancelling in finally removes the session even when the assertion fails, so no
                // session is left behind.
                Service.Call("CancelUpload", ("sessionId", session));
            }
        }

        [Fact]
        public void UploadDataPartTakesThePartsInSequenceOnly()
        {
            Guid session = Begin("parts.bin");
            try
            {
                Part(session, 0, new byte[] { 1, 2, 3, 4 }, 2);
                // After part 0 is accepted, resending part 0 is refused because the service
                // expects the next number, 1.
                Assert.Contains("Part 0 is out of sequence: part 1 is expected.", Refused(() => Part(session, 0, new byte[] { 5 }, 1)));
                Assert.Contains("Part 2 is out of sequence", Refused(() => Part(session, 2, new byte[] { 5 }, 1)));
                // The declared length of 2 does not match the single byte sent, so the part is
                // refused.
                Assert.Contains("A part has from 0 to 2097152 bytes", Refused(() => Part(session, 1, new byte[] { 5 }, 2)));
                Part(session, 1, new byte[] { 5 }, 1);
                // Only the two accepted parts are counted, and part 1 holds the byte sent with the
                // correct length, so the refused calls stored nothing.
                Assert.Equal(2, ServiceDatabase.Scalar("SELECT PartsCount FROM UploadSession WHERE Id = @p0", session));
                Assert.Equal(new byte[] { 5 }, ServiceDatabase.Scalar("SELECT Data FROM UploadSessionPart WHERE UploadSessionId = @p0 AND PartSequenceNumber = 1", session));
            }
            finally
            {
                Service.Call("CancelUpload", ("sessionId", session));
            }
            // A session id that was never started is refused the same way as a cancelled one.
            Assert.Contains("does not exist or has ended", Refused(() => Part(Guid.NewGuid(), 0, new byte[] { 1 }, 1)));
        }

        [Fact]
        public void EndUploadJoinsThePartsInOrderIntoOneUnlinkedDocument()
        {
            string name = Unique("notes") + ".txt";
            Guid session = Upload(name, Encoding.UTF8.GetBytes("Hello, world!"), 3);
            // A wrong parts count is refused and leaves the session open, which is why the correct
            // call that follows still succeeds.
            Assert.Contains("The upload has 3 parts, not 2.", Refused(() => Service.Call("EndUpload", ("sessionId", session), ("partsCount", 2), ("actId", 0), ("contentId", ""))));

            Service.Call("EndUpload", ("sessionId", session), ("partsCount", 3), ("actId", 0), ("contentId", ""));
            // An act id of 0 stores the document with no act, and the assertion expects its
            // content type to be text/plain.
            Assert.Equal("text/plain", ServiceDatabase.Scalar("SELECT sDocumentContentType FROM tDocument WHERE sDocument = @p0 AND liDocumentActId IS NULL", name));
            Assert.Equal("Hello, world!", Encoding.UTF8.GetString((byte[])ServiceDatabase.Scalar("SELECT oDocument FROM tDocument WHERE sDocument = @p0", name)));
            // Ending the upload deletes both the session row and its part rows.
            Assert.Equal(0, ServiceDatabase.Scalar("SELECT (SELECT COUNT(*) FROM UploadSession WHERE Id = @p0) + (SELECT COUNT(*) FROM UploadSessionPart WHERE UploadSessionId = @p0)", session));
        }

        [Fact]
        public void EndUploadOfAnInlinePictureNamesItsDocumentInTheActsHtml()
        {
            // The act's HTML refers to the picture by the content id that EndUpload is given next.
            int act = Insert("INSERT INTO tAct (liActHdTicketId, liActKindId, sAct, ActHtml) VALUES (@p0, 5, 'Picture', '<p><img src=\"cid:logo1\"></p>')", NewTicket(Unique("[#")));
            Guid session = Upload("logo.png", new byte[] { 137, 80, 78, 71 }, 2);
            Service.Call("EndUpload", ("sessionId", session), ("partsCount", 2), ("actId", act), ("contentId", "logo1"));

            int document = Convert.ToInt32(ServiceDatabase.Scalar("SELECT iDocumentId FROM tDocument WHERE liDocumentActId = @p0 AND sDocumentContentId = 'logo1' AND sDocumentContentType = 'image/png'", act));
            // The cid reference is replaced by a marker that holds the new document's id.
            Assert.Equal("<p><img src=\"[$cid:" + document + "$]\"></p>", ServiceDatabase.Scalar("SELECT ActHtml FROM tAct WHERE iActId = @p0", act));
        }

        [Fact]
        public void EndEmailUploadRecordsTheEmailAsAnActWithItsFilesOnTheTaggedTicket()
        {
            // The tag is "[#" followed by eight hex digits and "]", and the email subject contains
            // it so the service can find this ticket.
            string tag = Unique("[#") + "]";
            int ticket = NewTicket(tag);
            Guid session = Upload("mail.eml", Encoding.UTF8.GetBytes(Email("RE: " + tag + " Printer")), 3);
            // EndEmailUpload returns the id of the new act as text.
            int act = int.Parse(Service.Text("EndEmailUpload", ("sessionId", session), ("partsCount", 3)));

            Assert.Equal(ticket + "|1|RE: " + tag + " Printer|jan@example.com", ServiceDatabase.Scalar(
                "SELECT CAST(liActHdTicketId AS NVARCHAR(10)) + '|' + CAST(liActKindId AS NVARCHAR(10)) + '|' + sAct + '|' + sActFromEmail FROM tAct WHERE iActId = @p0", act));
            // The act's notice holds the text/plain body, which is trimmed because the line ending
            // after it may be kept.
            Assert.Equal("The printer is broken.", ServiceDatabase.Scalar("SELECT mActNotice FROM tAct WHERE iActId = @p0", act).ToString().Trim());
            Assert.Equal("Log line", Encoding.UTF8.GetString((byte[])ServiceDatabase.Scalar("SELECT oDocument FROM tDocument WHERE liDocumentActId = @p0 AND sDocument = 'log.txt'", act)));
            int picture = Convert.ToInt32(ServiceDatabase.Scalar("SELECT iDocumentId FROM tDocument WHERE liDocumentActId = @p0 AND sDocumentContentId = 'pic1'", act));
            // The inline image with Content-ID pic1 becomes a document of the act, and the HTML
            // refers to it by that document's id.
            Assert.Contains("<img src=\"[$cid:" + picture + "$]\">", (string)ServiceDatabase.Scalar("SELECT ActHtml FROM tAct WHERE iActId = @p0", act));

            session = Upload("other.eml", Encoding.UTF8.GetBytes(Email("No tag " + Unique(""))), 1);
            Assert.Contains("names no ticket", Refused(() => Service.Call("EndEmailUpload", ("sessionId", session), ("partsCount", 1))));
            // The refused session is still open, so it is cancelled here.
            Service.Call("CancelUpload", ("sessionId", session));
        }

        [Fact]
        public void CancelUploadDiscardsTheSessionAndItsParts()
        {
            Guid session = Upload("cancelled.txt", new byte[] { 1, 2 }, 2);
            Service.Call("CancelUpload", ("sessionId", session));
            Assert.Equal(0, ServiceDatabase.Scalar("SELECT (SELECT COUNT(*) FROM UploadSession WHERE Id = @p0) + (SELECT COUNT(*) FROM UploadSessionPart WHERE UploadSessionId = @p0)", session));
            // Parts sent to a cancelled session are refused whatever their number.
            Assert.Contains("does not exist or has ended", Refused(() => Part(session, 2, new byte[] { 3 }, 1)));
        }

        /// <summary>
        /// Builds a multipart/mixed message with CRLF line endings. It holds a plain and an HTML
        /// body inside multipart/alternative, an inline PNG that the HTML refers to as cid:pic1,
        /// and a log.txt attachment. The last empty string ends the message with a CRLF.
        /// </summary>
        private static string Email(string subject)
        {
            return string.Join("\r\n", "From: Jan Novak <jan@example.com>", "To: Service Desk <hd@example.com>", "Subject: " + subject,
                "MIME-Version: 1.0", "Content-Type: multipart/mixed; boundary=\"m\"", "", "--m",
                "Content-Type: multipart/alternative; boundary=\"a\"", "", "--a", "Content-Type: text/plain; charset=utf-8", "", "The printer is broken.", "--a",
                "Content-Type: multipart/related; boundary=\"r\"", "", "--r", "Content-Type: text/html; charset=utf-8", "",
                "<html><body><p>The printer is broken.</p><img src=\"cid:pic1\"></body></html>", "--r",
                "Content-Type: image/png; name=\"pic.png\"", "Content-ID: <pic1>", "Content-Transfer-Encoding: base64", "", "iVBORw==", "--r--", "--a--",
                "--m", "Content-Type: text/plain; name=\"log.txt\"", "Content-Disposition: attachment; filename=\"log.txt\"", "", "Log line", "--m--", "");
        }

        private static Guid Begin(string name)
        {
            return Guid.Parse(Service.Text("BeginUpload", ("filename", name), ("fileType", "act")));
        }

        private static void Part(Guid session, int number, byte[] data, int length)
        {
            Service.Call("UploadDataPart", ("sessionId", session), ("partSequenceNumber", number), ("data", data), ("dataLen", length));
        }

        // a new session with the file in parts of nearly equal size
        private static Guid Upload(string name, byte[] file, int parts)
        {
            Guid session = Begin(name);
            // The part size is the file length divided by the count, rounded up. For 13 bytes in 3
            // parts it is 5, giving parts of 5, 5 and 3 bytes.
            int size = (file.Length + parts - 1) / parts;
            for (int i = 0; i < parts; i++)
            {
                // The declared length is the part size, or whatever bytes are left for the last
                // part.
                Part(session, i, file.Skip(i * size).Take(size).ToArray(), Math.Min(size, file.Length - i * size));
            }
            return session;
        }

        private static string Refused(Action call)
        {
            // Assert.Throws fails unless the call throws exactly SoapFault, so a refusal of any
            // other type fails the test.
            return Assert.Throws<SoapFault>(call).Message;
        }

        private static int NewTicket(string tag)
        {
            // Insert returns an int, which the tests use as the new ticket's id.
            return Insert("INSERT INTO tHdTicket (sHdTicketMessageTag, sHdTicket, liHdTicketHdSectionId) VALUES (@p0, 'Printer', 1)", tag);
        }

        private static string Unique(string prefix)
        {
            // Adds the first 8 hex digits of a new GUID in "N" format, which has no hyphens.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
