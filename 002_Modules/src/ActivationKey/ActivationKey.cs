using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Mimerex.ActivationKey.Modules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mimerex.ActivationKey
{
    /// <summary>
    /// The activation key stored in the database, decoded into license modules.
    /// </summary>
    public class ActivationKey
    {
        /// <summary>
        /// Name of the tProperty row (sProperty) whose sPropertyValue holds the activation key.
        /// </summary>
        public const string PROPERTYNAME = "ActivationKey";

        /// <summary>
        /// Module classes by module ID number.
        /// </summary>
        private static readonly Dictionary<int, Func<LicenseModule>> ModuleFactory = new Dictionary<int, Func<LicenseModule>>
        {
            { SWLibLicense.MODULENUMBER, () => new SWLibLicense() },
            { ServiceDeskCombinedLicense.MODULENUMBER, () => new ServiceDeskCombinedLicense() },
            { SCCMConnectorModule.MODULENUMBER, () => new SCCMConnectorModule() },
            { ServiceDeskLicense.MODULENUMBER, () => new ServiceDeskLicense() },
            { SDFeedbackModule.MODULENUMBER, () => new SDFeedbackModule() },
            { UsageMonitoringLicense.MODULENUMBER, () => new UsageMonitoringLicense() },
            { RequestFormsModule.MODULENUMBER, () => new RequestFormsModule() },
            { SAMAssistantModule.MODULENUMBER, () => new SAMAssistantModule() },
            { MonitoringLicense.MODULENUMBER, () => new MonitoringLicense() }
        };

        /// <summary>
        /// Modules of the loaded key (empty when no key is loaded).
        /// </summary>
        private List<LicenseModule> Modules = new List<LicenseModule>();

        /// <summary>
        /// Default constructor: no key loaded, no module valid.
        /// </summary>
        public ActivationKey()
        {
        }

        /// <summary>
        /// Reads the activation key from the database (tProperty, sProperty = 'ActivationKey', column sPropertyValue) and decodes it.
        /// When no key is stored, no module is loaded.
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="transaction">Current transaction of the connection, or null</param>
        public void LoadKey(SqlConnection connection, SqlTransaction transaction)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            LoadKey(ReadStoredKey(connection, transaction));
        }

        /// <summary>
        /// Returns true if the loaded key holds the module and the module is valid.
        /// </summary>
        /// <param name="moduleId">Module ID number</param>
        /// <returns>True if the module is licensed and valid</returns>
        public bool CheckModuleValidity(int moduleId)
        {
            foreach (LicenseModule module in Modules)
            {
                if (module.GetModuleNo() == moduleId && module.isValid()) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the modules of the loaded key.
        /// </summary>
        /// <returns>Loaded modules</returns>
        internal IList<LicenseModule> GetModules()
        {
            return Modules.AsReadOnly();
        }

        /// <summary>
        /// Decodes the stored key text into modules. Null or blank text means no key.
        /// </summary>
        /// <param name="storedKey">Stored key text (JSON, or base64 of the binary blocks)</param>
        internal void LoadKey(string storedKey)
        {
            Modules = new List<LicenseModule>();

            if (string.IsNullOrWhiteSpace(storedKey)) return;

            string text = storedKey.Trim();
            if (text[0] == '{' || text[0] == '[')
                Modules = DecodeJson(text);
            else
                Modules = DecodeBinary(text);
        }

        /// <summary>
        /// Reads the stored key text from tProperty.
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="transaction">Current transaction of the connection, or null</param>
        /// <returns>Stored key text, or null when none is stored</returns>
        private static string ReadStoredKey(SqlConnection connection, SqlTransaction transaction)
        {
            bool opened = false;
            if (connection.State == ConnectionState.Closed)
            {
                connection.Open();
                opened = true;
            }

            try
            {
                using (SqlCommand command = new SqlCommand("SELECT sPropertyValue FROM tProperty WHERE sProperty = @sProperty", connection, transaction))
                {
                    command.Parameters.AddWithValue("@sProperty", PROPERTYNAME);
                    object value = command.ExecuteScalar();
                    if (value == null || value == DBNull.Value) return null;
                    return (string)value;
                }
            }
            finally
            {
                if (opened) connection.Close();
            }
        }

        /// <summary>
        /// Creates an empty module of the class for the module number.
        /// </summary>
        /// <param name="moduleNo">Module ID number</param>
        /// <returns>New module</returns>
        private static LicenseModule CreateModule(int moduleNo)
        {
            Func<LicenseModule> create;
            if (!ModuleFactory.TryGetValue(moduleNo, out create))
                throw new ActivationKeyException("Unknown module number " + moduleNo + " in the activation key.");
            return create();
        }

        /// <summary>
        /// Decodes the binary key: base64 of a sequence of blocks, each starting with the common header.
        /// </summary>
        /// <param name="text">Base64 text</param>
        /// <returns>Decoded modules</returns>
        private static List<LicenseModule> DecodeBinary(string text)
        {
            byte[] data;
            try
            {
                data = Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                throw new ActivationKeyException("The activation key is neither JSON nor base64.");
            }

            if (data.Length == 0) throw new ActivationKeyException();

            List<LicenseModule> modules = new List<LicenseModule>();
            int index = 0;
            while (index < data.Length)
            {
                LicenseModule header = new LicenseModule();
                header.ParseBlock(data, index);

                LicenseModule module = CreateModule(header.GetModuleNo());
                module.ParseBlock(data, index);
                modules.Add(module);

                index += module.GetBlockLength();
            }
            return modules;
        }

        /// <summary>
        /// Decodes the JSON key: an array of modules, or an object whose "modules" property is that array.
        /// Each module is an object with "moduleId" and "moduleProperties".
        /// </summary>
        /// <param name="text">JSON text</param>
        /// <returns>Decoded modules</returns>
        private static List<LicenseModule> DecodeJson(string text)
        {
            JToken root;
            try
            {
                root = JToken.Parse(text);
            }
            catch (JsonException)
            {
                throw new ActivationKeyException("The activation key is not valid JSON.");
            }

            JArray moduleArray = root as JArray;
            if (moduleArray == null && root is JObject)
                moduleArray = root["modules"] as JArray;
            if (moduleArray == null) throw new ActivationKeyException("The activation key holds no module array.");

            List<LicenseModule> modules = new List<LicenseModule>();
            foreach (JToken moduleToken in moduleArray)
            {
                JToken idToken = moduleToken is JObject ? moduleToken["moduleId"] : null;
                if (idToken == null || idToken.Type != JTokenType.Integer) throw new ActivationKeyException();

                int moduleNo;
                try
                {
                    moduleNo = idToken.ToObject<int>();
                }
                catch (OverflowException)
                {
                    throw new ActivationKeyException();
                }

                LicenseModule module = CreateModule(moduleNo);
                try
                {
                    module.ParseJsonModule(moduleToken);
                }
                catch (Exception e) when (!(e is ActivationKeyException))
                {
                    throw new ActivationKeyException("Module " + moduleNo + " of the activation key cannot be read.");
                }
                modules.Add(module);
            }
            return modules;
        }
    }
}
