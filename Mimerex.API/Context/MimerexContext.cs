using System;
using Mimerex.Context.DB;
using Mimerex.Context.Provider;

namespace Mimerex.Context
{
    /// <summary>
    /// The ambient database context of the product library: a scope opened inside another shares its connection and transaction.
    /// </summary>
    public static class MimerexContext
    {
        public static IDbContextProvider DbContextProvider { get; set; }

        /// <summary>
        /// Dispose the returned scope: disposing the outermost scope closes the connection. Throws
        /// while the provider is null.
        /// </summary>
        public static IConnectionScope GetConnectionScope()
        {
            if (DbContextProvider == null)
            {
                throw new InvalidOperationException("MimerexContext.DbContextProvider is not set: call ApiUtils.InitAPI first.");
            }

            return DbContextProvider.GetConnectionScope();
        }
    }
}
