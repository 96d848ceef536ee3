using System;
using Newtonsoft.Json.Linq;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// Service desk combined license module (users and solvers)
    /// </summary>
    public class ServiceDeskCombinedLicense : LicenseModule
    {
        /// <summary>
        /// ID number of the module.
        /// </summary>
        public const int MODULENUMBER = 428;

        /// <summary>
        /// Length of the module (bytes).
        /// </summary>
        private const int MODULELENGTH = 10;

        /// <summary>
        /// The number of supported users.
        /// </summary>
        private int UserCount;

        /// <summary>
        /// The number of supported solvers.
        /// </summary>
        private int SolverCount;

        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public ServiceDeskCombinedLicense() 
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ModuleDate">Module expiration date</param>
        /// <param name="TimeLimited">True if module is time limited</param>
        /// <param name="UserCount">Number of supported users</param>
        /// <param name="SolverCount">Number of supported solvers</param>
        public ServiceDeskCombinedLicense(DateTime ModuleDate, bool TimeLimited, int UserCount, int SolverCount) :
            base(MODULENUMBER, MODULELENGTH, ModuleDate, TimeLimited)
        {
            // Each count is stored in 20 bits, so each must lie in 0 to 1,048,575 (2^20 − 1).
            if (UserCount < 0 || UserCount >= 1 << 20 || SolverCount < 0 || SolverCount >= 1 << 20) 
                throw new ArgumentOutOfRangeException("ObjectCount");

            this.UserCount = UserCount;
            this.SolverCount = SolverCount;
        }

        public int GetUserCount()
        {
            return UserCount;
        }

        public int GetSolverCount()
        {
            return SolverCount;
        }

        public override bool isValid()
        {
            return base.isValid();
        }

        internal override void ParseBlock(byte[] Data, int StartIndex)
        {
            // The length is checked before any byte is read.
            if (Data.Length - StartIndex < MODULELENGTH) throw new ActivationKeyException();
            base.ParseBlock(Data, StartIndex);

            if (GetModuleNo() != MODULENUMBER || GetBlockLength() != MODULELENGTH)
                throw new ActivationKeyException();

            // The two counts follow the header: 5 bytes holding two 20-bit numbers.
            const int OLD_ADDR = HEADERLENGTH;
            // The user count is the first 20 bits: byte 0, then byte 1, then the high nibble of
            // byte 2. For example, bytes 01 02 3x give 0x01023 = 4131.
            UserCount = (int)((Data[StartIndex + OLD_ADDR] << 12)
                | (Data[StartIndex + OLD_ADDR + 1] << 4)
                | ((Data[StartIndex + OLD_ADDR + 2] >> 4) & 0xF));
            // The solver count is the remaining 20 bits: the low nibble of byte 2, then bytes 3
            // and 4. For example, bytes x5 06 07 give 0x50607 = 329223.
            SolverCount = (int)(((Data[StartIndex + OLD_ADDR + 2] & 0xF) << 16)
                | (Data[StartIndex + OLD_ADDR + 3] << 8)
                | (Data[StartIndex + OLD_ADDR + 4]));
        }

        internal override void ParseJsonModule(JToken moduleToken)
        {
            base.ParseJsonModule(moduleToken);

            // A missing moduleProperties, userCount or solverCount makes the indexer return null
            // and the read throw.
            UserCount = moduleToken["moduleProperties"]["userCount"].ToObject<int>();
            SolverCount = moduleToken["moduleProperties"]["solverCount"].ToObject<int>();
        }
    }
}
