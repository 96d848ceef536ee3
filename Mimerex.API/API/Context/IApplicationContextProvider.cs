namespace Mimerex.API.Context
{
    /// <summary>
    /// What the product library asks of its host: who calls, from where, and the system person.
    /// </summary>
    public interface IApplicationContextProvider
    {
        int PersonSystemId { get; }

        string GetApplicationName();

        /// <summary>
        /// AuditLog stores this as the author of each record.
        /// </summary>
        int GetCurrentPersonId();

        int GetSystemPersonId();

        string GetUserComputerName();

        string GetUserIPAddress();
    }
}
