using System;
using Mimerex.ActivationKey.Modules;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// SAM assistant license module
    /// </summary>
    public class SAMAssistantModule : BasicModule
    {
        /// <summary>
        /// ID number of the module.
        /// </summary>
        public const int MODULENUMBER = 2862;

        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public SAMAssistantModule() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ModuleDate">Module expiration date</param>
        /// <param name="TimeLimited">True if module is time limited</param>
        public SAMAssistantModule(DateTime ModuleDate, bool TimeLimited) :
            base(MODULENUMBER, ModuleDate, TimeLimited) { }
    }
}
