namespace Mimerex.Global
{
    /// <summary>
    /// License module information.
    /// </summary>
    public class ModuleInfo
    {
        /// <summary>
        /// License module ID numbers (the MODULENUMBER constants of the module classes in Mimerex.ActivationKey.Modules).
        /// </summary>
        public enum ModuleId
        {
            /// <summary>
            /// Each number must equal its module's MODULENUMBER; keep the values as they are.
            /// </summary>
            SWLibLicense = 165,
            ServiceDeskCombinedLicense = 428,
            SCCMConnectorModule = 586,
            ServiceDeskLicense = 1443,
            SDFeedbackModule = 2290,
            UsageMonitoringLicense = 2604,
            RequestFormsModule = 2670,
            SAMAssistantModule = 2862,
            MonitoringLicense = 2877
        }
    }
}
