using System;
using Newtonsoft.Json.Linq;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// Service desk license module
    /// </summary>
    public class ServiceDeskLicense : LicenseModule
    {
        /// <summary>
        /// ID number of the module.
        /// </summary>
        public const int MODULENUMBER = 1443;

        /// <summary>
        /// Length of the module (bytes).
        /// </summary>
        private const int MODULELENGTH = 8;

        /// <summary>
        /// In binary keys this is a 4-bit field, and ParseEnum rejects 4 to 15.
        /// </summary>
        public enum SDActivationTypes
        {
            HELPDESK_USER = 0,
            HELPDESK_SOLVER = 1,
            SERVICEDESK_USER = 2,
            SERVICEDESK_SOLVER = 3
        }

        /// <summary>
        /// The number of supported objects.
        /// </summary>
        private int ObjectCount;

        /// <summary>
        /// Service desk activation type
        /// </summary>
        private SDActivationTypes ActivationType;

        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public ServiceDeskLicense() 
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ModuleDate">Module expiration date</param>
        /// <param name="TimeLimited">True if module is time limited</param>
        /// <param name="ActivationType">Activation type</param>
        /// <param name="ObjectCount">Number of supported objects</param>
        public ServiceDeskLicense(DateTime ModuleDate, bool TimeLimited, SDActivationTypes ActivationType, int ObjectCount) :
            base(MODULENUMBER, MODULELENGTH, ModuleDate, TimeLimited)
        {
            // The binary format has 20 bits for the count, hence the limit of 1 << 20 (1048576).
            if (ObjectCount < 0 || ObjectCount >= 1 << 20) throw new ArgumentOutOfRangeException("ObjectCount");
            this.ObjectCount = ObjectCount;

            this.ActivationType = ActivationType;
        }

        public int GetObjectCount()
        {
            return ObjectCount;
        }

        public SDActivationTypes GetActivationType() 
        {
            return ActivationType;
        }

        public override bool isValid()
        {
            return base.isValid();
        }

        internal override void ParseBlock(byte[] Data, int StartIndex)
        {
            // The header check in the base covers only 5 bytes, and the payload needs 3 more.
            if (Data.Length - StartIndex < MODULELENGTH) throw new ActivationKeyException();
            base.ParseBlock(Data, StartIndex);

            // Blocks of other modules or lengths are rejected before the payload is read.
            if (GetModuleNo() != MODULENUMBER || GetBlockLength() != MODULELENGTH)
                throw new ActivationKeyException();

            const int OLD_ADDR = HEADERLENGTH;

            // The high nibble is the activation type; an undefined value throws
            // ActivationKeyException.
            ActivationType = ParseEnum<SDActivationTypes>((Data[StartIndex + OLD_ADDR] >> 4) & 0xF);
            // The low nibble plus two bytes form the 20-bit count. Example: 0x31 0x00 0x0A gives
            // type 3 and count 65546.
            ObjectCount = (int)((Data[StartIndex + OLD_ADDR] & 0xF) << 16 
                | (Data[StartIndex + OLD_ADDR + 1] << 8) 
                | (Data[StartIndex + OLD_ADDR + 2]));
        }

        internal override void ParseJsonModule(JToken moduleToken)
        {
            base.ParseJsonModule(moduleToken);

            ObjectCount = moduleToken["moduleProperties"]["objectCount"].ToObject<int>();
            ActivationType = (SDActivationTypes)Enum.ToObject(typeof(SDActivationTypes), moduleToken["moduleProperties"]["activationType"].ToObject<int>());
        }

    }
}
