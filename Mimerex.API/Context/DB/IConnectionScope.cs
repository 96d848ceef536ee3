using System;
using System.Data;
using System.Data.SqlClient;

namespace Mimerex.Context.DB
{
    /// <summary>
    /// A use of the ambient connection: the outermost scope opens and closes it, inner scopes share it and its transaction.
    /// </summary>
    public interface IConnectionScope : IDisposable
    {
        /// <summary>
        /// The first access in a flow opens the connection.
        /// </summary>
        SqlConnection LegacyConnection { get; }

        SqlTransaction LegacyTransaction { get; }

        void BeginTransaction();

        void BeginTransaction(IsolationLevel isolationLevel);

        /// <summary>
        /// Commits on the server only when the flow's last open begin is committed.
        /// </summary>
        void CommitTransaction();

        void RollbackTransaction();
    }
}
