using System;
using System.Data.SqlClient;
using System.Threading;
using Mimerex.Context.DB;

namespace Mimerex.Context.Provider
{
    /// <summary>
    /// Keeps the ambient connection in the logical call flow (AsyncLocal): the first scope of a flow opens a connection
    /// with the connection string of the factory, the scopes opened inside it share that connection and its transaction.
    /// </summary>
    public class AsyncDbContextProvider : IDbContextProvider
    {
        private readonly Func<string> connectionStringFactory;
        /// <summary>
        /// The value set in a flow passes to work started from it afterwards; values set in child
        /// flows do not pass back to the parent.
        /// </summary>
        private readonly AsyncLocal<SharedConnection> current = new AsyncLocal<SharedConnection>();

        public AsyncDbContextProvider(Func<string> connectionStringFactory)
        {
            this.connectionStringFactory = connectionStringFactory ?? throw new ArgumentNullException(nameof(connectionStringFactory));
        }

        public IConnectionScope GetConnectionScope()
        {
            SharedConnection shared = current.Value;
            if (shared != null)
            {
                // Inner scopes get no callback: only the outermost scope closes the connection and
                // clears the flow.
                return new ConnectionScope(shared, false, null);
            }

            // The connection string factory runs only when the connection is first opened, not
            // here.
            shared = new SharedConnection(() => new SqlConnection(connectionStringFactory()));
            current.Value = shared;
            return new ConnectionScope(shared, true, ended =>
            {
                // Cleared only if the flow still holds this connection, so another shared
                // connection set meanwhile is kept.
                if (current.Value == ended)
                {
                    current.Value = null;
                }
            });
        }
    }
}
