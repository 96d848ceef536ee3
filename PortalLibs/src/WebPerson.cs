/*
 * Authenticates portal users against the tPerson tables and Active Directory, and keeps the
 * signed-in user in the ASP.NET session. AuthorizeApp finds an enabled, not removed app account by
 * case-insensitive login, then calls CheckPassword, which compares a SHA-1 hex hash from
 * CalculateSha1 with the stored one, and IsPasswordExpired, which checks the newest password
 * history row against a configured maximum age. AuthorizeUser resolves a domain login through
 * ftPersonFromLogin and refuses ambiguous matches, while AuthenticateWithAD builds an LDAP path
 * from the person's stored AD path and binds with the given password. Every query runs on the
 * caller's connection and transaction, which must already be open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Mimerex.Global;
using System.Security.Cryptography;

namespace Mimerex.PortalLibs
{
    public class WebPerson : Person
    {
        /// <summary>
        /// Returned by the authorization methods instead of a person id when no single account
        /// qualifies.
        /// </summary>
        public const int UserNotAuthorized = 0;
        public const int UserHasToChangePassword = -1;

        /// <summary>
        /// Each constructor only forwards its arguments to the Person base constructor with the
        /// same parameter list.
        /// </summary>
        public WebPerson(SqlConnection con, SqlTransaction transaction, String login, String password, String ldapPath)
            : base(con, transaction, login, password, ldapPath)
        {
        }

        public WebPerson(SqlConnection con, SqlTransaction transaction, String login, String password)
            : base(con, transaction, login, password)
        {
        }

        public WebPerson(SqlConnection con, String login) : base(con, login)
        {
        }

        public WebPerson(SqlConnection con) : base(con)
        {
        }

        /// <summary>
        /// Needs a current HttpContext with session state; the getter yields null when no user has
        /// been stored.
        /// </summary>
        public static WebPerson CurrentUser
        {
            get
            {
                return (WebPerson)System.Web.HttpContext.Current.Session["CurrentUser"];
            }

            set
            {
                System.Web.SessionState.HttpSessionState session = System.Web.HttpContext.Current.Session;
                // Clearing removes both keys and setting writes both, so "CurrentUser" and
                // "LoginPersonId" stay in step.
                if (value == null)
                {
                    session.Remove("CurrentUser");
                    session.Remove("LoginPersonId");
                }
                else
                {
                    System.Web.HttpContext.Current.Session["CurrentUser"] = value;
                    System.Web.HttpContext.Current.Session["LoginPersonId"] = value.Id;
                }
            }
        }

        /// <summary>
        /// Only the first matching row is read; the account must have App = 1, not be disabled and
        /// have no removal date. Wrong password and expired password both give 0, so callers cannot
        /// tell them apart.
        /// </summary>
        public static int AuthorizeApp(SqlConnection con, SqlTransaction trans, string login, string password)
        {
            using (SqlCommand authorizeUserCommand = new SqlCommand("SELECT iPersonId from tPerson where LOWER(sPersonLogin) = LOWER(@login)"
                + " and App = 1 and bPersonAccountDisabled = 0 and dPersonRemoved is null", con, trans))
            {
                authorizeUserCommand.Parameters.Add("@login", System.Data.SqlDbType.NVarChar, 255).Value = login;
                using (SqlDataReader reader = authorizeUserCommand.ExecuteReader())
                {
                    // The type pattern also rejects a DBNull id, which then falls through to 0.
                    if (reader.Read() && reader["iPersonId"] is int personId)
                    {
                        // The reader is closed before the next two methods run commands on the
                        // same connection, because a second command fails while a reader is open
                        // unless multiple active result sets are enabled.
                        reader.Close();

                        if (CheckPassword(personId, password, con, trans)
                            && !IsPasswordExpired(personId, con, trans))
                        {
                            return personId;
                        }
            
                        return UserNotAuthorized;
                    }
                    return UserNotAuthorized;
                }
            }
        }

        /// <summary>
        /// Overeni, zda je uzivatel autorizovany do portalu podle loginu (vcetne domeny).
        /// </summary>
        /// <param name="nameWithDomain"></param>
        /// <param name="AdUser"></param>
        /// <returns>
        /// Kladne cislo pokud je autorizovan, 
        /// 0 pokud se nezda najit nebo je nalezeno vice zaznamu
        /// </returns>
        public static int AuthorizeUser(SqlConnection con, SqlTransaction trans, string nameWithDomain, out bool AdUser)
        {
            // Keeps only rows that are not disabled, not guests and have App = 0; AdUser tells the
            // caller whether the matched person is linked to Active Directory through an AdGuid.
            using (SqlCommand authorizeUserCommand = new SqlCommand(@"
SELECT PFL.id, PFL.AdGuid
FROM dbo.ftPersonFromLogin(@UserWithLogin) PFL
JOIN tPerson p on PFL.id = p.iPersonId
WHERE ISNULL(PFL.AccountDisabled,0) = 0
AND ISNULL(PFL.Guest,0) = 0 AND p.App = 0", con, trans))
            {

                // The login is lower-cased before the lookup; a null nameWithDomain throws here.
                authorizeUserCommand.Parameters.Add("@UserWithLogin", System.Data.SqlDbType.NVarChar, 255).Value = nameWithDomain.ToLower();
                using (SqlDataReader reader = authorizeUserCommand.ExecuteReader())
                {
                    // With no rows the method returns 0 and AdUser stays false.
                    int personId = 0;
                    AdUser = false;
                    if (reader.Read())
                    {
                        personId = (int)reader["id"];
                        AdUser = (reader["AdGuid"] != DBNull.Value);
                    }

                    // Vice zaznamu?!
                    if (reader.Read())
                    {
                        // A second row makes the login ambiguous, so 0 is returned even though the
                        // first id was read; AdUser keeps the value from that first row.
                        return UserNotAuthorized;
                    }
                    return personId;
                }
            }
        }

        /// <summary>
        /// Counts rows with the given id and password hash whose sPersonAdGuid is NULL, so
        /// AD-linked accounts never pass here; true only when exactly one row matches.
        /// </summary>
        public static bool CheckPassword(int personId, string password, SqlConnection con, SqlTransaction trans)
        {
            using (SqlCommand getPasswordCommand = new SqlCommand(@"
                SELECT count(iPersonId) cnt
                FROM tPerson
                WHERE iPersonId = @id 
                AND sPersonPswd = @UserPassword 
                AND sPersonAdGuid IS NULL", con, trans))
            {
                getPasswordCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = personId;
                SqlParameter passwordParameter = getPasswordCommand.Parameters.Add("@UserPassword", System.Data.SqlDbType.NVarChar, 255);
                // A null password is bound as SQL NULL, which under the default ANSI_NULLS setting
                // equals no stored value, so the count is 0 and the result false.
                if (password == null)
                {
                    passwordParameter.Value = DBNull.Value;
                }
                else
                {
                    // The stored value must use the same format: 40 uppercase hex characters with
                    // no dashes.
                    passwordParameter.Value = CalculateSha1(password);
                }
                object result = getPasswordCommand.ExecuteScalar();
                if (result is int count)
                    return count == 1;
                return false;
            }
        }

        /// <summary>
        /// Reads the maximum password age in days; a missing property row, a NULL or 0 value, or a
        /// value that is not an int all turn expiry checking off.
        /// </summary>
        public static bool IsPasswordExpired(int personId, SqlConnection con, SqlTransaction trans)
        {
            int maxAge = 0;
            using (var readMaxAgeCommand = new SqlCommand("SELECT ISNULL(iPropertyValue, 0) FROM tProperty WHERE sProperty='PasswordMaximumAgeDays'", con, trans))
            {
                int? value = readMaxAgeCommand.ExecuteScalar() as int?;
                maxAge = value ?? 0;
            }
            if (maxAge > 0)
            {
                // Takes the newest history row by SinceDate; with maxAge 90, a password set 91
                // days ago gives 1 and one set 89 days ago gives 0.
                using (var checkExpired = new SqlCommand(
                    @"select top 1 case when GETUTCDATE() > dateadd(day, @maxAge, SinceDate) then 1 else 0 end expired 
                        from PersonPasswordHistory where PersonId = @personId order by SinceDate desc", con, trans))
                {
                    checkExpired.Parameters.Add("@maxAge", System.Data.SqlDbType.Int).Value = maxAge;
                    checkExpired.Parameters.Add("@personId", System.Data.SqlDbType.Int).Value = personId;

                    int? result = checkExpired.ExecuteScalar() as int?;
                    // With no history row the scalar is null, so such a password is treated as not
                    // expired.
                    return result == 1;
                }
            }
            return false;
        }

        /// <summary>
        /// Metoda, ktera bajt kodne sifru podle kodove stranky 1250 a podle SHA1 protokolu pres .Net framework
        /// </summary>
        /// <param name="text"></param>
        /// <returns>Hashovany string ve tvaru 'AEF3FB34VR234CE353...'</returns>
        public static string CalculateSha1(string text)
        {
            // The text is turned into bytes with Windows code page 1250 before hashing, so equal
            // stored hashes need the same encoding; a null text throws, which is why CheckPassword
            // handles null first.
            Byte[] bytes = Encoding.GetEncoding(1250).GetBytes(text);
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            return BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "");
        }

        /// <summary>
        /// Returns true only when a bind with the person's login and the given password succeeds
        /// and a search finds that account; throws when the person id has no row.
        /// </summary>
        public static bool AuthenticateWithAD(int PersonId, string password, SqlConnection connection, SqlTransaction transaction)
        {
            //staci overit autentifikaci

            string sPersonAdPath = "", sPersonLogin = null, SamAccountName = null;
            using (SqlCommand getPersonCommand
                = new SqlCommand("SELECT sPersonAdPath, sPersonLogin, SamAccountName FROM tPerson WHERE iPersonId = @PersonId", connection, transaction))
            {
                getPersonCommand.Parameters.AddWithValue("@PersonId", PersonId);
                using (SqlDataReader reader = getPersonCommand.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Unlike the next two columns, a NULL sPersonAdPath makes this cast throw.
                        sPersonAdPath     = (string)reader["sPersonAdPath"];
                        sPersonLogin      = reader["sPersonLogin"] == DBNull.Value ? null : reader["sPersonLogin"].ToString();
                        SamAccountName    = reader["SamAccountName"] == DBNull.Value ? null : reader["SamAccountName"].ToString();
                    }
                    else
                    {
                        throw new Exception("User " + PersonId.ToString() + " not found i DB.");
                    }
                }
            }

            string sLdapDomain = "";
            // The domain is the text before the first '/': "a.b/Users" gives "a.b"; with no '/' or
            // a leading one it stays empty and the server path is used unchanged.
            int i = sPersonAdPath.IndexOf('/');
            if (i > 0)
                sLdapDomain = sPersonAdPath.Substring(0, i);

            string[] aDomains = sLdapDomain.Split(new char[] { '.' });
            string sLdapServer = "";
            using (SqlCommand getLdapServerCommand 
                = new SqlCommand("SELECT ISNULL((SELECT TOP 1 sPropertyValue FROM tProperty WHERE sProperty='Authentication.LdapServer'), 'LDAP://')", connection, transaction))
            {
                sLdapServer = (string)getLdapServerCommand.ExecuteScalar();
            }

            StringBuilder ldapDomainBuilder = new StringBuilder();
            bool firstDomainElement = true;
            if (!string.IsNullOrEmpty(sLdapServer))
            {
                if (sLdapDomain.Length > 0)
                {
                    foreach (string domainComponent in aDomains)
                    {
                        if (!firstDomainElement) ldapDomainBuilder.Append(",DC=");
                        else ldapDomainBuilder.Append("DC=");
                        ldapDomainBuilder.Append(domainComponent);
                        firstDomainElement = false;
                    }

                    if (sLdapServer[sLdapServer.Length - 1] != '/') sLdapServer += "/";
                    sLdapServer += ldapDomainBuilder.ToString();
                }

                // the directory takes a bind without a password as an anonymous one
                if (string.IsNullOrEmpty(password))
                {
                    return false;
                }

                try
                {
                    // sPersonLogin is preferred as the bind name, with SamAccountName used when it
                    // is null; rejected credentials surface as exceptions, caught below.
                    using (DirectoryEntry directoryEntry = new DirectoryEntry(sLdapServer, sPersonLogin ?? SamAccountName, password))
                    {
                        using (DirectorySearcher searcher = new DirectorySearcher(directoryEntry))
                        {
                            if (String.IsNullOrEmpty(sPersonLogin))
                            {
                                // SamAccountName may carry a "DOMAIN\" prefix, which StripDomain
                                // removes before the value is escaped into the filter.
                                searcher.Filter = "(sAMAccountName=" + EscapeLdapFilterValue(StripDomain(SamAccountName)) + ")";
                            }
                            else
                            {
                                searcher.Filter = "(userPrincipalName=" + EscapeLdapFilterValue(sPersonLogin) + ")";
                            }
                            searcher.PropertiesToLoad.Add("cn");
                            // Only existence matters; cn is the single property loaded to keep the
                            // reply small.
                            return (searcher.FindOne() != null);
                        }
                    }
                }
                catch (COMException)
                {
                    // Toto je nutne kvuli zachyceni error stavu domain controlleru, jinak by 
                    // se stalo, ze v teto transakci selze dalsi a to uz se nerozjede
                }
                catch (Exception e) when (e.GetType().FullName == "Novell.Directory.Ldap.LdapException")
                {
                    // Mono's DirectoryServices raises the directory's refusal as Novell's LdapException, not as a COMException
                }

            }

            // Reached when the configured server is empty or the bind or search threw.
            return false;
        }

        /// <summary>
        /// Replaces the backslash, '*', '(', ')' and NUL characters with backslash-hex escapes for
        /// LDAP search filters: "a*b(c)" becomes "a\2ab\28c\29"; null is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return value;
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

        protected static string StripDomain(string LoginWDomain)
        {
            if (string.IsNullOrWhiteSpace(LoginWDomain))
                return LoginWDomain;
            int i = LoginWDomain.IndexOf('\\');
            if (i < 0)
                return LoginWDomain;
            else
                return LoginWDomain.Substring(i + 1);
        }
    }
}
