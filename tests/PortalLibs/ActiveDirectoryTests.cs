/*
 * Signs a person in against an LDAP server whose port comes from MIMEREX_LDAP_PORT (default 3890),
 * first through AuthenticateWithAD by person id, then through the WebPerson constructor given a
 * directory path. The server address is stored as the Authentication.LdapServer property for the
 * duration of the test. Only the exact password passes; a change of letter case or an empty
 * password fails.
 */
using System;
using System.Data.SqlClient;
using Mimerex.PortalLibs;
using Xunit;

namespace Mimerex.Tests.PortalLibs
{
    /// <summary>
    /// WebPerson.AuthenticateWithAD against the directory that start.sh runs (slapd with ldap/directory.ldif).
    /// </summary>
    [Collection(TestDatabaseCollection.Name)]
    public class ActiveDirectoryTests
    {
        private readonly TestDatabase db;

        public ActiveDirectoryTests(TestDatabase db)
        {
            this.db = db;
        }

        [Fact]
        public void AuthenticateWithADAcceptsOnlyTheRightPassword()
        {
            string server = "LDAP://127.0.0.1:" + (Environment.GetEnvironmentVariable("MIMEREX_LDAP_PORT") ?? "3890");
            // The property is inserted before the try, so the finally block removes it even when
            // an assertion fails and later tests see no LDAP server.
            db.Scalar("INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('Authentication.LdapServer', @p0)", server);
            try
            {
                // The login is the entry's distinguished name and the AD GUID is new on each run;
                // SCOPE_IDENTITY returns the inserted person's id.
                int id = Convert.ToInt32(db.Scalar(@"INSERT INTO tPerson (sPerson, sPersonLogin, sPersonAdPath, sPersonAdGuid)
VALUES ('AD User', 'cn=ad.user,cn=Users,dc=mimerex,dc=test', 'mimerex.test/Users/ad.user', @p0); SELECT SCOPE_IDENTITY()", Guid.NewGuid()));
                using (SqlConnection con = db.Open())
                {
                    Assert.True(WebPerson.AuthenticateWithAD(id, "Secret-123", con, null));
                    Assert.False(WebPerson.AuthenticateWithAD(id, "secret-123", con, null));
                    Assert.False(WebPerson.AuthenticateWithAD(id, "", con, null));

                    // signing in with the directory's path: the directory checks the password
                    string login = "cn=ad.user,cn=Users,dc=mimerex,dc=test", path = server + "/dc=mimerex,dc=test";
                    // Id 0 means nobody was signed in, so a non-zero Id proves the directory
                    // accepted the password.
                    Assert.NotEqual(0, new WebPerson(con, null, login, "Secret-123", path).Id);
                    Assert.Equal(0, new WebPerson(con, null, login, "secret-123", path).Id);
                }
            }
            finally
            {
                db.Scalar("DELETE FROM tProperty WHERE sProperty = 'Authentication.LdapServer'");
            }
        }
    }
}
