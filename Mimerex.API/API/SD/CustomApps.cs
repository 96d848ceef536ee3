using System;
using Mimerex.API.Common;

namespace Mimerex.API.SD
{
    /// <summary>
    /// The custom applications (extensions) of the product.
    /// </summary>
    public static class CustomApps
    {
        /// <summary>
        /// The login under which the custom applications call the web service (tProperty CustomApps_Identity; null when not set).
        /// </summary>
        public static string GetIdentity()
        {
            return DbProperty.TryGetValueOrDefault<string>("CustomApps_Identity");
        }
    }
}
