/*
 * Times each server-side SOAP web method call and sends it to Application Insights as one request
 * record. Initialize creates a fresh RequestTelemetry for the call. ProcessMessage names it and
 * records its input parameters after deserialization. It then stops the timer, sets success,
 * records any exception and the return value, and tracks it before serialization. The
 * TelemetryClient is static and shared by every extension instance.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Services.Protocols;

namespace Mimerex.Helpdesk
{
    /// <summary>
    /// Log duration of webservice method calls into application insights
    /// </summary>
    public class AITelemetrySoapLogger : SoapExtension
    {
        /// <summary>
        /// One client is shared by all instances, so every call reports through the same
        /// configuration.
        /// </summary>
        static TelemetryClient telemetryClient = new TelemetryClient();
        /// <summary>
        /// Per-call state. Initialize creates it and LogMethodResult clears it after tracking, so a
        /// stage that arrives later finds null and does nothing.
        /// </summary>
        private RequestTelemetry requestTelemetry;

        public override void ProcessMessage(SoapMessage message)
        {
            //we track only server-side calls, client (SoapMessageStage.BeforeDeserialize) is ignored
            SoapServerMessage serverMsg = message as SoapServerMessage;
            if (serverMsg == null)
            {
                return;
            }

            // In parameters can be read only after deserialization, and the return value or
            // exception only before serialization, so each stage has its own step.
            switch (serverMsg.Stage)
            {
                case SoapMessageStage.AfterDeserialize:
                    LogMethodStart(serverMsg);
                    break;
                case SoapMessageStage.BeforeSerialize:
                    LogMethodResult(serverMsg);
                    break;
            }
        }

        private void LogMethodStart(SoapServerMessage message)
        {
            if (requestTelemetry == null)
            {
                return;
            }

            // The name is the fixed prefix plus the method name, so every call of one web method
            // groups under the same request name.
            requestTelemetry.Name = "SD WS/" + message.MethodInfo.MethodInfo.Name;
            var parameters = message.MethodInfo.InParameters;
            if (parameters != null && parameters.Length > 0)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    var obj = message.GetInParameterValue(i);
                    string value = obj?.ToString() ?? "null";
                    //sensitive values are not sent to insights telemetry
                    if (IsSensitiveParameter(parameters[i].Name))
                    {
                        value = "***";
                    }
                    requestTelemetry.Properties["Call param " + parameters[i].Name] = value;
                }
            }

            // The clock starts only after the parameters are recorded, so the duration covers the
            // method body between the two stages.
            requestTelemetry.Start();
        }

        private static bool IsSensitiveParameter(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            string lowerName = name.ToLowerInvariant();
            return lowerName.Contains("password") || lowerName.Contains("secret") || lowerName.Contains("token");
        }

        private void LogMethodResult(SoapServerMessage message)
        {
            if (requestTelemetry == null)
            {
                return;
            }

            // Stop is called before the result is inspected, so reading and formatting the return
            // value is not counted in the duration.
            requestTelemetry.Stop();

            if (message.Exception != null)
            {
                requestTelemetry.Success = false;
                telemetryClient.TrackException(message.Exception);
            }
            else
            {
                requestTelemetry.Success = true;
                if (!message.MethodInfo.IsVoid)
                {
                    var obj = message.GetReturnValue();
                    requestTelemetry.Properties["Call result"] = obj?.ToString() ?? "null";
                }
            }
            telemetryClient.TrackRequest(requestTelemetry);
            // Cleared so the same request is never tracked twice.
            requestTelemetry = null;
        }

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
        {
            return null;
        }

        public override object GetInitializer(Type serviceType)
        {
            return null;
        }

        public override void Initialize(object initializer)
        {
            // The initializer argument is ignored, because both GetInitializer overloads return
            // null; only a new telemetry object is needed for each call.
            requestTelemetry = new RequestTelemetry();
        }
    }
}
