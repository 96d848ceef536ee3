using System;

namespace Mimerex.API.SD
{
    /// <summary>
    /// The custom applications (extensions) of the product.
    /// </summary>
    public static class CustomApps
    {
        /// <summary>
        /// The login under which the custom applications call the web service.
        /// </summary>
        public static string GetIdentity()
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
