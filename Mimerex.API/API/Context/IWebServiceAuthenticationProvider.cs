namespace Mimerex.API.Context
{
    /// <summary>
    /// Authentication of the library's calls towards the web service (Azure AD), handed in by the web service while AAD is on;
    /// the library calls none of its members, so it declares none.
    /// </summary>
    public interface IWebServiceAuthenticationProvider
    {
    }
}
