using System;
using System.Data.SqlClient;
using Mimerex.API.Common;

namespace Mimerex.Global
{
    /// <summary>
    /// Database helpers.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// The web application's URL (tProperty WebAppUrl) of the database on the connection.
        /// </summary>
        public static string GetWebAppUrl(SqlConnection connection, SqlTransaction transaction)
        {
            // Read through the given connection and transaction.
            return DbProperty.GetValue<string>(connection, transaction, "WebAppUrl");
        }

        /// <summary>
        /// The URL of the satisfaction feedback form of the ticket (in the web application; the answer is added as &FeedbackGeneral=...).
        /// </summary>
        public static string GetFeedbackUrl(int ticketId)
        {
            // Plain concatenation: for ticket 42, WebAppUrl + "/Feedback?ticketId=42".
            return DbProperty.WebAppUrl + "/Feedback?ticketId=" + ticketId;
        }

        public static object ObjectOrDBNull(object value)
        {
            // A SqlParameter with a null value is not sent, so database NULL must be given as
            // DBNull.
            return value ?? DBNull.Value;
        }
    }
}
