using System.IO;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;

namespace Mimerex.PortalLibs
{
    /// <summary>
    /// Trida pro praci s .Net CultureInfo-LCID atp.
    /// </summary>
    public class Locale
    {
        /// <summary>
        /// Dictionary pro jazyky, ktere jsou podporovany na DB, pouzivaji se i v systemech, ale 
        /// pouzit se neda to, kvuli tomu, ze v .Net atp nejsou podporovany
        /// </summary>
        static Dictionary<int, int> _fallbackLocaleMap;

        /// <summary>
        /// Metoda, ktera naplni kolekci s parovanim LCID jazyk:jazyk, ktery je aktualne podporovan.
        /// </summary>
        private static void LoadFallbackLocaleMap()
        {
            // The map is filled in a local variable and assigned only at the end, so a concurrent
            // reader never sees a half-filled map.
            var fallbackLocaleMap = new Dictionary<int, int>();

            // Slovensky jazyk nahradime jeho nejblizsim narodnim bratrem, na hodnotu 1029 
            fallbackLocaleMap.Add(1051, 1029);
            _fallbackLocaleMap = fallbackLocaleMap;
        }

        /// <summary>
        /// Metoda, ktera vrati, ktery z LCID je aktualne podporovany. Pokud existuje resource soubor pro pozadovany jazyk,
        /// LCID nemenime, jinak se pouzije nahrada z mapy LoadFallbackLocaleMap, pripadne invariantni jazyk.
        /// </summary>
        /// <param name="globalResourcesPath">cesta k resources, muze byt jiny nez v projektech dane firmy</param>
        /// <param name="requestedLCID">LCID, ktery je v DB</param>
        /// <returns>LCID, pro ktery existuje resource soubor, nebo jeho nahrada</returns>
        public static int LocaleWithFallback(string globalResourcesPath, int requestedLCID) 
        {
            return LocaleWithFallback(globalResourcesPath, requestedLCID, "GlobalResource.");
        }

        /// <summary>
        /// Metoda, ktera vrati, ktery z LCID je aktualne podporovany. Pokud existuje resource soubor pro pozadovany jazyk,
        /// LCID nemenime, jinak se pouzije nahrada z mapy LoadFallbackLocaleMap, pripadne invariantni jazyk.
        /// </summary>
        /// <param name="globalResourcesPath">cesta k resources, muze byt jiny nez v projektech dane firmy</param>
        /// <param name="requestedLCID">LCID, ktery je v DB</param>
        /// <param name="resourceFileNameBase">Pokud se jedna o jiny nez GlobalResource.resx, specifikuje se</param>
        /// <returns>LCID, pro ktery existuje resource soubor, nebo jeho nahrada</returns>
        public static int LocaleWithFallback(string globalResourcesPath, int requestedLCID, string resourceFileNameBase)
        {
            // The requested LCID is returned unchanged whenever its resource file exists.
            int locale = requestedLCID;

            // Nacteni mapy s parovanim pro jazyky
            if (_fallbackLocaleMap == null)
            {
                LoadFallbackLocaleMap();
            }

            string cultureFilePath;
            // An LCID that .NET does not know makes this constructor throw
            // CultureNotFoundException.
            CultureInfo cultureInfo = new CultureInfo(requestedLCID);
            if (cultureInfo.TwoLetterISOLanguageName == "en")
            {
                // English is the neutral resource with no language suffix: "GlobalResource." +
                // "resx" gives "GlobalResource.resx"; argument 1 is not used by the format.
                cultureFilePath
                    = Path.Combine(globalResourcesPath,
                    string.Format("{0}resx",
                    resourceFileNameBase, cultureInfo.TwoLetterISOLanguageName));
            }
            else
            {
                // Other languages carry the two-letter code, e.g. "de" gives
                // "GlobalResource.de.resx".
                cultureFilePath
                    = Path.Combine(globalResourcesPath,
                    string.Format("{1}{0}.resx",
                    cultureInfo.TwoLetterISOLanguageName, resourceFileNameBase));
            }

            if (!File.Exists(cultureFilePath))
            {
                // The substitute LCID is returned without checking that its own resource file
                // exists.
                if (_fallbackLocaleMap.ContainsKey(locale))
                {
                    locale = _fallbackLocaleMap[locale];
                }
                else
                {
                    // Defaultni jazyk je invariantni (vychozi resources)
                    locale = CultureInfo.InvariantCulture.LCID;
                }
            }

            return locale;
        }

        /// <summary>
        /// Metoda, ktera najde jazyk z databaze, pokud je neni nastaveny v tProperty, nastavi defaultni jazyk
        /// nastaveny v instalatoru
        /// </summary>
        /// <param name="connectionString">SqlConnectionString do databaze nastavene v Global.asax</param>
        /// <returns>vraci LCIDem ziskany jazyk</returns>
        public static int DatabaseLocale(string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // The DefaultLanguageId property wins; if its row is missing or NULL, the
                // database's own locale id is used.
                using (SqlCommand command =
                    new SqlCommand("SELECT ISNULL((SELECT iPropertyValue FROM tProperty WHERE sProperty = 'DefaultLanguageId'), (SELECT iDbLocaleId FROM tDb))", connection))
                {
                    // The cast needs an int result; if both sources are NULL, DBNull makes it
                    // throw InvalidCastException.
                    return (int)command.ExecuteScalar();
                }
            }
        }
    }
}
