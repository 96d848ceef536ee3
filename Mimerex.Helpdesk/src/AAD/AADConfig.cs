using System.Configuration;

namespace Mimerex.Helpdesk.AAD
{
    /// <summary>
    /// Azure AD sign-in settings (web.config appSettings AAD.ClientId and AAD.TenantId): on only when both are set.
    /// AAD.SigningKey is the tenant's token signing key as Azure AD publishes it (a JSON Web Key).
    /// </summary>
    public static class AADConfig
    {
        public static string ClientId => Setting("AAD.ClientId");

        public static string TenantId => Setting("AAD.TenantId");

        public static string SigningKey => Setting("AAD.SigningKey");

        /// <summary>
        /// SigningKey is not part of this check. With AAD on and no key, every token fails
        /// validation.
        /// </summary>
        public static bool AADAuthEnabled => ClientId != null && TenantId != null;

        private static string Setting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            // Blank values read as null, so a whitespace-only setting leaves AAD off. Other values
            // are trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
