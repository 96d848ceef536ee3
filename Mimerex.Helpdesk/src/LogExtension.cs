/*
 * Writes diagnostics for the SOAP web service to the Windows event log. LogUtils checks each entry
 * against a configured trace switch before writing it. LogExtension runs on the server side and
 * gathers one request's context into a StringBuilder. After the request is deserialized it records
 * service version, database, user, IP, path, method and inputs; before the response is serialized
 * it appends the outputs or the exception chain and writes the whole text as one entry. The
 * builder is created in Initialize, which must run before ProcessMessage.
 */
using Mimerex.API;
using Mimerex.Global.Connection;
using Mimerex.Helpdesk.Exceptions;
using System;
using System.Reflection;
using System.Text;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Mimerex.Helpdesk
{
    public static class LogUtils
    {
        /// <summary>
        /// Its level comes from the GeneralTraceLevel switch in the application configuration;
        /// entries whose mapped level is above it are dropped.
        /// </summary>
        private static TraceSwitch GeneralTraceLevelSwitch = new TraceSwitch("GeneralTraceLevel", "Entire application");
        /// <summary>
        /// Writes to the MimerexServiceDeskWebService log on the local machine, under a source of
        /// the same name.
        /// </summary>
        private static EventLog GeneralEventLog = new EventLog("MimerexServiceDeskWebService", ".", "MimerexServiceDeskWebService");

        public static void LogMessage(string message, EventLogEntryType type)
        {
            try
            {
                // TraceLevel orders Off=0, Error=1, Warning=2, Info=3, Verbose=4, so an entry is
                // written when the switch is at least as verbose as the entry. With the switch at
                // Warning, errors and warnings are logged and information entries are skipped.
                if (GeneralTraceLevelSwitch.Level.CompareTo(EntryTypeToTraceLevel(type)) >= 0)
                {
                    GeneralEventLog.WriteEntry(message, type);
                }
            }
            catch (InvalidOperationException)
            {
                // if there is no access to the event log turn off logging
                LogUtils.GeneralTraceLevelSwitch.Level = TraceLevel.Off;
            }
        }

        public static void LogDebugMessage(string message)
        {
            LogUtils.LogMessage(message, EventLogEntryType.Information);
        }

        public static void LogWarningMessage(string message)
        {
            LogUtils.LogMessage(message, EventLogEntryType.Warning);
        }

        public static void LogErrorMessage(string message)
        {
            LogUtils.LogMessage(message, EventLogEntryType.Error);
        }

        /// <summary>
        /// Maps event-log entry types to the trace levels the switch is compared with. FailureAudit
        /// counts as Info, while SuccessAudit and any other value pass only at Verbose.
        /// </summary>
        private static TraceLevel EntryTypeToTraceLevel(EventLogEntryType EntryType)
        {
            switch (EntryType)
            {
                case EventLogEntryType.Error: return TraceLevel.Error;
                case EventLogEntryType.Warning: return TraceLevel.Warning;
                case EventLogEntryType.Information: return TraceLevel.Info;
                case EventLogEntryType.FailureAudit: return TraceLevel.Info;
                case EventLogEntryType.SuccessAudit:
                default: return TraceLevel.Verbose;
            }
        }
    }

    public class LogExtension : SoapExtension
    {
        private StringBuilder LogMessageBuilder;

        /// <summary>
        /// On the server, AfterDeserialize runs before the web method and BeforeSerialize after it.
        /// So the request details are already in the builder when the result or exception is
        /// appended and the entry is written.
        /// </summary>
        public override void ProcessMessage(SoapMessage message)
        {
            if (message is SoapClientMessage)
            {
                return;
            }

            SoapServerMessage serverMessage = (SoapServerMessage)message;

            switch (message.Stage)
            {
                case SoapMessageStage.BeforeSerialize:
                    if (serverMessage.Exception == null)
                    {
                        this.LogMethodResult(serverMessage);
                    }
                    else
                    {
                        this.LogMethodException(serverMessage);
                    }
                    break;

                case SoapMessageStage.AfterDeserialize:
                    this.LogMethodParams(serverMessage);
                    break;
            }
        }

        /// <summary>
        /// Each out parameter and the return value are written as name = value. Null prints as the
        /// word null; other values use ToString, which for types without an override prints only
        /// the type name. The entry is written at Information level, so it appears only when the
        /// switch is Info or Verbose.
        /// </summary>
        protected void LogMethodResult(SoapServerMessage message)
        {
            var outParams = message.MethodInfo.OutParameters;

            if (outParams != null && outParams.Length > 0)
            {
                this.LogMessageBuilder.AppendLine("Output parameters: ");

                for (int i = 0; i < outParams.Length; i++)
                {
                    this.LogMessageBuilder.Append("param ");
                    this.LogMessageBuilder.Append(outParams[i].Name);
                    this.LogMessageBuilder.Append(" = ");

                    var outParam = message.GetOutParameterValue(i);

                    if (outParam == null)
                    {
                        this.LogMessageBuilder.Append("null");
                    }
                    else
                    {
                        this.LogMessageBuilder.Append(outParam.ToString());
                    }

                    this.LogMessageBuilder.AppendLine();
                }
            }

            if (!message.MethodInfo.IsVoid)
            {
                this.LogMessageBuilder.Append("Returned value: ");

                var returnValue = message.GetReturnValue();

                if (returnValue == null)
                {
                    this.LogMessageBuilder.Append("null");
                }
                else
                {
                    this.LogMessageBuilder.Append(returnValue.ToString());
                }

                this.LogMessageBuilder.AppendLine();
            }

            LogUtils.LogMessage(this.LogMessageBuilder.ToString(), EventLogEntryType.Information);
        }

        protected void LogMethodException(SoapServerMessage message)
        {
            var ex = message.Exception;
            WriteExceptionRecursive(ex);

            // When the exception directly wraps an InvalidAadTokenException, the entry is logged
            // as a warning, so token failures still appear with the switch at Warning but are not
            // counted as errors. Every other exception is logged as an error.
            var exType = ex?.InnerException is InvalidAadTokenException ? EventLogEntryType.Warning : EventLogEntryType.Error;
            LogUtils.LogMessage(this.LogMessageBuilder.ToString(), exType);
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception inward, writing type,
        /// message and stack trace for each one. The recursion depth equals the chain length and
        /// stops at the first null.
        /// </summary>
        protected void WriteExceptionRecursive(Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            this.LogMessageBuilder.AppendLine();
            this.LogMessageBuilder.AppendLine("Exception: ");

            this.LogMessageBuilder.AppendLine(exception.GetType().ToString());
            this.LogMessageBuilder.AppendLine(exception.Message);
            this.LogMessageBuilder.AppendLine(exception.StackTrace);

            WriteExceptionRecursive(exception.InnerException);
        }

        protected void LogMethodParams(SoapServerMessage message)
        {
            this.LogMessageBuilder.Append("MIMEREX Service Desk WebService version ");
            // Version.ToString(4) prints all four parts: major.minor.build.revision.
            this.LogMessageBuilder.Append(Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
            this.LogMessageBuilder.AppendLine();

            // The connection is never opened; it is built only to read the database name and
            // server from the connection string.
            using (var database = new SqlConnection(ConnectionStringHelper.ConnectionString))
            {
                this.LogMessageBuilder.Append("Database name: ");
                this.LogMessageBuilder.Append(database.Database);
                this.LogMessageBuilder.AppendLine();
                this.LogMessageBuilder.Append("Database server: ");
                this.LogMessageBuilder.Append(database.DataSource);
                this.LogMessageBuilder.AppendLine();
            }

            this.LogMessageBuilder.Append("User login: ");
            // Requires the server object to be a WebService and a current HttpContext to exist for
            // the request.
            this.LogMessageBuilder.Append((message.Server as WebService).User.Identity.Name);

            this.LogMessageBuilder.AppendLine();
            this.LogMessageBuilder.Append("User IP address: ");
            this.LogMessageBuilder.Append(HttpContext.Current.Request.UserHostAddress);

            this.LogMessageBuilder.AppendLine();
            this.LogMessageBuilder.Append("Requested path: ");
            this.LogMessageBuilder.Append(message.Url);

            this.LogMessageBuilder.AppendLine();
            this.LogMessageBuilder.Append("Method: ");
            this.LogMessageBuilder.Append(message.MethodInfo.MethodInfo.Name);

            this.LogMessageBuilder.AppendLine();
            this.LogMessageBuilder.Append("Input parameters: ");

            var inParams = message.MethodInfo.InParameters;

            // With no inputs the text ends at "none" and the loop is skipped.
            if (inParams == null || inParams.Length == 0)
            {
                this.LogMessageBuilder.AppendLine("none");
                return;
            }

            this.LogMessageBuilder.AppendLine();

            for (int i = 0; i < inParams.Length; i++)
            {
                this.LogMessageBuilder.Append("param ");
                this.LogMessageBuilder.Append(inParams[i].Name);
                this.LogMessageBuilder.Append(" = ");

                var inParam = message.GetInParameterValue(i);

                if (inParam == null)
                {
                    this.LogMessageBuilder.Append("null");
                }
                else
                {
                    this.LogMessageBuilder.Append(inParam.ToString());
                }

                this.LogMessageBuilder.AppendLine();
            }
        }

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
        {
            return null;
        }

        public override object GetInitializer(Type serviceType)
        {
            return null;
        }

        /// <summary>
        /// The SOAP framework passes in the null returned by GetInitializer. This call gives the
        /// extension instance the empty builder that every Log method appends to.
        /// </summary>
        public override void Initialize(object initializer)
        {
            this.LogMessageBuilder = new StringBuilder();
        }
    }
}
