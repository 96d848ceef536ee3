using Mimerex.Context.DB;

namespace Mimerex.Context.Provider
{
    /// <summary>
    /// Gives the connection scopes of MimerexContext.
    /// </summary>
    public interface IDbContextProvider
    {
        /// <summary>
        /// Returns an outermost scope when the current flow has none yet, otherwise an inner one.
        /// </summary>
        IConnectionScope GetConnectionScope();
    }
}
