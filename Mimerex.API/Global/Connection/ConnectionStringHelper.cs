/*
 * Picks the connection string of the product database: the current tenant's when tenants are
 * configured, else the one in the application configuration.
 */
using System.Configuration;

namespace Mimerex.Global.Connection
{
    /// <summary>
    /// The connection string of the product database: web.config's connection string "Mimerex", or the current tenant's when multitenant.
    /// </summary>
    public static class ConnectionStringHelper
    {
        public const string ConnectionStringName = "Mimerex";

        public static string ConnectionString
        {
            get
            {
                // Tenant strings are returned without a check; outside a request, or for an
                // unknown host, CurrentTenant throws instead.
                if (Multitenant.IsEnabled)
                {
                    return Multitenant.CurrentTenant.ConnectionString;
                }

                ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConnectionStringName];
                // A missing entry and an empty or blank value both fail here rather than when the
                // connection is opened.
                if (settings == null || string.IsNullOrWhiteSpace(settings.ConnectionString))
                {
                    throw new ConfigurationErrorsException("The connection string \"" + ConnectionStringName + "\" is missing in web.config.");
                }
                return settings.ConnectionString;
            }
        }
    }
}
