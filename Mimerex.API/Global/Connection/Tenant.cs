namespace Mimerex.Global.Connection
{
    /// <summary>
    /// A tenant of a multitenant installation: its own database, reached by its own host name.
    /// </summary>
    public class Tenant
    {
        public int Id { get; }

        public string Name { get; }

        public string HostName { get; }

        public string ConnectionString { get; }

        /// <summary>
        /// Immutable; Multitenant builds one per mimerexTenants entry.
        /// </summary>
        public Tenant(int id, string name, string hostName, string connectionString)
        {
            Id = id;
            Name = name;
            HostName = hostName;
            ConnectionString = connectionString;
        }
    }
}
