using System;
using System.Data;
using System.Data.SqlClient;
using Mimerex.API.Common;

namespace Mimerex.Hd
{
    /// <summary>
    /// Database helpers of the Service Desk.
    /// </summary>
    public static class Db
    {
        public enum SharedResourceString
        {
            Subject,
        }

        public static DataRow GetActRow(SqlConnection connection, SqlTransaction transaction, int actId)
        {
            throw new NotImplementedException("issue 8");
        }

        /// <summary>
        /// The database's language (tDb.iDbLocaleId).
        /// </summary>
        public static int GetDBLocaleId(SqlConnection connection, SqlTransaction transaction)
        {
            using (var command = new SqlCommand("SELECT iDbLocaleId FROM tDb", connection, transaction))
            {
                return (int)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The address the Service Desk's own mails (news, alerts) are sent from (tProperty StandardSenderAddress).
        /// </summary>
        public static string GetStandardSenderAddress(SqlConnection connection)
        {
            return DbProperty.GetValue<string>(connection, null, "StandardSenderAddress");
        }

        public static string GetSharedStringByTicket(SqlConnection connection, SqlTransaction transaction, int ticketId, SharedResourceString resource)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
