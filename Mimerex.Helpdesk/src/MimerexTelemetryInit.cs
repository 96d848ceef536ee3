/*
 * Stamps every telemetry item with the role name "SD WebService" and, in multitenant mode, tags
 * request telemetry with the current organization name. Nothing is changed when the
 * ApplicationInsightsInstrumentationKey database property is blank.
 */
using Mimerex.API.Common;
using Mimerex.Global.Connection;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;

namespace Mimerex.Helpdesk
{
    public class MimerexTelemetryInit : ITelemetryInitializer
    {
        public void Initialize(ITelemetry telemetry)
        {
            //skip initialization if turned off by customer
            if (string.IsNullOrWhiteSpace(DbProperty.TryGetValueOrDefault<string>("ApplicationInsightsInstrumentationKey")))
            {
                return;
            }

            telemetry.Context.Cloud.RoleName = "SD WebService";

            if (Multitenant.IsEnabled)
            {
                try
                {
                    RequestTelemetry requestTelemetry = telemetry as RequestTelemetry;
                    if (requestTelemetry != null)
                    {
                        requestTelemetry.Properties["TenantName"] = Multitenant.CurrentOrganizationName;
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
