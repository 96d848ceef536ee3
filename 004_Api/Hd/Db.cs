using System;
using System.Data;
using System.Data.SqlClient;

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

        public static int GetDBLocaleId(SqlConnection connection, SqlTransaction transaction)
        {
            throw new NotImplementedException("issue 12");
        }

        public static string GetStandardSenderAddress(SqlConnection connection)
        {
            throw new NotImplementedException("issue 12");
        }

        public static string GetSharedStringByTicket(SqlConnection connection, SqlTransaction transaction, int ticketId, SharedResourceString resource)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
