using System.Runtime.Caching;

namespace Mimerex.API.Context
{
    /// <summary>
    /// Gives the cache of the current tenant.
    /// </summary>
    public interface ICacheProvider
    {
        /// <summary>
        /// Each tenant gets its own cache, so entries are not shared across tenants.
        /// </summary>
        MemoryCache GetCache();
    }
}
