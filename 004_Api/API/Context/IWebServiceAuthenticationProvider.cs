namespace Mimerex.API.Context
{
    /// <summary>
    /// Authentication of the library's calls towards the web service (Azure AD); its members come with the Azure AD sign-in (issue 13).
    /// </summary>
    public interface IWebServiceAuthenticationProvider
    {
    }
}
