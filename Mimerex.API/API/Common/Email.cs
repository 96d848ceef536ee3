using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Mimerex.Context;
using Mimerex.Context.DB;
using MimeKit;

namespace Mimerex.API.Common
{
    /// <summary>
    /// The mail queue, from which the product's mail sender delivers.
    /// </summary>
    public static class Email
    {
        /// <summary>
        /// Queue priorities: a lower number is sent sooner.
        /// </summary>
        public enum MailQueuePriority
        {
            /// <summary>
            /// Stored as the int in MailQueue.Priority. The gaps leave room for levels in between,
            /// e.g. 7000 sends after High and before Normal.
            /// </summary>
            Highest = 1000,
            High = 5000,
            Normal = 10000,
            Low = 20000,
            Lowest2 = 100000,
        }

        /// <summary>
        /// Stores the whole message in MailQueue: the sender, the To and Cc addresses, the subject and the MIME.
        /// </summary>
        public static void Queue(Rebex.Mail.MailMessage message, MailQueuePriority priority)
        {
            using (var mime = new MemoryStream())
            {
                // Saved before queuing so the stored MIME holds the whole message; this overload
                // puts only To and Cc into Recipients.
                message.Save(mime);
                Queue(message.From.FirstOrDefault()?.Address, message.To.Concat(message.CC).Select(a => a.Address), message.Subject, mime, priority);
            }
        }

        /// <summary>
        /// Stores the whole message in MailQueue: the sender, the To, Cc and Bcc addresses, the subject and the MIME.
        /// </summary>
        public static void Queue(System.Net.Mail.MailMessage message, MailQueuePriority priority)
        {
            using (var mime = new MemoryStream())
            {
                FormatOptions options = FormatOptions.Default.Clone();
                // CRLF line endings, as SMTP expects, whatever the platform default is.
                options.NewLineFormat = NewLineFormat.Dos;
                MimeMessage.CreateFromMailMessage(message).WriteTo(options, mime);
                // Bcc addresses go into Recipients here, unlike the Rebex overload; a null From
                // gives a NULL sender.
                Queue(message.From?.Address, message.To.Concat(message.CC).Concat(message.Bcc).Select(a => a.Address), message.Subject, mime, priority);
            }
        }

        private static void Queue(string sender, IEnumerable<string> recipients, string subject, MemoryStream mime, MailQueuePriority priority)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("INSERT INTO MailQueue (Sender, Recipients, Subject, Mime, Priority) VALUES (@Sender, @Recipients, @Subject, @Mime, @Priority)",
                scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@Sender", (object)sender ?? DBNull.Value);
                // Example: addresses A and B give "A; B"; no recipients give an empty string, not
                // NULL.
                command.Parameters.AddWithValue("@Recipients", string.Join("; ", recipients));
                command.Parameters.AddWithValue("@Subject", (object)subject ?? DBNull.Value);
                // The MIME bytes are stored as UTF-8 text.
                command.Parameters.AddWithValue("@Mime", Encoding.UTF8.GetString(mime.ToArray()));
                command.Parameters.AddWithValue("@Priority", (int)priority);
                command.ExecuteNonQuery();
            }
        }
    }
}
