/*
 * Connects this web service to the Mimerex API library. InitAPI registers the providers the
 * library calls back into, then starts the library, and DisposeAPI shuts it down. The acting
 * person for API calls is kept in the remoting CallContext under a fixed key. SetCurrentUser
 * writes it, and the application context provider reads it, falling back to the system person. In
 * multitenant mode, cached data is split by request host name.
 */
using Mimerex.API.ExternService.WebService;
using Mimerex.API.Setting;
using Mimerex.API.Utils;
using Mimerex.Context;
using Mimerex.Context.Provider;
using Mimerex.Global.Connection;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data.SqlClient;
using System.Net;
using System.Runtime.Caching;
using System.Runtime.Remoting.Messaging;
using System.Web;

namespace Mimerex.Helpdesk
{
    public static class ApiUtils
    {
        private class ApplicationContextProvider : Mimerex.API.Context.IApplicationContextProvider
        {
            /// <summary>
            /// The system person id is looked up once through CacheUtil under its property name;
            /// later reads come from the cache.
            /// </summary>
            public int PersonSystemId => CacheUtil.GetOrCreateCachedItem(nameof(PersonSystemId), () => GetSystemPersonId());

            public string GetApplicationName()
            {
                return "MIMEREX Service Desk WebService";
            }

            public int GetCurrentPersonId()
            {
                // With no call context or no person set, API work runs as the system person.
                return GetContext()?.CurrentPerson ?? PersonSystemId;
            }

            public int GetSystemPersonId()
            {
                using (var connection = new SqlConnection(ConnectionStringHelper.ConnectionString))
                {
                    connection.Open();
                    return Mimerex.Global.Person.GetSystem(connection).Id;
                }
            }

            public string GetUserComputerName()
            {
                HttpContext context = HttpContext.Current;
                try
                {
                    // Tries a reverse DNS lookup of the client IP. Any failure falls back to the
                    // host name reported by the request, and with no HttpContext the null address
                    // throws and is caught the same way.
                    return Dns.GetHostEntry(context?.Request.UserHostAddress)?.HostName;
                }
                catch (System.Exception)
                {
                    return context?.Request.UserHostName;
                }
            }

            public string GetUserIPAddress()
            {
                return HttpContext.Current?.Request.UserHostAddress;
            }
        }

        private class ApiCallContext
        {
            public int? CurrentPerson { get; set; }

            public ApiCallContext()
            {
                CurrentPerson = null;
            }
        }

        private const string CallContextKey = "WsToApiCallContext";

        /// <summary>
        /// Reuses the current call context if one exists. Passing null clears the person, so
        /// GetCurrentPersonId falls back to the system person.
        /// </summary>
        public static void SetCurrentUser(int? currentUser)
        {
            var context = GetContext() ?? new ApiCallContext();
            context.CurrentPerson = currentUser;
            SetContext(context);
        }

        public static void InitAPI()
        {
            var instance = new HelpdeskWebService();
            // Every provider is registered before LibraryLifecycle.Init so the library finds them
            // when it starts.
            ProviderSetting.WebServiceInstance = instance;
            ProviderSetting.ApplicationContextProvider = new ApplicationContextProvider();
            ProviderSetting.WebServiceAuthenticationProvider = AAD.AzureADHelper.GetApiAuthProvider();

            MimerexContext.DbContextProvider = new AsyncDbContextProvider(() => ConnectionStringHelper.ConnectionString);

            if (Multitenant.IsEnabled)
            {
                // Single-tenant mode keeps the library's own cache provider.
                ProviderSetting.CacheProvider = new WebServiceCacheProvider();
            }

            Mimerex.API.Setting.LibraryLifecycle.Init();
        }

        public static void DisposeAPI()
        {
            Mimerex.API.Setting.LibraryLifecycle.DisposeLibrary();
        }

        private static ApiCallContext GetContext()
        {
            return CallContext.GetData(CallContextKey) as ApiCallContext;
        }

        private static void SetContext(ApiCallContext context)
        {
            CallContext.SetData(CallContextKey, context);
        }

        private class WebServiceCacheProvider : Mimerex.API.Context.ICacheProvider
        {
            static ConcurrentDictionary<string, MemoryCache> CacheMap = new ConcurrentDictionary<string, MemoryCache>();

            public MemoryCache GetCache()
            {
                // Each request host, lowercased, gets its own MemoryCache created on first use, so
                // tenants never share cached entries. This needs a current HttpContext.
                string requestTenant = HttpContext.Current.Request.Url.DnsSafeHost.ToLower();
                return CacheMap.GetOrAdd(requestTenant, d => new MemoryCache(d));
            }
        }
    }
}
