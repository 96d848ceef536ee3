using System;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// Software library license module
    /// </summary>
    public class SWLibLicense : BasicModule
    {
        /// <summary>
        /// ID number of the module.
        /// </summary>
        public const int MODULENUMBER = 165;

        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public SWLibLicense() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ModuleDate">Module expiration date</param>
        /// <param name="TimeLimited">True if module is time limited</param>
        public SWLibLicense(DateTime ModuleDate, bool TimeLimited) :
            base(MODULENUMBER, ModuleDate, TimeLimited) { }
    }
}
