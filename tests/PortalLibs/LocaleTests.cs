/*
 * Checks how Locale picks a language. LocaleWithFallback looks for GlobalResource resource files
 * in a folder and otherwise uses its fallback map. DatabaseLocale returns the DefaultLanguageId
 * property, or 1033 when that property is absent.
 */
using System.IO;
using Mimerex.PortalLibs;
using Xunit;

namespace Mimerex.Tests.PortalLibs
{
    [Collection(TestDatabaseCollection.Name)]
    public class LocaleTests
    {
        private readonly TestDatabase db;

        public LocaleTests(TestDatabase db)
        {
            this.db = db;
        }

        [Fact]
        public void LocaleWithFallbackUsesTheResourceFilesOrTheFallbackMap()
        {
            // A new random temp folder holds only the files written here, so nothing else can
            // change the result; the files are empty because only their presence matters to these
            // assertions.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "GlobalResource.resx"), "");
            File.WriteAllText(Path.Combine(folder, "GlobalResource.cs.resx"), "");
            Assert.Equal(1033, Locale.LocaleWithFallback(folder, 1033));
            Assert.Equal(1029, Locale.LocaleWithFallback(folder, 1029));
            // 1051 has no file of its own but resolves to 1029, which has one; 1031 resolves to
            // neither and yields 127.
            Assert.Equal(1029, Locale.LocaleWithFallback(folder, 1051));
            Assert.Equal(127, Locale.LocaleWithFallback(folder, 1031));
            File.Delete(Path.Combine(folder, "GlobalResource.resx"));
            // Once the neutral GlobalResource.resx is deleted, 2057 also ends up at 127.
            Assert.Equal(127, Locale.LocaleWithFallback(folder, 2057));
        }

        [Fact]
        public void DatabaseLocaleIsTheDefaultLanguageElseTheDatabaseLocale()
        {
            Assert.Equal(1033, Locale.DatabaseLocale(TestDatabase.ConnectionString));
            db.Scalar("INSERT INTO tProperty (sProperty, iPropertyValue) VALUES ('DefaultLanguageId', 1029)");
            try
            {
                Assert.Equal(1029, Locale.DatabaseLocale(TestDatabase.ConnectionString));
            }
            finally
            {
                db.Scalar("DELETE FROM tProperty WHERE sProperty = 'DefaultLanguageId'");
            }
        }
    }
}
