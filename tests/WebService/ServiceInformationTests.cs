/*
 * Checks the service's informational methods, and checks that it refuses calls with a wrong key or
 * with a database of another version. Each check is one SOAP call.
 */
using System;
using Xunit;

namespace Mimerex.Tests.WebService
{
    public class ServiceInformationTests
    {
        [Fact]
        public void GetWebServiceVersionAnswersTheAssemblyVersion()
        {
            Assert.Equal("11.0.0.0", Service.Text("GetWebServiceVersion"));
        }

        [Fact]
        public void GetServiceDeskPortalUrlIsTheWebAppUrlSetting()
        {
            // The setting row exists only for this test and is removed in the finally block, so
            // other tests see no WebAppUrl.
            ServiceDatabase.Scalar("INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('WebAppUrl', 'http://portal.example/sd')");
            try
            {
                Assert.Equal("http://portal.example/sd", Service.Text("GetServiceDeskPortalUrl"));
            }
            finally
            {
                ServiceDatabase.Scalar("DELETE FROM tProperty WHERE sProperty = 'WebAppUrl'");
            }
        }

        [Fact]
        public void IsConnectedToDbComparesServerAndDatabaseNames()
        {
            // Only the call where both the server name and the database name match answers true;
            // changing either one alone gives false.
            Assert.Equal("true", Service.Text("IsConnectedToDb", ("serverName", "MIMEREX-SQL"), ("dbName", "mimerex")));
            Assert.Equal("false", Service.Text("IsConnectedToDb", ("serverName", "MIMEREX-SQL"), ("dbName", "other")));
            Assert.Equal("false", Service.Text("IsConnectedToDb", ("serverName", "OTHER"), ("dbName", "mimerex")));
        }

        [Fact]
        public void IsActivatedIsFalseWithoutAKey()
        {
            // Neither module id has a key, so both report false.
            Assert.Equal("false", Service.Text("IsActivated", ("moduleId", 2290)));
            Assert.Equal("false", Service.Text("IsActivated", ("moduleId", 99)));
        }

        [Fact]
        public void GetAzureApplicationOptionsIsEmptyWhileAadIsNotConfigured()
        {
            var options = Service.Call("GetAzureApplicationOptions");
            Assert.True(string.IsNullOrEmpty(options.Value));
        }

        [Fact]
        public void ACallWithAWrongOrMissingSecretKeyIsRefused()
        {
            foreach (string key in new[] { "wrong-key", null })
            {
                // A null key makes Send omit the header entirely, so one loop covers both a wrong
                // key and an absent one.
                var fault = Assert.Throws<SoapFault>(() => Service.CallWithKey(key, "IsConnectedToDb", ("serverName", "MIMEREX-SQL"), ("dbName", "mimerex")));
                Assert.Contains("invalid secret authentication key", fault.Message);
            }
        }

        [Fact]
        public void ADatabaseOfAnotherVersionIsRefused()
        {
            // Every tDb row gets a version the service refuses. The finally block puts the version
            // back so later tests are not refused.
            ServiceDatabase.Scalar("UPDATE tDb SET sDbVersion = '10.1'");
            try
            {
                var fault = Assert.Throws<SoapFault>(() => Service.Call("IsConnectedToDb", ("serverName", "MIMEREX-SQL"), ("dbName", "mimerex")));
                Assert.Contains("needs version 11.0", fault.Message);
            }
            finally
            {
                ServiceDatabase.Scalar("UPDATE tDb SET sDbVersion = '11.0'");
            }
        }
    }
}
