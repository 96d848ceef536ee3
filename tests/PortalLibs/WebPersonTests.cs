/*
 * Tests WebPerson sign-in against tPerson rows added by AddPerson. AuthorizeUser handles logins
 * with or without a domain, AuthorizeApp and CheckPassword compare stored SHA-1 hashes, and
 * password expiry combines PersonPasswordHistory with the PasswordMaximumAgeDays property. The
 * tests also cover the constructors and keeping the current user in the ASP.NET session. Rows are
 * never deleted, so every test uses its own logins.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Mimerex.PortalLibs;
using Xunit;

namespace Mimerex.Tests.PortalLibs
{
    [Collection(TestDatabaseCollection.Name)]
    public class WebPersonTests
    {
        private readonly TestDatabase db;

        public WebPersonTests(TestDatabase db)
        {
            this.db = db;
        }

        private int AddPerson(string login, string password = null, bool app = false, bool disabled = false, bool guest = false, Guid? adGuid = null)
        {
            return Convert.ToInt32(db.Scalar(@"INSERT INTO tPerson (sPerson, sPersonLogin, sPersonPswd, App, bPersonAccountDisabled, bPersonGuest, sPersonAdGuid)
VALUES (@p0, @p0, @p1, @p2, @p3, @p4, @p5); SELECT SCOPE_IDENTITY()",
                login, password == null ? null : WebPerson.CalculateSha1(password), app, disabled, guest, adGuid));
        }

        [Fact]
        public void AuthorizeUserFindsThePersonWithOrWithoutTheDomain()
        {
            Guid adGuid = Guid.NewGuid();
            int id = AddPerson(@"MIMEREX\jnovak", adGuid: adGuid);
            using (SqlConnection con = db.Open())
            {
                // The stored login is compared ignoring case; adUser is true for this row, which
                // has an sPersonAdGuid.
                Assert.Equal(id, WebPerson.AuthorizeUser(con, null, @"Mimerex\JNovak", out bool adUser));
                Assert.True(adUser);
                // A bare name without a domain finds the same row.
                Assert.Equal(id, WebPerson.AuthorizeUser(con, null, "jnovak", out adUser));
                Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeUser(con, null, "nobody", out adUser));
                Assert.False(adUser);
            }
        }

        [Fact]
        public void AuthorizeUserRefusesDisabledGuestAppAndDuplicateLogins()
        {
            AddPerson("disabled.user", disabled: true);
            AddPerson("guest.user", guest: true);
            AddPerson("app.user", password: "x", app: true);
            // Both twins reduce to the bare name "twin", so that lookup matches two people and is
            // refused along with the disabled, guest and app accounts.
            AddPerson(@"ONE\twin");
            AddPerson(@"TWO\twin");
            using (SqlConnection con = db.Open())
            {
                foreach (string login in new[] { "disabled.user", "guest.user", "app.user", "twin" })
                {
                    Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeUser(con, null, login, out bool adUser));
                }
            }
        }

        [Fact]
        public void AuthorizeAppChecksThePasswordInsideAnOpenTransaction()
        {
            // The non-ASCII letters in the password also test the byte encoding used for hashing.
            int id = AddPerson("service.app", password: "Heslo-řž", app: true);
            AddPerson("plain.user", password: "Heslo-řž");
            using (SqlConnection con = db.Open())
            using (SqlTransaction trans = con.BeginTransaction())
            {
                // The login is matched ignoring case but the password case-sensitively; the person
                // without the App flag is refused even with the right password.
                Assert.Equal(id, WebPerson.AuthorizeApp(con, trans, "Service.App", "Heslo-řž"));
                Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeApp(con, trans, "service.app", "heslo-řž"));
                Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeApp(con, trans, "plain.user", "Heslo-řž"));
            }
        }

        [Fact]
        public void CheckPasswordComparesTheSha1OfCodePage1250()
        {
            // The first value is the known SHA-1 of "abc" as upper-case hex; the second fixes how
            // ř and ž are turned into bytes before hashing.
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", WebPerson.CalculateSha1("abc"));
            Assert.Equal("F17ACD161C3A2D7AC80EEE414128C0C8A05994FC", WebPerson.CalculateSha1("Heslo-řž"));
            int local = AddPerson("local.user", password: "abc");
            int adUser = AddPerson("ad.user", password: "abc", adGuid: Guid.NewGuid());
            using (SqlConnection con = db.Open())
            {
                Assert.True(WebPerson.CheckPassword(local, "abc", con, null));
                Assert.False(WebPerson.CheckPassword(local, "abd", con, null));
                Assert.False(WebPerson.CheckPassword(local, null, con, null));
                // A person with a directory GUID is refused even though the stored hash matches.
                Assert.False(WebPerson.CheckPassword(adUser, "abc", con, null));
            }
        }

        [Fact]
        public void PasswordExpiresAfterTheMaximumAge()
        {
            int old = AddPerson("old.app", password: "pw", app: true);
            int fresh = AddPerson("fresh.app", password: "pw", app: true);
            // The latest change is 40 days ago for old and 5 days ago for fresh, so with a 30-day
            // maximum only old is past it.
            db.Scalar("INSERT INTO PersonPasswordHistory (PersonId, SinceDate) VALUES (@p0, @p1), (@p0, @p2), (@p3, @p4)",
                old, DateTime.UtcNow.AddDays(-100), DateTime.UtcNow.AddDays(-40), fresh, DateTime.UtcNow.AddDays(-5));
            using (SqlConnection con = db.Open())
            {
                // Without the PasswordMaximumAgeDays property, no password expires.
                Assert.False(WebPerson.IsPasswordExpired(old, con, null));
                db.Scalar("INSERT INTO tProperty (sProperty, iPropertyValue) VALUES ('PasswordMaximumAgeDays', 30)");
                try
                {
                    Assert.True(WebPerson.IsPasswordExpired(old, con, null));
                    Assert.False(WebPerson.IsPasswordExpired(fresh, con, null));
                    // An expired password makes AuthorizeApp refuse even the correct password.
                    Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeApp(con, null, "old.app", "pw"));
                    Assert.Equal(fresh, WebPerson.AuthorizeApp(con, null, "fresh.app", "pw"));
                }
                finally
                {
                    db.Scalar("DELETE FROM tProperty WHERE sProperty = 'PasswordMaximumAgeDays'");
                }
            }
        }

        [Fact]
        public void ConstructorsFindThePersonByLoginAndPassword()
        {
            int id = AddPerson("ctor.user", password: "secret");
            using (SqlConnection con = db.Open())
            {
                Assert.Equal(id, new WebPerson(con, "CTOR.user").Id);
                Assert.Equal(id, new WebPerson(con, null, "ctor.user", "secret").Id);
                Assert.Equal(0, new WebPerson(con, null, "ctor.user", "wrong", "LDAP://").Id);
                Assert.Equal(0, new WebPerson(con).Id);
            }
        }

        [Fact]
        public void CurrentUserIsKeptInTheSession()
        {
            // A hand-built HttpContext with an in-process session becomes HttpContext.Current,
            // because CurrentUser is read from and written to that session.
            var context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            int id = AddPerson("session.user");
            using (SqlConnection con = db.Open())
            {
                var user = new WebPerson(con, "session.user");
                WebPerson.CurrentUser = user;
                Assert.Same(user, WebPerson.CurrentUser);
                // Setting CurrentUser also stores the person's id under LoginPersonId; setting it
                // to null clears both that key and CurrentUser.
                Assert.Equal(id, context.Session["LoginPersonId"]);
                WebPerson.CurrentUser = null;
                Assert.Null(context.Session["CurrentUser"]);
                Assert.Null(context.Session["LoginPersonId"]);
            }
        }
    }
}
