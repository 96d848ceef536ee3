/*
 * Maps the tenants section of the application configuration to typed elements that Multitenant
 * turns into Tenant objects.
 */
using System.Configuration;

namespace Mimerex.Global.Connection
{
    /// <summary>
    /// web.config section listing the tenants:
    /// &lt;mimerexTenants&gt;&lt;add id="1" name="..." hostName="..." connectionString="..." /&gt;&lt;/mimerexTenants&gt;,
    /// declared as &lt;section name="mimerexTenants" type="Mimerex.Global.Connection.TenantsSection, Mimerex.API" /&gt;.
    /// </summary>
    public class TenantsSection : ConfigurationSection
    {
        /// <summary>
        /// The empty name with IsDefaultCollection lets the add elements sit directly inside the
        /// section, with no wrapping element.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(TenantElement))]
        public TenantElementCollection Tenants => (TenantElementCollection)base[""];
    }

    public class TenantElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new TenantElement();
        }

        /// <summary>
        /// Elements are keyed by id, so the id, not the host name, identifies a tenant within the
        /// collection.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((TenantElement)element).Id;
        }
    }

    public class TenantElement : ConfigurationElement
    {
        /// <summary>
        /// All four attributes are required, so an element that lacks one fails when the section is
        /// read; the id must parse as an integer.
        /// </summary>
        [ConfigurationProperty("id", IsRequired = true, IsKey = true)]
        public int Id => (int)this["id"];

        [ConfigurationProperty("name", IsRequired = true)]
        public string Name => (string)this["name"];

        [ConfigurationProperty("hostName", IsRequired = true)]
        public string HostName => (string)this["hostName"];

        [ConfigurationProperty("connectionString", IsRequired = true)]
        public string ConnectionString => (string)this["connectionString"];
    }
}
