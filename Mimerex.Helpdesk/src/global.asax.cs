/*
 * Sets up the shared API when the ASP.NET application starts and disposes it when the application
 * ends. On each request it configures Application Insights from a stored instrumentation key: a
 * blank or whitespace key disables telemetry, and any other value becomes the active key.
 * CustomAppsClientHelper fetches the Custom Apps identity string through CacheUtil under a fixed
 * key, with GetIdentity as the source.
 */
using Mimerex.API;
using Mimerex.API.Common;
using Mimerex.API.Utils;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Services.Protocols;

namespace Mimerex.Helpdesk
{
    public class CustomAppsClientHelper
    {
        public static string CaWsIdentity => CacheUtil.GetOrCreateCachedItem<string>("SDWS_CAWSIdentity", GetIdentity, 19 * 60, 0, true);

        private static string GetIdentity()
        {
            return API.SD.CustomApps.GetIdentity();
        }
    }

    public class AppGlobal : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // InitAPI runs once at application start and DisposeAPI once at application end, so
            // API use by requests falls between the two.
            ApiUtils.InitAPI();
        }

        protected void Application_BeginRequest()
        {
            var instrumentationKey = DbProperty.ApplicationInsightsInstrumentationKey;

            // A blank key turns telemetry off instead of sending it with an empty key.
            if (string.IsNullOrWhiteSpace(instrumentationKey))
            {
                TelemetryConfiguration.Active.DisableTelemetry = true;
            }
            else
            {
                TelemetryConfiguration.Active.InstrumentationKey = instrumentationKey;
            }
        }

        protected void Session_Start(object sender, EventArgs e)
        {
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
        }

        protected void Application_Error(object sender, EventArgs e)
        {
        }

        protected void Session_End(object sender, EventArgs e)
        {
        }

        protected void Application_End(object sender, EventArgs e)
        {
            ApiUtils.DisposeAPI();
        }
    }
}
