using Mimerex.API.Context;
using Mimerex.API.ExternService.WebService;

namespace Mimerex.API.Setting
{
    /// <summary>
    /// The providers through which the product library reaches its host application.
    /// </summary>
    public static class ProviderSetting
    {
        /// <summary>
        /// The web service whose notification methods the library's operations call.
        /// </summary>
        public static ISDWebService WebServiceInstance { get; set; }

        /// <summary>
        /// Required: LibraryLifecycle.Init throws while it is null, and DisposeLibrary clears it.
        /// Like the other properties, it is static, so one value serves every thread and tenant of
        /// the process.
        /// </summary>
        public static IApplicationContextProvider ApplicationContextProvider { get; set; }

        /// <summary>
        /// Authentication towards the web service; null while Azure AD sign-in is off.
        /// </summary>
        public static IWebServiceAuthenticationProvider WebServiceAuthenticationProvider { get; set; }

        /// <summary>
        /// The cache of the current tenant; null for a single database (CacheUtil then uses MemoryCache.Default).
        /// </summary>
        public static ICacheProvider CacheProvider { get; set; }
    }
}
