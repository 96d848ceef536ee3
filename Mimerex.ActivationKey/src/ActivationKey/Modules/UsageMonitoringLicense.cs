using System;
using Newtonsoft.Json.Linq;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// Usage monitoring license module (computers)
    /// </summary>
    public class UsageMonitoringLicense : LicenseModule
    {
        /// <summary>
        /// ID number of the module.
        /// </summary>
        public const int MODULENUMBER = 2604;

        /// <summary>
        /// Length of the module (bytes).
        /// </summary>
        private const int MODULELENGTH = 8;

        /// <summary>
        /// The number of supported objects.
        /// </summary>
        private int ComputerCount;

        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public UsageMonitoringLicense() 
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ModuleDate">Module expiration date</param>
        /// <param name="TimeLimited">True if module is time limited</param>
        /// <param name="ComputerCount">Number of supported computers</param>
        public UsageMonitoringLicense(DateTime ModuleDate, bool TimeLimited, int ComputerCount) :
            base(MODULENUMBER, MODULELENGTH, ModuleDate, TimeLimited)
        {
            this.ComputerCount = ComputerCount;
        }

        /// <summary>
        /// Returns the number of supported computers.
        /// </summary>
        /// <returns>The number of computers</returns>
        public int GetObjectCount()
        {
            return ComputerCount;
        }

        public override bool isValid()
        {
            return base.isValid();
        }

        internal override void ParseBlock(byte[] Data, int StartIndex)
        {
            // The payload needs 3 bytes beyond the 5-byte header checked in the base.
            if (Data.Length - StartIndex < MODULELENGTH) throw new ActivationKeyException();
            base.ParseBlock(Data, StartIndex);

            // Blocks of other modules or lengths are rejected before the payload is read.
            if (GetModuleNo() != MODULENUMBER || GetBlockLength() != MODULELENGTH)
                throw new ActivationKeyException();

            const int OLD_ADDR = HEADERLENGTH;

            // All 8 bits of the first byte are used, so the count is 24 bits, up to 16777215,
            // against 21 bits in MonitoringLicense. Example: 0x01 0x02 0x03 gives 66051.
            ComputerCount = (int)(((Data[StartIndex + OLD_ADDR] & 0xFF) << 16)
                | (Data[StartIndex + OLD_ADDR + 1] << 8)
                | (Data[StartIndex + OLD_ADDR + 2]));
        }

        internal override void ParseJsonModule(JToken moduleToken)
        {
            base.ParseJsonModule(moduleToken);

            ComputerCount = moduleToken["moduleProperties"]["computerCount"].ToObject<int>();
        }

    }
}
