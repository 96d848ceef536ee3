using System;
using System.Data.SqlClient;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.Helpdesk.Infrastructure
{
    /// <summary>
    /// The database as the web service expects it.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The database version (tDb.sDbVersion) that this web service works with.
        /// </summary>
        public const string RequiredVersion = "11.0";

        /// <summary>
        /// Throws when the database's version is not the one the web service works with.
        /// </summary>
        public static void CheckVersion()
        {
            string version;
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            using (var command = new SqlCommand("SELECT TOP 1 sDbVersion FROM tDb", scope.LegacyConnection, scope.LegacyTransaction))
            {
                // ExecuteScalar gives null for an empty tDb and DBNull for a NULL sDbVersion; the
                // as-cast turns both, and any non-string value, into null, which the message shows
                // as unknown.
                version = command.ExecuteScalar() as string;
            }

            // Exact ordinal match, so "11.00" or "11.0 " is refused.
            if (version != RequiredVersion)
            {
                throw new InvalidOperationException("The database version is " + (version ?? "unknown") + ", but this web service needs version " + RequiredVersion + ".");
            }
        }
    }
}
