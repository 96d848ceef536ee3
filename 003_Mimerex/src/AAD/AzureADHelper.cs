using System;
using Mimerex.API.Context;

namespace Mimerex.Helpdesk.AAD
{
    /// <summary>
    /// Azure AD sign-in of the web service's callers; nothing happens while AAD is not configured (AADConfig).
    /// </summary>
    public static class AzureADHelper
    {
        /// <summary>
        /// The authentication provider for the product library; null while AAD is off.
        /// </summary>
        public static IWebServiceAuthenticationProvider GetApiAuthProvider()
        {
            if (!AADConfig.AADAuthEnabled)
            {
                return null;
            }

            throw new NotImplementedException("issue 13");
        }

        /// <summary>
        /// Validates the request's bearer token and puts the caller's person id in HttpContext.Items["personId"]; nothing while AAD is off.
        /// </summary>
        public static void AuthenticateRequestWithAAD()
        {
            if (!AADConfig.AADAuthEnabled)
            {
                return;
            }

            throw new NotImplementedException("issue 13");
        }
    }
}
