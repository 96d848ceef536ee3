using System;
using System.Data;
using System.Data.SqlClient;

namespace Mimerex.ActivationKey
{
    /// <summary>
    /// The activation key stored in the database (tProperty 'ActivationKey').
    /// A real key is verified with what only the product's maker holds, and that is no part of this code: so every stored key is
    /// refused, as a licence server that cannot be reached would refuse it, and no module is ever loaded. Without a stored key no
    /// module is valid either; the licence check stays in force.
    /// </summary>
    public class ActivationKey
    {
        /// <summary>
        /// Name of the tProperty row (sProperty) whose sPropertyValue holds the activation key.
        /// </summary>
        public const string PROPERTYNAME = "ActivationKey";

        /// <summary>
        /// Default constructor: no key loaded, no module valid.
        /// </summary>
        public ActivationKey()
        {
        }

        /// <summary>
        /// Reads the activation key from the database (tProperty, sProperty = 'ActivationKey', column sPropertyValue).
        /// When no key is stored, no module is loaded; a stored key cannot be verified and is refused.
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="transaction">Current transaction of the connection, or null</param>
        public void LoadKey(SqlConnection connection, SqlTransaction transaction)
        {
            // Only the connection is required. The transaction may be null.
            if (connection == null) throw new ArgumentNullException("connection");

            // A whitespace value counts as no key: no exception, and still no module valid.
            if (!string.IsNullOrWhiteSpace(ReadStoredKey(connection, transaction)))
                throw new ActivationKeyException("The activation key cannot be verified.");
        }

        /// <summary>
        /// Returns true if the loaded key holds the module and the module is valid: never, since no key is ever loaded.
        /// </summary>
        /// <param name="moduleId">Module ID number</param>
        /// <returns>False</returns>
        public bool CheckModuleValidity(int moduleId)
        {
            // False for every moduleId, so every module check fails.
            return false;
        }

        /// <summary>
        /// Reads the stored key text from tProperty.
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="transaction">Current transaction of the connection, or null</param>
        /// <returns>Stored key text, or null when none is stored</returns>
        private static string ReadStoredKey(SqlConnection connection, SqlTransaction transaction)
        {
            // The connection is opened only when closed and closed again only then, so a caller's
            // open connection and its transaction are left as they were.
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
                    // No row gives null and a NULL value gives DBNull. Both mean no key is stored.
                    if (value == null || value == DBNull.Value) return null;
                    return (string)value;
                }
            }
            finally
            {
                if (opened) connection.Close();
            }
        }
    }
}
