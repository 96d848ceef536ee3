extern alias PortalLibs;

using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Web;
using Microsoft.IdentityModel.Tokens;
using Mimerex.API.Context;
using Mimerex.Context;
using Mimerex.Context.DB;
using Mimerex.Helpdesk.Exceptions;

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

            return new AADAuthenticationProvider();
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

            string authorization = HttpContext.Current.Request.Headers["Authorization"];
            // The scheme is matched case-insensitively, and any other scheme is refused.
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidAadTokenException("Unauthorized access to Service Desk Web Service – missing Azure AD bearer token.");
            }

            ClaimsPrincipal principal;
            try
            {
                // Azure AD signs v1.0 tokens as https://sts.windows.net/{tenant}/ and v2.0 tokens as https://login.microsoftonline.com/{tenant}/v2.0
                var parameters = new TokenValidationParameters
                {
                    ValidIssuers = new[] { $"https://sts.windows.net/{AADConfig.TenantId}/", $"https://login.microsoftonline.com/{AADConfig.TenantId}/v2.0" },
                    ValidAudiences = new[] { AADConfig.ClientId, "api://" + AADConfig.ClientId },
                    IssuerSigningKey = new JsonWebKey(AADConfig.SigningKey)
                };
                // Substring(7) drops "Bearer ". MapInboundClaims false keeps the token's own claim
                // names, so "upn" and "preferred_username" are found below.
                principal = new JwtSecurityTokenHandler { MapInboundClaims = false }
                    .ValidateToken(authorization.Substring(7).Trim(), parameters, out SecurityToken _);
            }
            catch (Exception ex)
            {
                // Every validation failure, including an unusable SigningKey setting, becomes this
                // exception with the cause as inner exception.
                throw new InvalidAadTokenException("Unauthorized access to Service Desk Web Service – invalid Azure AD token.", ex);
            }

            // the user name: upn in v1.0 tokens, preferred_username in v2.0 tokens
            string userName = principal.FindFirst("upn")?.Value ?? principal.FindFirst("preferred_username")?.Value;
            // 0 means no person: the token has no user name claim, or AuthorizeUser finds no one.
            int personId = 0;
            if (userName != null)
            {
                // The scope is disposed before the person id is stored.
                using (IConnectionScope scope = MimerexContext.GetConnectionScope())
                {
                    personId = PortalLibs::Mimerex.PortalLibs.WebPerson.AuthorizeUser(scope.LegacyConnection, scope.LegacyTransaction, userName, out bool _);
                }
            }
            if (personId == 0)
            {
                throw new InvalidAadTokenException("Unauthorized access to Service Desk Web Service – Azure AD user " + userName + " not found.");
            }

            // Set only after the token is valid and a person is found.
            HttpContext.Current.Items["personId"] = personId;
        }

        private class AADAuthenticationProvider : IWebServiceAuthenticationProvider
        {
        }
    }
}
