using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Globalization;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.API.Common
{
    /// <summary>
    /// The settings of the product database (tProperty: sProperty, sPropertyValue, iPropertyValue).
    /// </summary>
    public static class DbProperty
    {
        /// <summary>
        /// Only this property swallows errors; the others throw on database errors and on values
        /// that cannot be converted.
        /// </summary>
        public static string ApplicationInsightsInstrumentationKey => TryGetValueOrDefault<string>(nameof(ApplicationInsightsInstrumentationKey));

        public static string WebAppUrl => GetValue<string>(nameof(WebAppUrl));

        public static bool SD_WebService_EnablePermissionCheck => GetValue<bool>(nameof(SD_WebService_EnablePermissionCheck));

        /// <summary>
        /// Read from sPropertyValue only, parsed with the invariant culture; an unset value gives
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime ServiceDesk_LastSectionsChange => GetValue<DateTime>(nameof(ServiceDesk_LastSectionsChange));

        public static string HTMLHeader => GetValue<string>(nameof(HTMLHeader));

        public static bool HTMLNotifications => GetValue<bool>(nameof(HTMLNotifications));

        /// <summary>
        /// The value of the property, or default(T) when it is not set or cannot be read.
        /// </summary>
        public static T TryGetValueOrDefault<T>(string name)
        {
            // Every exception is caught, conversion failures included, so a malformed value looks
            // the same as an unset one.
            try
            {
                return GetValue<T>(name);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// The value of the property (default(T) when it is not set); database errors are thrown.
        /// </summary>
        private static T GetValue<T>(string name)
        {
            using (IConnectionScope scope = MimerexContext.GetConnectionScope())
            {
                return GetValue<T>(scope.LegacyConnection, scope.LegacyTransaction, name);
            }
        }

        /// <summary>
        /// Reads the property on the given connection: strings from sPropertyValue (else iPropertyValue),
        /// numbers and flags from iPropertyValue (else sPropertyValue), dates from sPropertyValue.
        /// </summary>
        internal static T GetValue<T>(SqlConnection connection, SqlTransaction transaction, string name)
        {
            object text = null, number = null;
            using (var command = new SqlCommand("SELECT sPropertyValue, iPropertyValue FROM tProperty WHERE sProperty = @name", connection, transaction))
            {
                command.Parameters.AddWithValue("@name", name);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A NULL column or one of another type gives null.
                        text = reader["sPropertyValue"] as string;
                        number = reader["iPropertyValue"] as int?;
                    }
                }
            }

            // Nullable targets are read as their underlying type, e.g. int? as int; an unset value
            // still returns null.
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // Example: with sPropertyValue NULL and iPropertyValue 3, a string request gives "3"
            // and a bool request gives true.
            object value = type == typeof(DateTime) ? text : type == typeof(string) ? text ?? number : number ?? text;
            if (value == null)
            {
                return default(T);
            }
            if (type == typeof(string))
            {
                return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // Any nonzero number is true, e.g. 2.
            if (type == typeof(bool) && value is int)
            {
                return (T)(object)((int)value != 0);
            }
            if (value is string)
            {
                // Text for a bool goes through the converter, so "True" parses but "1" in
                // sPropertyValue throws.
                return (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString((string)value);
            }
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
