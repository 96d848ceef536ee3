using System;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// SCCM connector license module
    /// </summary>
    public class SCCMConnectorModule : BasicModule
    {
        /// <summary>
        /// ID number of the module.
        /// </summary>
        public const int MODULENUMBER = 586;

        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public SCCMConnectorModule() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ModuleDate">Module expiration date</param>
        /// <param name="TimeLimited">True if module is time limited</param>
        public SCCMConnectorModule(DateTime ModuleDate, bool TimeLimited) :
            base(MODULENUMBER, ModuleDate, TimeLimited) { }
    }
}
