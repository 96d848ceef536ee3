using System;
using Mimerex.Context;

namespace Mimerex.API.Setting
{
    /// <summary>
    /// Start and end of the product library in its host: Init after the providers are set, DisposeLibrary when the host ends.
    /// </summary>
    public static class LibraryLifecycle
    {
        /// <summary>
        /// Init only checks and sets nothing, so a second call changes nothing; it throws while
        /// either required provider is null.
        /// </summary>
        public static void Init()
        {
            // The web service, authentication and cache providers are optional and not checked
            // here.
            if (MimerexContext.DbContextProvider == null || ProviderSetting.ApplicationContextProvider == null)
            {
                throw new InvalidOperationException("Set MimerexContext.DbContextProvider and ProviderSetting.ApplicationContextProvider before LibraryLifecycle.Init.");
            }
        }

        /// <summary>
        /// After this, MimerexContext.GetConnectionScope throws until DbContextProvider is set
        /// again.
        /// </summary>
        public static void DisposeLibrary()
        {
            ProviderSetting.WebServiceInstance = null;
            ProviderSetting.ApplicationContextProvider = null;
            ProviderSetting.WebServiceAuthenticationProvider = null;
            ProviderSetting.CacheProvider = null;
            MimerexContext.DbContextProvider = null;
        }
    }
}
