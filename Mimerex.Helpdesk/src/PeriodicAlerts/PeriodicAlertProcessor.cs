/*
 * Loads one periodic alert row by its id, runs the SQL text stored in that row, and, when the
 * query returns rows, renders them as tab-separated text and as an HTML table, queues one mail per
 * recipient and stamps LastSent. The id given to the constructor is bound as @id in every
 * statement the class runs. The statements that only change the row's status go through Execute,
 * which gets its own connection scope from MimerexContext.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Mimerex.API.Common;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.Helpdesk.PeriodicAlerts
{
    /// <summary>
    /// Runs a periodic alert's query and mails its result.
    /// </summary>
    public class PeriodicAlertProcessor
    {
        private readonly int alertId;

        public PeriodicAlertProcessor(int alertId)
        {
            this.alertId = alertId;
        }

        /// <summary>
        /// Runs the alert's Query (PeriodicAlert) and, when it gives rows, queues one mail to each of its Recipients with the
        /// result as a table; a recipient that is not an address fails the alert.
        /// </summary>
        public void ProcessQueryAndSendAlerts()
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                DataTable alert = Fill(scope, "SELECT Subject, Query, Recipients FROM PeriodicAlert WHERE Id = @id", alertId);
                // A missing alert throws rather than silently sending nothing.
                if (alert.Rows.Count == 0)
                {
                    throw new InvalidOperationException("The periodic alert " + alertId + " does not exist.");
                }
                // Null for the id means Fill adds no parameter, so the stored query runs exactly
                // as written, with no @id.
                DataTable result = Fill(scope, (string)alert.Rows[0]["Query"], null);
                if (result.Rows.Count == 0)
                {
                    // An empty result queues no mail and leaves LastSent unchanged.
                    return;
                }
                var columns = result.Columns.Cast<DataColumn>().ToList();
                // Rows are joined by CRLF and cells by tabs, with no CRLF after the last row:
                // columns Id, Name and one row 1, Ann give "Id\tName\r\n1\tAnn".
                string text = string.Join("\t", columns.Select(c => c.ColumnName)) + "\r\n"
                    + string.Join("\r\n", result.Rows.Cast<DataRow>().Select(r => string.Join("\t", r.ItemArray)));
                // Both column names and cell values go through Mail.GetHtmlFriendly; a DBNull cell
                // becomes an empty cell because its ToString gives "".
                string html = Mail.GetClearHtmlHead() + "<table><tr>" + string.Concat(columns.Select(c => "<th>" + Mail.GetHtmlFriendly(c.ColumnName) + "</th>")) + "</tr>"
                    + string.Concat(result.Rows.Cast<DataRow>().Select(r => "<tr>" + string.Concat(r.ItemArray.Select(v => "<td>" + Mail.GetHtmlFriendly(v.ToString()) + "</td>")) + "</tr>"))
                    + "</table>" + Mail.GetHtmlEnd();
                // Blank entries are skipped, so "a@x;;b@x;" gives two recipients; the entry is
                // passed to TryMailAddress untrimmed.
                foreach (string recipient in ((string)alert.Rows[0]["Recipients"]).Split(';').Where(r => r.Trim().Length > 0))
                {
                    var mail = new Rebex.Mail.MailMessage();
                    mail.From = Mail.TryMailAddress(DbProperty.TryGetValueOrDefault<string>("StandardSenderAddress"));
                    // A failing recipient throws after the mails of earlier recipients have
                    // already gone to Email.Queue, and LastSent is then not updated.
                    mail.To.Add(Mail.TryMailAddress(recipient) ?? throw new FormatException("The recipient \"" + recipient.Trim() + "\" is not an e-mail address."));
                    mail.Subject = (string)alert.Rows[0]["Subject"];
                    Mail.AddContentToEmail(ref mail, text, html);
                    Email.Queue(mail, Email.MailQueuePriority.Normal);
                }
                // This runs only after every recipient has been queued; the time is the database
                // server's UTC clock.
                Execute("UPDATE PeriodicAlert SET LastSent = GETUTCDATE() WHERE Id = @id");
            }
        }

        public void RemoveErrorMessage()
        {
            Execute("UPDATE PeriodicAlert SET ErrorMessage = NULL WHERE Id = @id");
        }

        /// <summary>
        /// Keeps the error on the alert (PeriodicAlert.ErrorMessage); called after the alert's transaction is rolled back.
        /// </summary>
        public void LogErrorMessage(string message)
        {
            Execute("UPDATE PeriodicAlert SET ErrorMessage = @message WHERE Id = @id", message);
        }

        private void Execute(string sql, string message = null)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand(sql, scope.LegacyConnection, scope.LegacyTransaction))
            {
                command.Parameters.AddWithValue("@id", alertId);
                command.Parameters.AddWithValue("@message", (object)message ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        private static DataTable Fill(IConnectionScope scope, string sql, int? id)
        {
            using (var command = new SqlCommand(sql, scope.LegacyConnection, scope.LegacyTransaction))
            using (var adapter = new SqlDataAdapter(command))
            {
                if (id != null)
                {
                    command.Parameters.AddWithValue("@id", id.Value);
                }
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }
    }
}
