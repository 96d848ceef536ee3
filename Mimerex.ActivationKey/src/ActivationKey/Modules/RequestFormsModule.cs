using System;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// Request forms license module
    /// </summary>
    public class RequestFormsModule : BasicModule
    {
        /// <summary>
        /// ID number of the module.
        /// </summary>
        public const int MODULENUMBER = 2670;

        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public RequestFormsModule() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ModuleDate">Module expiration date</param>
        /// <param name="TimeLimited">True if module is time limited</param>
        public RequestFormsModule(DateTime ModuleDate, bool TimeLimited) :
            base(MODULENUMBER, ModuleDate, TimeLimited) { }
    }
}
