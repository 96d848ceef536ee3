/*
 * Checks incoming web requests against a shared key. When the app settings hold a key, the request
 * header must match it exactly or the call fails with an operation exception. With no key
 * configured, every request passes.
 */
namespace Mimerex.Helpdesk
{
    using Mimerex.Global;
    using Mimerex.Helpdesk.Exceptions;
    using System.Configuration;
    using System.Web;

    public class SecretKeyAuthentication
    {
        private static string ConfigKeyName = "SecretKeyAuth.Key";
        private static string ConfigPersonIdName = "SecretKeyAuth.PersonId";
        private static string RequestHeaderKeyName = "X-Mimerex-SecretKeyAuth-Key";

        public static bool Enabled => ConfigurationManager.AppSettings[ConfigKeyName] != null;

        public static string PersonId => ConfigurationManager.AppSettings[ConfigPersonIdName];

        public static void AuthenticateRequest()
        {
            if (SecretKeyAuthentication.Enabled)
            {
                var expectedAccessKey = ConfigurationManager.AppSettings[ConfigKeyName];
                var requestKey = HttpContext.Current.Request.Headers[RequestHeaderKeyName];
                // A missing header gives null, which never equals the non-null configured key, so
                // such requests are rejected.
                if (expectedAccessKey != requestKey)
                {
                    throw new WsApiOperationException("Unauthorized access to Service Desk Web Service – invalid secret authentication key.");
                }
            }
        }
    }
}
