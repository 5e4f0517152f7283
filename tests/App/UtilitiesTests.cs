/*
 * Tests the app's Utilities and Settings helpers: RSA key pairs, signing and certificate requests,
 * conversion of licences between the SDK models and the app models, copying app licences into the
 * SDK's storage, and the bookkeeping of FCM tokens across licences. Each test inherits a fresh
 * storage folder from AppStorageTest and shares the device storage collection. SdkFastAuth builds
 * SDK Fast:Auth licences with new key pairs and serial-based tokens, which the tests then expect
 * to find after conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using FastAuthSDK;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using PriviLia.Helpers;
using Tests.Sdk;
using Xunit;
using Models = PriviLia.Models;
using SdkModels = FastAuthSDK.Models;

namespace Tests.App
{
    [Collection("device storage")]
    public class UtilitiesTests : AppStorageTest
    {
        /// <summary>
        /// The message signed and verified throughout; a different message ("session-2") must fail
        /// verification.
        /// </summary>
        static readonly byte[] Data = Encoding.UTF8.GetBytes("session-1");

        /// <summary>
        /// Every call makes three new key pairs, so no two licences share keys. The tokens embed
        /// the serial: "FA-1" gives AccessToken "token-FA-1" and FcmToken "fcm-FA-1".
        /// </summary>
        static SdkModels.FastAuthLicense SdkFastAuth(string serial) => new SdkModels.FastAuthLicense("Fast:Auth:Mobile:Asymmetric", serial)
        {
            ServerUrl = new Uri("https://server.example/"),
            ServerPublicKey = ChallengeParsingTests.NewKeyPair().Public,
            KeyPair = ChallengeParsingTests.NewKeyPair(),
            TSKeyPair = ChallengeParsingTests.NewKeyPair(),
            AccessToken = "token-" + serial,
            FcmSenderId = "sender",
            FcmToken = "fcm-" + serial,
        };

        [Fact]
        public void KeyPairsSignaturesAndCsr()
        {
            // The two GetKeyPair calls must give different public keys, and the pair must be
            // 2048-bit RSA.
            Utilities.GenerateKeyPair();
            var pair = Utilities.GetKeyPair();
            var other = Utilities.GetKeyPair();
            Assert.Equal(2048, ((RsaKeyParameters)pair.Public).Modulus.BitLength);
            Assert.NotEqual(pair.Public, other.Public);

            // Sign returns the signature both as Base64 text and as raw bytes, the text being the
            // Base64 of the bytes.
            var (base64, signature) = Utilities.Sign(Data, pair.Private);
            Assert.Equal(Convert.ToBase64String(signature), base64);
            Assert.True(Utilities.Verify(Data, pair.Public, signature));
            Assert.False(Utilities.Verify(Data, other.Public, signature));
            Assert.False(Utilities.Verify(Encoding.UTF8.GetBytes("session-2"), pair.Public, signature));
            // An independent BouncyCastle SHA256withRSA verifier accepts the signature, so Sign
            // follows that standard scheme rather than only matching Utilities.Verify.
            var verifier = SignerUtilities.GetSigner("SHA256withRSA");
            verifier.Init(false, pair.Public);
            verifier.BlockUpdate(Data, 0, Data.Length);
            Assert.True(verifier.VerifySignature(signature));

            // GenerateCSR returns PEM text that parses to a PKCS#10 request. Its self-signature
            // verifies, its subject is CN set to the given serial, and it carries the pair's
            // public key.
            var csr = Assert.IsType<Pkcs10CertificationRequest>(new PemReader(new StringReader(Utilities.GenerateCSR(pair.Private, pair.Public, "FA-7"))).ReadObject());
            Assert.True(csr.Verify());
            Assert.Equal("CN=FA-7", csr.GetCertificationRequestInfo().Subject.ToString());
            Assert.Equal(pair.Public, csr.GetPublicKey());
        }

        [Fact]
        public void MigrateGivesTheAppModelThatSignsAsTheSdkLicence()
        {
            var sdk = SdkFastAuth("FA-1");
            // Keys come out as Base64 of their encoded form, which PublicKeyFactory and
            // PrivateKeyFactory read back; the converted licence is marked Confirmed.
            var app = Utilities.Migrate(sdk);

            Assert.Equal(("Fast:Auth:Mobile:Asymmetric", "FA-1", "https://server.example/", "token-FA-1", "fcm-FA-1", true),
                (app.LicenseType, app.SerialNumber, app.ServerUrl, app.AccessToken, app.FcmToken, app.Confirmed));
            Assert.Equal(sdk.ServerPublicKey, PublicKeyFactory.CreateKey(Convert.FromBase64String(app.ServerPublicKey)));
            Assert.Equal(sdk.KeyPair.Public, PublicKeyFactory.CreateKey(Convert.FromBase64String(app.PublicKey)));
            Assert.Equal(sdk.TSKeyPair.Public, PublicKeyFactory.CreateKey(Convert.FromBase64String(app.TSPublicKey)));
            // SHA256withRSA signatures with PKCS#1 v1.5 padding are deterministic, so equal bytes
            // prove the app's private keys are the SDK licence's authentication and transaction
            // keys.
            Assert.Equal(sdk.SignAuthentication(Data), Utilities.Sign(Data, PrivateKeyFactory.CreateKey(Convert.FromBase64String(app.PrivateKey))).Item2);
            Assert.Equal(sdk.SignTransaction(Data), Utilities.Sign(Data, PrivateKeyFactory.CreateKey(Convert.FromBase64String(app.TSPrivateKey))).Item2);

            // A TOTP licence keeps its key, issuer and username and is also marked Confirmed.
            var totp = Utilities.Migrate(new SdkModels.TOTPLicense("TOTP:Mobile", "TOTP-1") { Key = "JBSWY3DPEHPK3PXP", Issuer = "Bank", Username = "ann" });
            Assert.Equal(("TOTP-1", "JBSWY3DPEHPK3PXP", "Bank", "ann", true), (totp.SerialNumber, totp.Key, totp.Issuer, totp.Username, totp.Confirmed));
        }

        [Fact]
        public async Task MigrationToTheSdkCopiesOnlyWhatItLacks()
        {
            var storage = CrossFastAuthSDK.Current.Storage;
            var original = SdkFastAuth("FA-1");
            // The app holds FA-1, a confirmed TOTP-1 and an unconfirmed TOTP-2 issued by Shop. The
            // SDK storage already holds its own TOTP-2 issued by Kept.
            Settings.RegisterLicense(Utilities.Migrate(original));
            Settings.RegisterLicense(new Models.TOTPLicense("TOTP:Mobile", "TOTP-1", "JBSWY3DPEHPK3PXP", "Bank") { Username = "ann", Confirmed = true });
            Settings.RegisterLicense(new Models.TOTPLicense("TOTP:Mobile", "TOTP-2", "GEZDGNBVGY3TQOJQ", "Shop"));
            await storage.SaveLicenseAsync(new SdkModels.TOTPLicense("TOTP:Mobile", "TOTP-2") { Key = "KRUGS4ZANFZSA4DB", Issuer = "Kept" }, true);

            // MigrateAsync gives null for TOTP-2, which the SDK already holds, and an SDK model
            // for TOTP-1. Index 1 and index 0 follow registration order, as the assertions show.
            Assert.Null(await Utilities.MigrateAsync(Settings.TOTPLicenses()[1]));
            var pending = Assert.IsType<SdkModels.TOTPLicense>(await Utilities.MigrateAsync(Settings.TOTPLicenses()[0]));
            Assert.Equal(("TOTP-1", "JBSWY3DPEHPK3PXP", "Bank", "ann", true), (pending.SerialNumber, pending.Key, pending.Issuer, pending.Username, pending.Confirmed));

            // Afterwards the SDK holds three licences: TOTP-2 keeps the Kept issuer rather than
            // being overwritten, while TOTP-1 and FA-1 are copied in.
            await Utilities.MigrateToSDKAsync();

            Assert.Equal(3, (await storage.GetLicensesAsync()).Count);
            Assert.Equal("Kept", Assert.IsType<SdkModels.TOTPLicense>(await storage.GetLicenseAsync("TOTP-2")).Issuer);
            Assert.Equal("Bank", Assert.IsType<SdkModels.TOTPLicense>(await storage.GetLicenseAsync("TOTP-1")).Issuer);
            var copied = Assert.IsType<SdkModels.FastAuthLicense>(await storage.GetLicenseAsync("FA-1"));
            Assert.Equal((original.ServerUrl, original.ServerPublicKey, original.AccessToken), (copied.ServerUrl, copied.ServerPublicKey, copied.AccessToken));
            // Equal signatures show that the copied FA-1 carries the original private keys, not
            // new ones.
            Assert.Equal(original.SignAuthentication(Data), copied.SignAuthentication(Data));
            Assert.Equal(original.SignTransaction(Data), copied.SignTransaction(Data));
        }

        class Firebase : PriviLia.Services.IFirebaseServiceId
        {
            /// <summary>
            /// Records the authEntity of each deleted token. Asking for a token throws, since these
            /// tests never ask for one.
            /// </summary>
            public readonly List<string> Deleted = new List<string>();
            public Task<string> GetTokenAsync(string authEntity, string scope) => throw new NotSupportedException();
            public void DeleteToken(string authEntity, string scope) => Deleted.Add(authEntity);
        }

        [Fact]
        public void RemovingALicenceDeletesItsFcmTokenOnlyWhenNoOtherLicenceUsesIt()
        {
            var firebase = new Firebase();
            foreach (var serial in new[] { "FA-1", "FA-2" })
            {
                var licence = Utilities.Migrate(SdkFastAuth(serial));
                // Both licences use one FCM token, with the sender id "sender" from SdkFastAuth.
                licence.FcmToken = "shared";
                Settings.RegisterLicense(licence);
            }

            // Removing FA-1 leaves FA-2 still using the shared token, so nothing is deleted.
            // Removing FA-2 then deletes the token once, passing the sender id as authEntity.
            Settings.RemoveToken(firebase, "FA-1", true, Settings.Tokens()[0]);
            Assert.Empty(firebase.Deleted);
            Settings.RemoveToken(firebase, "FA-2", true, Settings.Tokens()[0]);
            Assert.Equal(new[] { "sender" }, firebase.Deleted);
        }

        [Fact]
        public void AnFcmTokenReachesALicenceThatHadNone()
        {
            var licence = Utilities.Migrate(SdkFastAuth("FA-1"));
            licence.FcmToken = null;
            Settings.RegisterLicense(licence);

            // The licence is found by its private key string, and the new token replaces the null
            // one.
            Settings.UpdateFCMToken(licence.PrivateKey, "fcm-new");
            Assert.Equal("fcm-new", Settings.Tokens()[0].FcmToken);
        }
    }
}
