using System;
using System.Reflection;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// Base class for on/off license modules: the block is only the common header, with no payload.
    /// </summary>
    public class BasicModule : LicenseModule
    {
        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public BasicModule()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="moduleNo">Module identification number</param>
        /// <param name="moduleDate">Module expiration date</param>
        /// <param name="timeLimited">True if module is time limited</param>
        public BasicModule(int moduleNo, DateTime moduleDate, bool timeLimited) :
            base(moduleNo, HEADERLENGTH, moduleDate, timeLimited)
        {
        }

        /// <summary>
        /// Returns the module number this module was made for: the MODULENUMBER constant of the subclass,
        /// or, for a plain BasicModule, the number it was constructed with.
        /// </summary>
        /// <returns>Expected module ID number</returns>
        private int GetExpectedModuleNo()
        {
            // FlattenHierarchy also finds a public const declared on a base class. Only an int
            // literal counts.
            FieldInfo field = GetType().GetField("MODULENUMBER",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (field != null && field.IsLiteral && field.FieldType == typeof(int))
                return (int)field.GetRawConstantValue();
            // Without such a constant, the block must carry the number given to the constructor.
            return GetModuleNo();
        }

        internal override void ParseBlock(byte[] Data, int StartIndex)
        {
            // Read before the header is parsed, so the comparison uses the number the object was
            // made with.
            int expectedModuleNo = GetExpectedModuleNo();

            // The header length is checked before base.ParseBlock reads any byte.
            if (Data.Length - StartIndex < HEADERLENGTH) throw new ActivationKeyException();
            base.ParseBlock(Data, StartIndex);

            // An on/off module's block must be exactly the header, with no payload.
            if (GetModuleNo() != expectedModuleNo || GetBlockLength() != HEADERLENGTH)
                throw new ActivationKeyException();
        }
    }
}
