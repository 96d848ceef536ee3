/*
 * Checks that the activation key stored in tProperty enables no module. With the database as
 * loaded, every known module id and any id outside the enum are refused. A stored value that is
 * not a key makes LoadKey throw, and the module stays refused after that.
 */
using System;
using System.Data.SqlClient;
using Mimerex.ActivationKey;
using Mimerex.Global;
using Xunit;

namespace Mimerex.Tests.ActivationKey
{
    [Collection(TestDatabaseCollection.Name)]
    public class ActivationKeyTests
    {
        private readonly TestDatabase db;

        public ActivationKeyTests(TestDatabase db)
        {
            this.db = db;
        }

        [Fact]
        public void WithTheShippedDatabaseNoModuleIsValid()
        {
            var key = new Mimerex.ActivationKey.ActivationKey();
            using (SqlConnection con = db.Open())
            {
                key.LoadKey(con, null);
            }
            // Every ModuleInfo.ModuleId value is checked, so a module added to the enum is covered
            // without changing this loop.
            foreach (int moduleId in Enum.GetValues(typeof(ModuleInfo.ModuleId)))
            {
                Assert.False(key.CheckModuleValidity(moduleId));
            }
            // 99 and -1 are not enum members; they show that unknown ids return false instead of
            // throwing.
            Assert.False(key.CheckModuleValidity(99));
            Assert.False(key.CheckModuleValidity(-1));
        }

        [Fact]
        public void AStoredValueThatIsNotAKeyIsRefused()
        {
            foreach (string stored in new[] { "not a key", "[{\"moduleId\":2290}]" })
            {
                using (SqlConnection con = db.Open())
                using (SqlTransaction trans = con.BeginTransaction())
                {
                    using (var insert = new SqlCommand("INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('ActivationKey', @value)", con, trans))
                    {
                        insert.Parameters.AddWithValue("@value", stored);
                        insert.ExecuteNonQuery();
                    }
                    var key = new Mimerex.ActivationKey.ActivationKey();
                    // The key is loaded on the same transaction so it sees the uncommitted row;
                    // the next assertion shows a failed load leaves nothing enabled.
                    Assert.Throws<ActivationKeyException>(() => key.LoadKey(con, trans));
                    Assert.False(key.CheckModuleValidity(2290));
                    // The rollback removes the row, so the next stored value and later tests start
                    // without an ActivationKey property.
                    trans.Rollback();
                }
            }
        }
    }
}
