/*
 * Checks that licenses saved to device storage reload with their type, fields and keys, and that
 * replace, tag filtering, delete and clear behave as expected. The constructor points the
 * ESSENTIALS_DATA variable at a fresh temporary folder, and Dispose removes it, so each test
 * starts with empty storage. The shared collection disables parallel runs because that environment
 * variable is process-wide and ServerJobsTests uses the same storage.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FastAuthSDK.Models;
using FastAuthSDK.Storage;
using Xunit;

namespace Tests.Sdk
{
    /// <summary>Points the device storage stand-in at a fresh temporary folder for each test.</summary>
    [CollectionDefinition("device storage", DisableParallelization = true)]
    public class DeviceStorageCollection { }

    /// <summary>
    /// Joins the collection so no other test using device storage runs while ESSENTIALS_DATA points
    /// at this test's folder.
    /// </summary>
    [Collection("device storage")]
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// A GUID makes the folder unique; xUnit creates a new instance for each test, so each test
        /// gets its own folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "essentials-" + Guid.NewGuid());
        readonly SecureStorage storage = new SecureStorage();

        /// <summary>
        /// Set before any storage call, so that reads and writes land in this folder.
        /// </summary>
        public StorageTests() => Environment.SetEnvironmentVariable("ESSENTIALS_DATA", folder);

        /// <summary>
        /// Deletes recursively, removing everything the test wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Each call generates two RSA key pairs, so these fixtures are slow to build.
        /// </summary>
        static FastAuthLicense FastAuth(string serial, string tag = null) => new FastAuthLicense("Fast:Auth:Mobile:Asymmetric", serial)
        {
            tag = tag,
            ServerUrl = new Uri("https://server.example/"),
            ServerPublicKey = ChallengeParsingTests.NewKeyPair().Public,
            KeyPair = ChallengeParsingTests.NewKeyPair(),
            AccessToken = "token-" + serial,
        };

        static TOTPLicense Totp(string serial, string tag = null) => new TOTPLicense("TOTP:Mobile", serial) { tag = tag, Key = "JBSWY3DPEHPK3PXP", Issuer = "Bank" };

        [Fact]
        public async Task SavedLicensesComeBackWithTheirKeysAndFields()
        {
            var saved = FastAuth("FA-1");
            await storage.SaveLicenseAsync(saved);
            await storage.SaveLicenseAsync(Totp("TOTP-1"));

            var fastAuth = Assert.IsType<FastAuthLicense>(await storage.GetLicenseAsync("FA-1"));
            Assert.Equal(("Fast:Auth:Mobile:Asymmetric", "token-FA-1", new Uri("https://server.example/")), (fastAuth.LicenseType, fastAuth.AccessToken, fastAuth.ServerUrl));
            var data = new byte[] { 1, 2, 3 };
            // A signature from the reloaded license verifies with the saved public key, showing
            // the private key survived the round trip.
            Assert.True(FastAuthSDK.Utilities.BouncyCastleUtilities.Verify(saved.KeyPair.Public, data, fastAuth.SignAuthentication(data)));

            var totp = Assert.IsType<TOTPLicense>(await storage.GetLicenseAsync("TOTP-1"));
            Assert.Equal(("JBSWY3DPEHPK3PXP", "Bank"), (totp.Key, totp.Issuer));
            Assert.Equal(2, (await storage.GetLicensesAsync()).Count);
        }

        [Fact]
        public async Task ALicenseSavedWithoutServerKeyComesBack()
        {
            var saved = FastAuth("FA-1");
            // A null server key must round-trip as null.
            saved.ServerPublicKey = null;
            await storage.SaveLicenseAsync(saved);

            Assert.Null(Assert.IsType<FastAuthLicense>(await storage.GetLicenseAsync("FA-1")).ServerPublicKey);
        }

        [Fact]
        public async Task ReplaceOnlyWhenAsked()
        {
            await storage.SaveLicenseAsync(Totp("TOTP-1"));
            var second = Totp("TOTP-1");
            second.Issuer = "Other";

            // With replace off, saving an existing serial returns null and keeps the stored
            // license unchanged.
            Assert.Null(await storage.SaveLicenseAsync(second, false));
            Assert.Equal("Bank", ((TOTPLicense)await storage.GetLicenseAsync("TOTP-1")).Issuer);
            // The default replaces and returns the license passed in.
            Assert.Same(second, await storage.SaveLicenseAsync(second));
            Assert.Equal("Other", ((TOTPLicense)await storage.GetLicenseAsync("TOTP-1")).Issuer);
            // Replacing never adds a second entry for the same serial.
            Assert.Single(await storage.GetTOTPLicensesAsync());
        }

        [Fact]
        public async Task ListByTagDeleteAndClear()
        {
            await storage.SaveLicenseAsync(FastAuth("FA-1", "work"));
            await storage.SaveLicenseAsync(FastAuth("FA-2", "home"));
            await storage.SaveLicenseAsync(Totp("TOTP-1", "work"));

            // The tag filter returns the TOTP license ahead of the fast-auth one.
            Assert.Equal(new[] { "TOTP-1", "FA-1" }, (await storage.GetLicensesAsync(new[] { "work" })).Select(l => l.SerialNumber));
            Assert.Equal("FA-2", Assert.Single(await storage.GetFastAuthLicensesAsync(new[] { "home" })).SerialNumber);

            // Delete returns the license it removed; deleting an unknown license returns null.
            Assert.Equal("FA-2", (await storage.DeleteLicenseAsync("FA-2")).SerialNumber);
            Assert.Null(await storage.GetLicenseAsync("FA-2"));
            Assert.Null(await storage.DeleteLicenseAsync(Totp("TOTP-9")));

            await storage.SaveLicenseAsync(FastAuth("FA-3", "home"));
            // Clearing with a tag removes only licenses with that tag, leaving FA-3 tagged home.
            await storage.ClearAsync(new[] { "work" });
            Assert.Equal("FA-3", Assert.Single(await storage.GetLicensesAsync()).SerialNumber);

            // With no tags, Clear removes everything.
            await storage.ClearAsync();
            Assert.Empty(await storage.GetLicensesAsync());
        }
    }
}
