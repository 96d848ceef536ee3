/*
 * Runs web service calls that sign in with Azure AD bearer tokens. The AzureAdSignIn fixture
 * replaces the secret-key setting in the site's web.config with AAD client, tenant and a JWK of
 * its own RSA public key, and turns permission checks on. It then polls until the restarted
 * service reports the new options, and Dispose undoes both changes. The tests build RS256 JWTs
 * with the fixture's private key and check that a valid token runs as the matching person while
 * every bad token faults.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// Turns Azure AD sign-in on in the site's web.config (AAD settings with a key of its own in place of the secret key) and
    /// back off afterwards; the service restarts on each change. Permission checks are on meanwhile, so a call runs as its caller.
    /// </summary>
    public class AzureAdSignIn : IDisposable
    {
        public const string ClientId = "6f1c2a4e-0d3b-4c55-9a7e-2b8e1f0c7d93";
        public const string TenantId = "3e9a7b1d-5c2f-4e88-b6a0-8d4c1e2f9a17";
        private const string SecretKeySetting = "<add key=\"SecretKeyAuth.Key\" value=\"local-secret-key\" />";

        private readonly string webConfig = Path.Combine(TestDatabase.Root, "Mimerex.Helpdesk", "site", "web.config");
        private readonly string original;

        /// <summary>
        /// A fresh 2048-bit key for each fixture. Its public part goes into web.config and its
        /// private part signs the tokens.
        /// </summary>
        public RSA Key { get; } = new RSACryptoServiceProvider(2048);

        public AzureAdSignIn()
        {
            RSAParameters key = Key.ExportParameters(false);
            // The JWK carries only the exponent and modulus, both base64url encoded.
            string jwk = "{\"kty\":\"RSA\",\"e\":\"" + Base64Url(key.Exponent) + "\",\"n\":\"" + Base64Url(key.Modulus) + "\"}";
            // The original text is kept so Dispose can write it back unchanged.
            original = File.ReadAllText(webConfig);
            // Fails at once if the exact setting is missing, because Replace would otherwise leave
            // the file unchanged and AAD off.
            Assert.Contains(SecretKeySetting, original);
            ServiceDatabase.Scalar("INSERT INTO tProperty (sProperty, iPropertyValue) VALUES ('SD_WebService_EnablePermissionCheck', 1)");
            File.WriteAllText(webConfig, original.Replace(SecretKeySetting, $"<add key=\"AAD.ClientId\" value=\"{ClientId}\" />"
                + $"<add key=\"AAD.TenantId\" value=\"{TenantId}\" /><add key=\"AAD.SigningKey\" value='{jwk}' />"));
            // The reported value is the element text concatenated, so with AAD on it equals the
            // client id followed by the tenant id.
            WaitForOptions(ClientId + TenantId);
        }

        public void Dispose()
        {
            File.WriteAllText(webConfig, original);
            ServiceDatabase.Scalar("DELETE FROM tProperty WHERE sProperty = 'SD_WebService_EnablePermissionCheck'");
            // An empty value means AAD is off again.
            WaitForOptions("");
        }

        public static string Base64Url(byte[] data)
        {
            // Base64url as JWTs use it: padding dropped, '+' becomes '-' and '/' becomes '_'; for
            // example "ab+/==" becomes "ab-_".
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static void WaitForOptions(string options)
        {
            // Up to 120 tries one second apart. If the value never matches, the method just
            // returns and the tests fail later on.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    // A null key calls without credentials; "?." copes with a call that returns no
                    // element.
                    if (Service.CallWithKey(null, "GetAzureApplicationOptions")?.Value == options)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    // the service is restarting
                }
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// IClassFixture shares one AzureAdSignIn across all tests in this class, so web.config is
    /// changed once and restored after the last test.
    /// </summary>
    public class AzureAdSignInTests : IClassFixture<AzureAdSignIn>
    {
        private readonly AzureAdSignIn aad;

        public AzureAdSignInTests(AzureAdSignIn aad)
        {
            this.aad = aad;
        }

        /// <summary>
        /// An Azure AD access token (v2.0) signed with RS256.
        /// </summary>
        private static string Token(RSA key, string userName, DateTime expires, string tenantId = AzureAdSignIn.TenantId, string audience = AzureAdSignIn.ClientId)
        {
            // Seconds since the Unix epoch, so the expires argument must be in UTC.
            long exp = (long)(expires - new DateTime(1970, 1, 1)).TotalSeconds;
            string header = AzureAdSignIn.Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
            // nbf is two hours before exp. The issuer is built from the tenant, so a foreign
            // tenant changes the issuer as well.
            string payload = AzureAdSignIn.Base64Url(Encoding.UTF8.GetBytes($"{{\"aud\":\"{audience}\",\"iss\":\"https://login.microsoftonline.com/{tenantId}/v2.0\","
                + $"\"preferred_username\":\"{userName}\",\"nbf\":{exp - 7200},\"exp\":{exp}}}"));
            // SHA-256 with PKCS#1 v1.5 padding over the ASCII "header.payload" text, which is what
            // RS256 means.
            byte[] signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return header + "." + payload + "." + AzureAdSignIn.Base64Url(signature);
        }

        private static string AddPerson(string login)
        {
            // The login also serves as the display name, and the token's preferred_username is
            // matched against it.
            ServiceDatabase.Scalar("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES (@p0, @p0)", login);
            return login;
        }

        [Fact]
        public void ACallWithAValidTokenRunsAsTheTokensPerson()
        {
            string name = Guid.NewGuid().ToString("N");
            string manager = AddPerson("manager." + name + "@mimerex.test");
            string plain = AddPerson("plain." + name + "@mimerex.test");
            // Creates a group with RoleBehaviorId 4 and makes only the manager a member; the plain
            // person stays outside it.
            ServiceDatabase.Scalar(@"INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@p0, 4);
INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) SELECT r.iRoleId, p.iPersonId FROM tRole r, tPerson p WHERE r.sRole = @p0 AND p.sPersonLogin = @p1",
                "Managers " + name, manager);
            DateTime expires = DateTime.UtcNow.AddHours(1);

            var options = Service.CallWithToken(null, "GetAzureApplicationOptions");
            Assert.Equal(new[] { AzureAdSignIn.ClientId, AzureAdSignIn.TenantId }, options.Elements().Select(e => e.Value));
            // The login is upper-cased in the token and must still resolve to the manager, so the
            // lookup is expected to ignore case.
            Assert.Contains("Managers " + name, Service.CallWithToken(Token(aad.Key, manager.ToUpper(), expires), "GetGroupList").Value);
            var fault = Assert.Throws<SoapFault>(() => Service.CallWithToken(Token(aad.Key, plain, expires), "GetGroupList"));
            Assert.Contains("User does not have permission to get person group list.", fault.Message);
        }

        [Fact]
        public void AMissingForgedExpiredOrForeignTokenOrAnUnknownUserIsRefused()
        {
            string person = AddPerson("person." + Guid.NewGuid().ToString("N") + "@mimerex.test");
            DateTime expires = DateTime.UtcNow.AddHours(1);
            using (RSA otherKey = new RSACryptoServiceProvider(2048))
            {
                // No token, wrong signing key, expired ten minutes ago, foreign tenant, foreign
                // audience, and a login with no person: each must raise the same fault.
                foreach (string token in new[]
                {
                    null,
                    Token(otherKey, person, expires),
                    Token(aad.Key, person, DateTime.UtcNow.AddMinutes(-10)),
                    Token(aad.Key, person, expires, tenantId: Guid.NewGuid().ToString()),
                    Token(aad.Key, person, expires, audience: Guid.NewGuid().ToString()),
                    Token(aad.Key, "nobody@mimerex.test", expires)
                })
                {
                    var fault = Assert.Throws<SoapFault>(() => Service.CallWithToken(token, "GetGroupList"));
                    Assert.Contains("Mimerex.Helpdesk.Exceptions.InvalidAadTokenException: Unauthorized access", fault.Message);
                }
            }
        }
    }
}
