/*
 * Tests SettingsStore saving secrets only in protected form and moving the direct origin address
 * to ServiceUrl on load. Also tests Endpoint URL rules and that DeviceIdentity stays stable per
 * folder.
 */
using System.IO;
using Xunit;

namespace GarroNo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsAreSavedProtectedAndOldAddressMovesOnLoad()
        {
            using (var folder = new TestFolder())
            {
                var store = new SettingsStore(folder.Path);
                store.Save(new Settings { ServiceUrl = ServerTrust.DirectOriginUrl, ApiKeyProtected = SettingsStore.Protect("secret-key"), RememberCard = true, CardProtected = SettingsStore.Protect("CARD-1") });
                // Only the protected form reaches the file, never the raw key.
                Assert.DoesNotContain("secret-key", File.ReadAllText(folder["settings.json"]));

                Settings loaded = store.Load();
                // A saved DirectOriginUrl loads as ServiceUrl, and a second store instance reading
                // the same folder sees the same value.
                Assert.Equal(ServerTrust.ServiceUrl, loaded.ServiceUrl);
                Assert.Equal("secret-key", SettingsStore.Unprotect(loaded.ApiKeyProtected));
                Assert.Equal("CARD-1", SettingsStore.Unprotect(loaded.CardProtected));
                Assert.True(loaded.RememberCard);
                Assert.Equal(ServerTrust.ServiceUrl, new SettingsStore(folder.Path).Load().ServiceUrl);

                // Well-formed base64 that Protect did not produce fails with error.decrypt.
                Assert.Equal("error.decrypt", Assert.Throws<LauncherException>(() => SettingsStore.Unprotect("bm90IHByb3RlY3RlZA==")).ResourceKey);
                File.WriteAllText(folder["settings.json"], "[1]");
                // A JSON array instead of an object fails with error.configRead.
                Assert.Equal("error.configRead", Assert.Throws<LauncherException>(() => store.Load()).ResourceKey);
            }
        }

        [Theory]
        [InlineData("https://licence.test", "https://licence.test/api/verify")]
        [InlineData(" https://licence.test/api/ ", "https://licence.test/api/verify")]
        [InlineData("https://licence.test/base/api/verify", "https://licence.test/base/api/verify")]
        [InlineData("http://127.0.0.1:8080", "http://127.0.0.1:8080/api/verify")]
        [InlineData("http://licence.test", "error.https")]
        [InlineData("ftp://licence.test", "error.url")]
        [InlineData("licence.test", "error.url")]
        [InlineData("https://user@licence.test", "error.urlParts")]
        [InlineData("https://licence.test/?a=1", "error.urlParts")]
        [InlineData("https://licence.test/#top", "error.urlParts")]
        public void EndpointRules(string input, string expected)
        {
            // expected is either the URL or the error's resource key, so one body covers both
            // kinds of case.
            try
            {
                Assert.Equal(expected, Endpoint.Verify(input).AbsoluteUri);
                // The health address is the verify address with health in place of verify.
                Assert.Equal(expected.Replace("/api/verify", "/api/health"), Endpoint.Health(input).AbsoluteUri);
            }
            catch (LauncherException error)
            {
                Assert.Equal(expected, error.ResourceKey);
            }
        }

        [Fact]
        public void DeviceIdentityStaysTheSameForOneFolder()
        {
            using (var folder = new TestFolder())
            {
                string first = DeviceIdentity.Get(folder.Path);
                // An LH- prefix followed by 64 uppercase hex digits.
                Assert.Matches("^LH-[0-9A-F]{64}$", first);
                Assert.Equal(first, DeviceIdentity.Get(folder.Path));
            }
        }
    }
}
