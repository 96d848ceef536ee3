/*
 * Shares one SQL connection and one transaction among the nested scopes of a call flow.
 * SharedConnection opens the connection on first use and keeps the transaction with a depth count.
 * Each ConnectionScope also counts the transactions it began itself, so it can commit only what it
 * opened. Only the outermost scope closes the connection, rolling back any transaction still open,
 * and then reports its end through a callback. An inner scope rolls back only when it is disposed
 * with a transaction it began still uncommitted.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Mimerex.Context.DB
{
    /// <summary>
    /// The connection and transaction that the scopes of one logical call flow share.
    /// </summary>
    internal sealed class SharedConnection
    {
        private readonly Func<SqlConnection> connectionFactory;
        private SqlConnection connection;

        public SharedConnection(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory;
        }

        public SqlConnection Connection
        {
            get
            {
                // The connection opens on the first read. If Open throws, the instance is disposed
                // and the field stays null, so the next read tries again.
                if (connection == null)
                {
                    SqlConnection opened = connectionFactory();
                    try
                    {
                        opened.Open();
                    }
                    catch
                    {
                        opened.Dispose();
                        throw;
                    }
                    connection = opened;
                }
                return connection;
            }
        }

        public SqlTransaction Transaction { get; set; }

        /// <summary>
        /// Number of BeginTransaction calls not yet committed: only the last commit ends the transaction.
        /// </summary>
        public int TransactionDepth { get; set; }

        /// <summary>
        /// Ends the whole shared transaction whatever its depth, and sets the depth to 0 so that
        /// the next BeginTransaction starts a new one.
        /// </summary>
        public void Rollback()
        {
            if (Transaction != null)
            {
                // a transaction that the server has already ended has no connection any more
                if (Transaction.Connection != null)
                {
                    Transaction.Rollback();
                }
                Transaction.Dispose();
                Transaction = null;
            }
            TransactionDepth = 0;
        }

        public void Close()
        {
            try
            {
                Rollback();
            }
            catch (Exception)
            {
                // closing the connection ends the transaction on the server as well
            }
            finally
            {
                // These are cleared even when Rollback threw, so a closed connection leaves no
                // transaction behind.
                Transaction = null;
                connection?.Dispose();
                connection = null;
            }
        }
    }

    internal sealed class ConnectionScope : IConnectionScope
    {
        private readonly SharedConnection shared;
        private readonly bool isOutermost;
        private readonly Action<SharedConnection> onOutermostDisposed;
        /// <summary>
        /// Counts the levels this scope has begun and not committed, so a scope cannot commit
        /// levels that another scope began on the same connection.
        /// </summary>
        private int openTransactions;
        private bool disposed;

        public ConnectionScope(SharedConnection shared, bool isOutermost, Action<SharedConnection> onOutermostDisposed)
        {
            this.shared = shared;
            this.isOutermost = isOutermost;
            this.onOutermostDisposed = onOutermostDisposed;
        }

        public SqlConnection LegacyConnection
        {
            get
            {
                CheckNotDisposed();
                return shared.Connection;
            }
        }

        public SqlTransaction LegacyTransaction
        {
            get
            {
                CheckNotDisposed();
                return shared.Transaction;
            }
        }

        public void BeginTransaction()
        {
            BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public void BeginTransaction(IsolationLevel isolationLevel)
        {
            CheckNotDisposed();
            // The isolation level counts only for the first BeginTransaction; later calls join the
            // running transaction at its level.
            if (shared.Transaction == null)
            {
                shared.Transaction = shared.Connection.BeginTransaction(isolationLevel);
                shared.TransactionDepth = 0;
            }
            shared.TransactionDepth++;
            openTransactions++;
        }

        public void CommitTransaction()
        {
            CheckNotDisposed();
            if (shared.Transaction == null || openTransactions == 0)
            {
                throw new InvalidOperationException("This connection scope has no transaction to commit.");
            }

            openTransactions--;
            // Only the last commit reaches the server. Outer Begin gives depth 1 and inner Begin
            // depth 2. Inner Commit brings it to 1 and sends nothing. Outer Commit brings it to 0
            // and commits.
            if (--shared.TransactionDepth == 0)
            {
                shared.Transaction.Commit();
                shared.Transaction.Dispose();
                shared.Transaction = null;
            }
        }

        public void RollbackTransaction()
        {
            CheckNotDisposed();
            // Rolls back the levels of every scope. A scope that began a level before this finds
            // no transaction afterwards, so its CommitTransaction throws.
            shared.Rollback();
            openTransactions = 0;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;

            // Only the outermost scope owns the connection. The callback runs in finally, so the
            // ambient flow is cleared even if Close throws.
            if (isOutermost)
            {
                try
                {
                    shared.Close();
                }
                finally
                {
                    onOutermostDisposed(shared);
                }
            }
            else if (openTransactions > 0)
            {
                // an inner scope left without committing dooms the whole transaction
                shared.Rollback();
            }
        }

        private void CheckNotDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ConnectionScope));
            }
        }
    }
}
