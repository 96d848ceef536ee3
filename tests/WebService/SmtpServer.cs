/*
 * Redirects the service's SMTP settings in tProperty for the life of an instance, and reads what
 * the SMTP server delivered into its Maildir. The constructor snapshots the three setting rows and
 * then writes either the test values or nothing. Dispose writes the snapshot back through the same
 * delete-and-insert Set. Received scans the Maildir's new folder and filters by the X-RcptTo
 * header.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using MimeKit;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// The SMTP server start.sh starts (its Maildir .run/mail) and the service's SMTP settings in tProperty.
    /// </summary>
    public sealed class SmtpServer : IDisposable
    {
        public const string Sender = "servicedesk@example.com";

        /// <summary>
        /// Holds one entry per saved setting: the name, the integer value and the string value as
        /// read, with DBNull for NULL columns.
        /// </summary>
        private readonly List<object[]> saved = new List<object[]>();

        public static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up the parent directories from the test binaries until one of them holds
                // start.sh.
                while (!File.Exists(Path.Combine(dir, "start.sh")))
                {
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                }
                return dir;
            }
        }

        /// <summary>
        /// Points the SMTP settings at the server (or, when off, removes them) until disposed, then puts back the previous ones.
        /// </summary>
        public SmtpServer(bool on = true)
        {
            using (var connection = new SqlConnection(ServiceDatabase.ConnectionString))
            {
                connection.Open();
                using (var command = new SqlCommand("SELECT sProperty, iPropertyValue, sPropertyValue FROM tProperty WHERE sProperty IN ('SmtpServer', 'SmtpPort', 'StandardSenderAddress')", connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        saved.Add(new[] { reader[0], reader[1], reader[2] });
                    }
                }
            }
            // The port goes in iPropertyValue, and the host and sender go in sPropertyValue. With
            // on false the list is empty, so Set only deletes.
            Set(on ? new List<object[]>
            {
                new object[] { "SmtpServer", null, "127.0.0.1" },
                new object[] { "SmtpPort", int.Parse(Environment.GetEnvironmentVariable("MIMEREX_SMTP_PORT") ?? "2525"), null },
                new object[] { "StandardSenderAddress", null, Sender },
            } : new List<object[]>());
        }

        public void Dispose()
        {
            // If none of the three settings existed before construction, this leaves them all
            // deleted.
            Set(saved);
        }

        private static void Set(List<object[]> rows)
        {
            // Deleting all three rows first lets the insert loop write back exactly the given rows
            // with no duplicates.
            ServiceDatabase.Scalar("DELETE FROM tProperty WHERE sProperty IN ('SmtpServer', 'SmtpPort', 'StandardSenderAddress')");
            foreach (object[] row in rows)
            {
                // DBNull from the reader becomes null here, and Scalar maps null back to
                // DBNull.Value for the parameter.
                ServiceDatabase.Scalar("INSERT INTO tProperty (sProperty, iPropertyValue, sPropertyValue) VALUES (@p0, @p1, @p2)", row.Select(v => v is DBNull ? null : v).ToArray());
            }
        }

        /// <summary>
        /// The messages the server received for the address (X-RcptTo, the envelope's recipients), oldest first.
        /// </summary>
        public static List<MimeMessage> Received(string address)
        {
            // The raw-text check is a cheap filter before parsing. The X-RcptTo check then keeps
            // only mails whose envelope recipients include the address, not mails that merely
            // mention it.
            return new DirectoryInfo(Path.Combine(Root, ".run", "mail", "new")).GetFiles().OrderBy(f => f.Name)
                .Where(f => File.ReadAllText(f.FullName).IndexOf(address, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(f => MimeMessage.Load(f.FullName))
                .Where(m => Recipients(m).Contains(address, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        public static string[] Recipients(MimeMessage message)
        {
            // Splits the comma-separated header and trims each entry, so "a@x, b@x" gives two
            // addresses.
            return message.Headers["X-RcptTo"].Split(',').Select(a => a.Trim()).ToArray();
        }
    }
}
