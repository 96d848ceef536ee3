/*
 * Loads a person's id and locale from the database by login, by id, by e-mail or by the system
 * flag, and for a login can check the password. A login constructor runs one query and checks the
 * password against the directory or the stored hash. It fills the object only when that check
 * passes, so a refused or unknown login leaves Id at 0. The static finders run their query and
 * hand the first row to Read, which builds the object through Load; they return null when no row
 * comes back.
 */
using System;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Mimerex.Global
{
    /// <summary>
    /// A person of the database (tPerson), found by login, by id or by e-mail.
    /// </summary>
    public class Person
    {
        /// <summary>
        /// Stays 0 until Load runs, which marks a person not found or a password refused.
        /// </summary>
        public int Id { get; private set; }

        public int? LocaleId { get; private set; }

        public Person(SqlConnection con)
        {
        }

        public Person(SqlConnection con, string login)
            : this(con, null, login, null, false)
        {
        }

        public Person(SqlConnection con, SqlTransaction transaction, string login, string password)
            : this(con, transaction, login, password, true)
        {
        }

        /// <summary>
        /// The directory path is used only for persons with sPersonAdGuid set. The four-argument
        /// password constructor passes none, so a directory person never signs in through it.
        /// </summary>
        public Person(SqlConnection con, SqlTransaction transaction, string login, string password, string ldapPath)
            : this(con, transaction, login, password, true, ldapPath)
        {
        }

        /// <summary>
        /// A person of the directory (sPersonAdGuid) signs in only when given the directory's path, which checks the password.
        /// </summary>
        private Person(SqlConnection con, SqlTransaction transaction, string login, string password, bool checkPassword, string ldapPath = null)
        {
            // ftPersonFromLogin resolves the login to person ids; only the first row read is used.
            using (SqlCommand command = new SqlCommand(@"
SELECT p.iPersonId, p.iPersonLocaleId, p.sPersonPswd, p.sPersonAdGuid
FROM dbo.ftPersonFromLogin(@login) PFL
JOIN tPerson p ON PFL.id = p.iPersonId", con, transaction))
            {
                // The login is lowercased, and a null login becomes empty, so the query never gets
                // a null parameter.
                command.Parameters.Add("@login", System.Data.SqlDbType.NVarChar, 255).Value = (login ?? string.Empty).ToLower();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A directory person is checked only against the directory, and a local
                        // person only against the stored hash; a null password fails the local
                        // check.
                        if (checkPassword && (reader["sPersonAdGuid"] != DBNull.Value
                            ? !AuthenticateWithDirectory(ldapPath, login, password)
                            : password == null || !Hash(password).Equals(reader["sPersonPswd"])))
                        {
                            return;
                        }
                        Load(reader);
                    }
                }
            }
        }

        /// <summary>
        /// The system person (tPerson.bPersonSystem), under which the application itself works.
        /// </summary>
        public static Person GetSystem(SqlConnection connection)
        {
            using (SqlCommand command = new SqlCommand(
                "SELECT TOP 1 iPersonId, iPersonLocaleId FROM tPerson WHERE bPersonSystem = 1 AND dPersonRemoved IS NULL ORDER BY iPersonId", connection))
            {
                // Unlike the other finders, this throws when there is no system person instead of
                // giving null. Removed persons are skipped, and of the rest only the lowest id is
                // taken.
                return Read(connection, command) ?? throw new InvalidOperationException("The database has no system person (tPerson.bPersonSystem = 1).");
            }
        }

        /// <summary>
        /// The person with the id, or null.
        /// </summary>
        public static Person GetPersonById(SqlConnection connection, SqlTransaction transaction, int personId)
        {
            // Removed persons are found here too, since the query does not filter on
            // dPersonRemoved.
            using (SqlCommand command = new SqlCommand("SELECT iPersonId, iPersonLocaleId FROM tPerson WHERE iPersonId = @id", connection, transaction))
            {
                command.Parameters.AddWithValue("@id", personId);
                return Read(connection, command);
            }
        }

        /// <summary>
        /// The person (not removed) whose e-mail or second e-mail is the address, or null.
        /// </summary>
        public static Person getPersonByEmail(SqlConnection connection, SqlTransaction transaction, string email)
        {
            using (SqlCommand command = new SqlCommand(@"
SELECT TOP 1 iPersonId, iPersonLocaleId FROM tPerson
WHERE dPersonRemoved IS NULL AND (LOWER(sPersonEmail) = @email OR LOWER(Email2) = @email)
ORDER BY iPersonId", connection, transaction))
            {
                // The address is trimmed and lowercased here, and the query lowers the stored
                // columns, so the match ignores case.
                command.Parameters.Add("@email", System.Data.SqlDbType.NVarChar, 255).Value = (email ?? string.Empty).Trim().ToLower();
                return Read(connection, command);
            }
        }

        /// <summary>
        /// Whether the person may use an SLA in the section (vSlaAccess).
        /// </summary>
        public static bool HasSlaInSection(int personId, int sectionId, SqlConnection connection, SqlTransaction transaction)
        {
            using (SqlCommand command = new SqlCommand(
                "SELECT COUNT(*) FROM vSlaAccess WHERE liSlaAccessPersonId = @personId AND liSlaAccessHdSectionId = @sectionId", connection, transaction))
            {
                command.Parameters.Add("@personId", System.Data.SqlDbType.Int).Value = personId;
                command.Parameters.Add("@sectionId", System.Data.SqlDbType.Int).Value = sectionId;
                // COUNT(*) comes back as an int, so a single access row is enough to give true.
                return (int)command.ExecuteScalar() > 0;
            }
        }

        /// <summary>
        /// The id of the (not removed) person with the name and the e-mail address (sPersonEmail or Email2, in any case); 0 when there is none.
        /// </summary>
        public static int FindPersonId(SqlConnection connection, SqlTransaction transaction, string name, string email)
        {
            using (SqlCommand command = new SqlCommand(@"
SELECT TOP 1 iPersonId FROM tPerson
WHERE dPersonRemoved IS NULL AND sPerson = @name AND (LOWER(sPersonEmail) = LOWER(@email) OR LOWER(Email2) = LOWER(@email))
ORDER BY iPersonId", connection, transaction))
            {
                command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = name ?? string.Empty;
                command.Parameters.Add("@email", System.Data.SqlDbType.NVarChar, 255).Value = email ?? string.Empty;
                // With no matching row, ExecuteScalar gives null, which the as int? cast turns
                // into 0.
                return command.ExecuteScalar() as int? ?? 0;
            }
        }

        /// <summary>
        /// The person of the command's first row, or null.
        /// </summary>
        private static Person Read(SqlConnection connection, SqlCommand command)
        {
            using (SqlDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                {
                    return null;
                }
                Person person = new Person(connection);
                person.Load(reader);
                return person;
            }
        }

        private void Load(SqlDataReader reader)
        {
            Id = (int)reader["iPersonId"];
            // A NULL locale arrives as DBNull, which the as cast turns into null.
            LocaleId = reader["iPersonLocaleId"] as int?;
        }

        private static bool AuthenticateWithDirectory(string ldapPath, string login, string password)
        {
            // No path or an empty password gives false without contacting the directory.
            if (ldapPath == null || string.IsNullOrEmpty(password))
            {
                return false;
            }
            // Only the two directory exception types count as a refusal; any other exception
            // reaches the caller.
            try
            {
                // Binding with the login and password and reading the base entry itself makes the
                // directory check the credentials; any entry found counts as success.
                using (var entry = new DirectoryEntry(ldapPath, login, password))
                using (var searcher = new DirectorySearcher(entry, "(objectClass=*)") { SearchScope = SearchScope.Base })
                {
                    return searcher.FindOne() != null;
                }
            }
            catch (Exception e) when (e is COMException || e.GetType().FullName == "Novell.Directory.Ldap.LdapException")
            {
                // the directory refused the name or the password (Mono raises Novell's LdapException)
                return false;
            }
        }

        private static string Hash(string password)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // The password's code page 1250 bytes are hashed with SHA-1 and written as 40
                // uppercase hex characters without dashes. Equals with the stored object compares
                // ordinally, so the stored hash must also be uppercase.
                return BitConverter.ToString(sha.ComputeHash(Encoding.GetEncoding(1250).GetBytes(password))).Replace("-", "");
            }
        }
    }
}
