using System;
using System.Linq;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Mimerex.ActivationKey.Modules
{
    /// <summary>
    /// Base class for all modules.
    /// </summary>
    public class LicenseModule
    {
        /// <summary>
        /// Module ID number.
        /// </summary>
        private int ModuleNo;

        /// <summary>
        /// Module length.
        /// </summary>
        private int BlockLength;

        /// <summary>
        /// Module expiration date.
        /// </summary>
        private DateTime ModuleDate;

        /// <summary>
        /// Is the module time limited.
        /// </summary>
        private bool TimeLimited;

        /// <summary>
        /// Length of the header common to all modules (bytes).
        /// </summary>
        protected const int HEADERLENGTH = 5;

        protected bool TestingLicense = false;

        /// <summary>
        /// Default does-nothing parameterless constructor.
        /// </summary>
        public LicenseModule()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ModuleNo">Module identification number</param>
        /// <param name="BlockLength">Module length</param>
        /// <param name="ModuleDate">Module expiration date</param>
        /// <param name="TimeLimited">True if module is time limited</param>
        public LicenseModule(int ModuleNo, int BlockLength, DateTime ModuleDate, bool TimeLimited)
        {
            // Module numbers take 12 bits in the binary header, so only 0 to 4095 can be stored.
            if (ModuleNo < 0 || ModuleNo >= 4096) throw new ArgumentOutOfRangeException("ModuleNo");
            this.ModuleNo = ModuleNo;

            if (BlockLength < 0 || BlockLength >= 2048) throw new ArgumentOutOfRangeException("BlockLength");
            this.BlockLength = BlockLength;

            this.ModuleDate = ModuleDate;

            this.TimeLimited = TimeLimited;
        }

        public DateTime? GetExpirationDate()
        {
            // Only time-limited modules report an expiration date. For the others ModuleDate is
            // checked in another way in isValid.
            return TimeLimited == true ? ModuleDate : (DateTime?)null;
        }

        /// <summary>
        /// Returns the module ID number.
        /// </summary>
        /// <returns>Module ID number</returns>
        public int GetModuleNo()
        {
            return ModuleNo;
        }

        /// <summary>
        /// Returns the module length.
        /// </summary>
        /// <returns>Module length</returns>
        public int GetBlockLength()
        {
            return BlockLength;
        }

        /// <summary>
        /// Returns the module expiration date.
        /// </summary>
        /// <returns>Module expiration date</returns>
        public DateTime GetModuleDate()
        {
            return ModuleDate;
        }

        /// <summary>
        /// Returns true if the module is time limited.
        /// </summary>
        /// <returns>True if module is time limited</returns>
        public bool GetTimeLimited()
        {
            return TimeLimited;
        }

        public bool Testing { get { return TestingLicense; } set { TestingLicense = value; } }

        /// <summary>
        /// Parse a date packed into two bytes (day, month, year since 2010).
        /// </summary>
        /// <param name="Data">Input array</param>
        /// <param name="StartIndex">Index of first byte with date</param>
        /// <returns>Parsed date</returns>
        internal static DateTime ParseDate(byte[] Data, int StartIndex)
        {
            // Two bytes are needed from StartIndex. A short array raises ActivationKeyException
            // instead of an index error.
            if (Data.Length - StartIndex < 2) throw new ActivationKeyException();

            // Read big-endian: bits 15-11 hold the day minus one, bits 10-7 the month, bits 6-0
            // the years after 2010. Example: 0x5A 0x8E gives day 11+1=12, month 5, year offset 14.
            ushort uData = (ushort)((Data[StartIndex] << 8) | Data[StartIndex + 1]);

            int nDay = ((uData >> 11) & 0x1F) + 1;
            int nMonth = (uData >> 7) & 0x0F;
            int nYear = (uData & 0x7F) + 2010;

            // Month 0 or 13-15, or a day past the end of the month, makes DateTime throw; that is
            // reported as ActivationKeyException.
            try
            {
                return new DateTime(nYear, nMonth, nDay);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new ActivationKeyException();
            }
        }

        /// <summary>
        /// Parse license block.
        /// </summary>
        /// <param name="Data">Input array</param>
        /// <param name="StartIndex">Index of first byte in license block</param>
        internal virtual void ParseBlock(byte[] Data, int StartIndex)
        {
            // The header is 5 bytes: a 12-bit module number, a testing flag, a 10-bit block
            // length, a time-limited flag and a packed date.
            if (Data.Length - StartIndex < HEADERLENGTH) throw new ActivationKeyException();

            // Byte 0 holds the high 8 bits of the module number and the top nibble of byte 1 the
            // low 4. Example: 0xB3 with nibble 0xD gives 2877.
            ModuleNo = ((int)Data[StartIndex] << 4 & 4080) | ((int)Data[StartIndex + 1] >> 4 & 15);
            TestingLicense = (Data[StartIndex + 1] & 0x8) != 0;
            // The low 3 bits of byte 1 and the top 7 bits of byte 2 form the length. Example: byte
            // 2 = 0x10 with zero low bits in byte 1 gives 8.
            BlockLength = ((int)Data[StartIndex + 1] << 7 & 896) | ((int)Data[StartIndex + 2] >> 1 & 127);
            // The bit is inverted: cleared means time limited.
            TimeLimited = (Data[StartIndex + 2] & 1) == 0;
            ModuleDate = ParseDate(Data, StartIndex + 3);
            // BlockLength counts from StartIndex and includes the header, so the whole block must
            // fit in Data.
            if (Data.Length - StartIndex < BlockLength) throw new ActivationKeyException();
        }

        /// <summary>
        /// JSON modules are never testing or time limited. Their date is the current UTC day, not a
        /// value read from the token.
        /// </summary>
        internal virtual void ParseJsonModule(JToken moduleToken)
        {
            ModuleNo = moduleToken["moduleId"].ToObject<int>();
            TestingLicense = false;
            TimeLimited = false;
            ModuleDate = DateTime.UtcNow.Date;
        }

        public virtual bool isValid()
        {
            // A time-limited module stays valid through the whole of ModuleDate.
            if (TimeLimited == true)
            {
                if (DateTime.Today > GetModuleDate()) return false;
            }
            else
            {
                // Otherwise ModuleDate may be at most three months ahead of today. It must also be
                // no older than one year before this build's link time, so a perpetual license
                // covers builds linked up to a year after its date.
                if (DateTime.Today < GetModuleDate().AddMonths(-3)) return false;

                DateTime compileDate = GetCompileDateByLinkerTimestamp().AddYears(-1);
                if (this.GetModuleDate() < compileDate) return false;
            }
            return true;
        }

        public void CheckValid()
        {
            if (!isValid()) throw new ActivationKeyException("License is not valid.");
        }

        /// <summary>
        /// Parse an enumeration of type Enum from integer.
        /// </summary>
        /// <typeparam name="T">Enum type to parse</typeparam>
        /// <param name="value">Value to parse</param>
        /// <returns>Parsed value</returns>
        protected T ParseEnum<T>(int value)
        {
            Type type = typeof(T);
            // Values with no named member are rejected, so a bad byte cannot produce an undefined
            // enum.
            if (!Enum.IsDefined(type, value)) throw new ActivationKeyException();
            return (T)Enum.ToObject(type, value);
        }

        /// <summary>
        /// Returns the assembly compile date, using the linker timestamp from the PE file header.
        /// </summary>
        /// <returns>Compile date</returns>
        internal static DateTime GetCompileDateByLinkerTimestamp()
        {
            // This reads the PE file of the calling method's assembly, which must exist on disk.
            string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;

            var buffer = new byte[2048];
            Stream stream = null;
            try
            {
                stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                // The PE header must begin within these first 2048 bytes for the reads below.
                stream.Read(buffer, 0, 2048);
            }
            finally
            {
                if (stream != null) stream.Close();
            }

            // Offset 60 (0x3C) of the DOS header holds the PE header offset. Eight bytes past it,
            // after the 4-byte signature, machine and section count, lies the link time in seconds
            // since 1970 UTC.
            var offset = BitConverter.ToInt32(buffer, 60);
            var secondsSince1970 = BitConverter.ToInt32(buffer, offset + 8);
            var timestamp = new DateTime(1970, 1, 1, 0, 0, 0);
            timestamp = timestamp.AddSeconds(secondsSince1970);
            // Only whole hours of the offset are added, so a half-hour zone loses its minutes.
            timestamp = timestamp.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(timestamp).Hours);
            return timestamp;
        }

    }
}
