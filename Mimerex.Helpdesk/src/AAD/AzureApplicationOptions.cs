namespace Mimerex.Helpdesk.AAD
{
    /// <summary>
    /// The Azure AD application that the web service's clients sign in to.
    /// </summary>
    public class AzureApplicationOptions
    {
        public string ApplicationId { get; set; }

        public string TenantId { get; set; }
    }
}
