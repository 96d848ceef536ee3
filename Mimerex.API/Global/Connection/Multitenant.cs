/*
 * Reads the tenant list from configuration once and maps the host of the current HTTP request to
 * one tenant.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;

namespace Mimerex.Global.Connection
{
    /// <summary>
    /// Multitenancy: on when web.config's section "mimerexTenants" lists tenants; the current tenant is the one whose
    /// host name is the request's host.
    /// </summary>
    public static class Multitenant
    {
        public const string SectionName = "mimerexTenants";

        /// <summary>
        /// The list is loaded once on first use, and later calls reuse it.
        /// </summary>
        private static readonly Lazy<List<Tenant>> tenants = new Lazy<List<Tenant>>(LoadTenants);

        public static bool IsEnabled => tenants.Value.Count > 0;

        public static IEnumerable<Tenant> AllTennats => tenants.Value;

        public static Tenant CurrentTenant
        {
            get
            {
                // DnsSafeHost carries no port, so a tenant's host name is matched against the bare
                // name only.
                string host = HttpContext.Current?.Request.Url.DnsSafeHost
                    ?? throw new InvalidOperationException("The current tenant is known only inside a request.");
                // Host names match regardless of case, and the first tenant in configuration order
                // wins. With no tenants configured, this throws too.
                return tenants.Value.FirstOrDefault(t => string.Equals(t.HostName, host, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("No tenant has the host name \"" + host + "\".");
            }
        }

        public static string CurrentOrganizationName => CurrentTenant.Name;

        private static List<Tenant> LoadTenants()
        {
            // An absent section, or one of another type, gives an empty list, which turns
            // multitenancy off.
            var section = ConfigurationManager.GetSection(SectionName) as TenantsSection;
            if (section == null)
            {
                return new List<Tenant>();
            }

            return section.Tenants.Cast<TenantElement>()
                .Select(e => new Tenant(e.Id, e.Name, e.HostName, e.ConnectionString))
                .ToList();
        }
    }
}
