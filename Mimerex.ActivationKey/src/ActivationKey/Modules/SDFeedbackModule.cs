using System;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// Service desk feedback license module
    /// </summary>
    public class SDFeedbackModule : BasicModule
    {
        /// <summary>
        /// ID number of the module.
        /// </summary>
        public const int MODULENUMBER = 2290;

        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public SDFeedbackModule() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ModuleDate">Module expiration date</param>
        /// <param name="TimeLimited">True if module is time limited</param>
        public SDFeedbackModule(DateTime ModuleDate, bool TimeLimited) :
            base(MODULENUMBER, ModuleDate, TimeLimited) { }
    }
}
