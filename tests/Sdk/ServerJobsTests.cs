/*
 * Runs the SDK's server jobs end to end against an in-process server and checks their effects in
 * device storage and through the server's admin endpoints. Users and requests come from the base
 * class's Admin and NewRequest helpers. Registration stores licenses on the device, and signing or
 * denying then posts answers that Answer reads back as a state plus the signing serials. It shares
 * the device storage collection with StorageTests, so these tests never run in parallel with the
 * storage tests and start from the storage they set up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using FastAuthSDK.HTTPClients;
using FastAuthSDK.Models;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests.Sdk
{
    /// <summary>The SDK jobs against the server stand-in, started in process on a free loopback port.</summary>
    [Collection("device storage")]
    public class ServerJobsTests : ServerStandInTest
    {
        /// <summary>
        /// The SDK singleton; its Storage is the same device storage the assertions read.
        /// </summary>
        static IFastAuthSDK Sdk => CrossFastAuthSDK.Current;

        /// <summary>
        /// Creates a user whose password is "pw-" plus the username, holding the given counts of
        /// fast-auth and TOTP licences.
        /// </summary>
        Task<JsonElement> NewUser(string username, int fastAuth = 1, int totp = 0) =>
            Admin("/stub/users", new { username, password = "pw-" + username, fast_auth = fastAuth, totp });

        async Task Register(string username, int fastAuth = 1)
        {
            await NewUser(username, fastAuth);
            // A null AggregateException means every license registered without error.
            Assert.Null((await Sdk.RegisterLicensesAsync(url, username, "pw-" + username)).AggregateException);
        }

        // The server records an answer only once every signature and checksum verified.
        async Task<string> Answer(int id)
        {
            // Finds the request by id and formats it as its state plus the serials that answered,
            // e.g. "accepted by FA000001".
            var request = (await Admin("/stub/requests")).EnumerateArray().Single(r => r.GetProperty("id").GetInt32() == id);
            return request.GetProperty("state").GetString() + " by " + string.Join(",", request.GetProperty("serials").EnumerateArray().Select(s => s.GetString()));
        }

        /// <summary>
        /// Fast-auth licenses as stored, indexed in storage order.
        /// </summary>
        static async Task<FastAuthLicense> Stored(int index = 0) => (await Sdk.Storage.GetFastAuthLicensesAsync())[index];

        [Fact]
        public async Task RegisteringStoresEveryFastAuthAndTotpLicenseOfTheUser()
        {
            // Two fast-auth licences and one TOTP licence, so three serials are expected.
            await NewUser("alice", fastAuth: 2, totp: 1);

            // The callback gets a sender id and returns a push token; the "fcm-" prefix later
            // shows the stored token came from it.
            var result = await Sdk.RegisterLicensesAsync(url, "alice", "pw-alice", senderId => Task.FromResult("fcm-" + senderId));

            Assert.Null(result.AggregateException);
            // Serials are sorted before comparing, so storage order doesn't matter; numbering runs
            // across both licence kinds.
            Assert.Equal(new[] { "FA000001", "FA000002", "TOTP000003" }, (await Sdk.Storage.GetLicensesAsync()).Select(l => l.SerialNumber).OrderBy(s => s));
            var user = await Admin("/stub/users/alice");
            Assert.All(user.GetProperty("licences").EnumerateArray(), l => Assert.Equal("confirmed", l.GetProperty("state").GetString()));
            Assert.StartsWith("fcm-", (await Stored()).FcmToken);
            // A generated code for the stored TOTP license is exactly six digits.
            Assert.Matches("^[0-9]{6}$", Sdk.GetOTP((await Sdk.Storage.GetTOTPLicensesAsync()).Single()));
        }

        [Fact]
        public async Task AWrongPasswordIsRefused()
        {
            await NewUser("alice");

            var error = await Assert.ThrowsAsync<AuthenticationException>(() => Sdk.RegisterLicensesAsync(url, "alice", "wrong"));

            // A refused login stores nothing.
            Assert.Equal("ACCESS_DENIED", error.Code);
            Assert.Empty(await Sdk.Storage.GetLicensesAsync());
        }

        [Fact]
        public async Task TheObsoleteRegisterReturnsTheLicensesAndNothingWhenNoneIsLeft()
        {
            await NewUser("alice", totp: 1);

            // One fast-auth and one TOTP licence give two; a second call finds none left and
            // returns an empty list.
            Assert.Equal(2, (await Sdk.RegisterAsync(url, "alice", "pw-alice")).Count);
            Assert.Empty(await Sdk.RegisterAsync(url, "alice", "pw-alice"));
        }

        [Fact]
        public async Task AnOtpAuthLinkRegistersATotpLicenseWithRfc6238Codes()
        {
            // Registering from an otpauth link needs no server; the license is stored under the
            // link's serial.
            var link = OTPAuthLink.From("otpauth://totp/SN-1?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&issuer=Bank");

            var license = (TOTPLicense)await Sdk.RegisterAsync(link);
            var code = Sdk.GetOTP((TOTPLicense)await Sdk.Storage.GetLicenseAsync("SN-1"));

            Assert.Equal("Bank", license.Issuer);
            // The 30-second step number, e.g. 95 seconds since the epoch gives step 3.
            var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            // The previous step is also accepted in case a step boundary passes between reading
            // the code and computing the step.
            Assert.Contains(code, new[] { Totp(step - 1), Totp(step) });
            Assert.InRange(Sdk.GetOTPSecondsLeft(), 1, 30);
        }

        static string Totp(long step)
        {
            // BitConverter gives host byte order; reversing makes the 8-byte big-endian counter
            // that HOTP needs on little-endian machines.
            var counter = BitConverter.GetBytes(step);
            Array.Reverse(counter);
            var hash = new HMACSHA1(Encoding.ASCII.GetBytes("12345678901234567890")).ComputeHash(counter);
            // The low four bits of the last HMAC byte pick the offset, e.g. a last byte of 0x5A
            // gives offset 10.
            var offset = hash[^1] & 15;
            // Four bytes from the offset form a 31-bit number by masking the top bit; it is
            // reduced modulo 1000000 and zero-padded to six digits.
            return ((((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3]) % 1000000).ToString("D6");
        }

        [Fact]
        public async Task PendingLoginsAndTransactionsAreListedAndSigned()
        {
            await Register("alice");
            var login = await NewRequest("alice", "AUTHENTICATION");
            var payment = await NewRequest("alice", "TRANSACTION_SIGNATURE");
            IList<PendingFastAuth> pendings = null;

            // The list callback captures the pendings, and the error callback rethrows so any
            // account error fails the test.
            await Sdk.HandlePendingsAsync(list => Task.FromResult(pendings = list), error => throw error.Error);
            foreach (var pending in pendings) await Sdk.SignAsync(pending);

            Assert.Equal(new[] { "AUTHENTICATION", "TRANSACTION_SIGNATURE" }, pendings.Select(p => p.Purpose));
            Assert.Equal("accepted by FA000001", await Answer(login.Id));
            Assert.Equal("accepted by FA000001", await Answer(payment.Id));
            // Once both requests are signed, none remain pending.
            Assert.Empty(await Sdk.GetPendingsAsync(error => throw error.Error));
        }

        [Fact]
        public async Task TheObsoletePendingListGivesPendingsThatAreDenied()
        {
            await Register("alice");
            var login = await NewRequest("alice", "AUTHENTICATION");
            var payment = await NewRequest("alice", "TRANSACTION_SIGNATURE");

            foreach (var pending in await Sdk.GetPendingsAsync(error => throw error.Error)) await Sdk.DenyAsync(pending);

            Assert.Equal("denied by FA000001", await Answer(login.Id));
            Assert.Equal("denied by FA000001", await Answer(payment.Id));
        }

        [Fact]
        public async Task ScannedChallengesAreValidatedSignedAndDenied()
        {
            await Register("alice");
            var login = await NewRequest("alice", "AUTHENTICATION");
            var payment = await NewRequest("alice", "TRANSACTION_SIGNATURE");
            // A second server on its own free port, whose challenges are signed with a different
            // server key.
            await using var other = IxranixServer.Server.Start("http://127.0.0.1:0");
            var otherAdmin = new HttpClient { BaseAddress = new Uri(other.Urls.First()) };
            await Admin("/stub/users", new { username = "alice", password = "pw" }, otherAdmin);
            // A challenge from the other server for a user with the same name.
            var foreign = (await Admin("/stub/requests", new { username = "alice", purpose = "AUTHENTICATION" }, otherAdmin)).GetProperty("challenge").GetString();

            var loginChallenge = AuthenticationChallenge.FromBase64(login.Challenge);
            var paymentChallenge = TransactionChallenge.FromBase64(payment.Challenge);
            Assert.True(await Sdk.IsValidAsync(loginChallenge));
            Assert.True(await Sdk.IsValidAsync(paymentChallenge));
            // The foreign challenge parses but is not valid for the stored license.
            Assert.False(await Sdk.IsValidAsync(AuthenticationChallenge.FromBase64(foreign)));
            await Sdk.SignAsync(loginChallenge);
            await Sdk.DenyAsync(paymentChallenge);

            Assert.Equal("accepted by FA000001", await Answer(login.Id));
            Assert.Equal("denied by FA000001", await Answer(payment.Id));
        }

        [Fact]
        public async Task NotificationsAreListedSignedAndRejected()
        {
            await Register("alice");
            var first = await NewRequest("alice", "NOTIFICATION");
            var second = await NewRequest("alice", "NOTIFICATION");

            var notifications = await Sdk.GetNotificationsAsync(error => throw error.Error);
            await Sdk.SignAsync(notifications[0]);
            // The notification's challenge string is parsed and denied through the challenge
            // overload, not the notification one.
            await Sdk.DenyAsync(NotificationChallenge.FromBase64(notifications[1].Challenge));

            // Notifications come back in the order the requests were made.
            Assert.Equal(new long[] { first.Id, second.Id }, notifications.Select(n => n.Id));
            Assert.Equal("accepted by FA000001", await Answer(first.Id));
            Assert.Equal("denied by FA000001", await Answer(second.Id));
            Assert.Empty(await Sdk.GetNotificationsAsync(error => throw error.Error));
        }

        [Fact]
        public async Task AServerWithoutNotificationsSaysSo()
        {
            // A bare web app with no routes mapped, so the notifications endpoint is absent.
            await using var oldServer = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            await oldServer.StartAsync();

            // A missing endpoint shows up as APINotSupportedException rather than a general HTTP
            // error.
            await Assert.ThrowsAsync<APINotSupportedException>(() => new IxranixClient(oldServer.Urls.First()).GetNotificationsAsync("token", 1, 100));
        }

        [Fact]
        public void AnyCertificateIsAcceptedOnlyForAPinnedKeyAndOnlyByTheClientsOwnHandler()
        {
            HttpClientHandler handler = null;
            // The factory delegate is swapped to capture the handler the client builds and is
            // restored in finally so later clients get the normal factory.
            var network = HttpMessageHandlerFactory.HttpMessageHandlerCtor;
            HttpMessageHandlerFactory.HttpMessageHandlerCtor = allowAnyHTTPSCertificate => handler = new HttpClientHandler();
            try { new IxranixClient("https://127.0.0.1/", null, true, null); }
            finally { HttpMessageHandlerFactory.HttpMessageHandlerCtor = network; }
            using var key = RSA.Create(2048);
            using var selfSigned = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));

            // With no pinned key given, a self-signed certificate with chain errors is still
            // rejected.
            Assert.False(handler.ServerCertificateCustomValidationCallback(null, selfSigned, null, SslPolicyErrors.RemoteCertificateChainErrors));
#pragma warning disable SYSLIB0014
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
#pragma warning restore SYSLIB0014
        }

        [Fact]
        public async Task TheFcmTokenIsUpdatedOnTheServerAndInStorage()
        {
            await Register("alice", fastAuth: 2);

            var results = await Sdk.UpdateFCMTokenAsync(senderId => Task.FromResult("new-token"));

            // One SUCCESS per fast-auth license, and both the server and storage hold the new
            // token.
            Assert.Equal(new[] { UpdateFCMTokenStatus.SUCCESS, UpdateFCMTokenStatus.SUCCESS }, results.Select(r => r.Status));
            Assert.All((await Admin("/stub/users/alice")).GetProperty("licences").EnumerateArray(), l => Assert.Equal("new-token", l.GetProperty("fcm_token").GetString()));
            Assert.All(await Sdk.Storage.GetFastAuthLicensesAsync(), l => Assert.Equal("new-token", l.FcmToken));
            // Sending the token already stored yields no results.
            Assert.Empty(await Sdk.UpdateFCMTokenAsync(senderId => Task.FromResult("new-token")));
        }

        [Fact]
        public async Task AnAnsweredChallengeCannotBeAnsweredAgain()
        {
            await Register("alice");
            var login = AuthenticationChallenge.FromBase64((await NewRequest("alice", "AUTHENTICATION")).Challenge);
            await Sdk.SignAsync(login);

            // After signing, denying the same challenge is refused by the server with
            // CHALLENGE_NOT_FOUND_OR_SIGNED.
            var error = await Assert.ThrowsAsync<SignatureException>(() => Sdk.DenyAsync(login));

            Assert.Equal("CHALLENGE_NOT_FOUND_OR_SIGNED", error.ErrorCode);
        }

        [Fact]
        public async Task ASignatureByAnotherLicenseIsRefused()
        {
            await Register("alice", fastAuth: 2);
            var license = await Stored(0);
            // License 0 is given license 1's key pair, so its signatures no longer match the key
            // the server holds for it.
            license.KeyPair = (await Stored(1)).KeyPair;
            await Sdk.Storage.SaveLicenseAsync(license);
            var login = await NewRequest("alice", "AUTHENTICATION");

            var error = await Assert.ThrowsAsync<SignatureException>(() => Sdk.SignAsync(AuthenticationChallenge.FromBase64(login.Challenge)));

            Assert.Equal("INVALID_SIGNATURE", error.ErrorCode);
            // A refused signature leaves the request pending.
            Assert.StartsWith("pending", await Answer(login.Id));
        }

        [Fact]
        public async Task ALoginOfOneOfTwoUsersOnTheDeviceIsSignedByThatUsersLicense()
        {
            await Register("alice");
            await Register("bob");
            var login = await NewRequest("bob", "AUTHENTICATION");

            await Sdk.SignAsync(AuthenticationChallenge.FromBase64(login.Challenge));

            // Bob's login is signed by bob's license, the second one registered, not by alice's.
            Assert.Equal("accepted by FA000002", await Answer(login.Id));
        }

        [Fact]
        public async Task APendingListTheServerRefusesGoesToTheAccountErrorCallback()
        {
            await Register("alice");
            var license = await Stored();
            // A token the server refuses makes the pending list request fail for this account.
            license.AccessToken = "revoked";
            await Sdk.Storage.SaveLicenseAsync(license);
            var errors = new List<AccountError>();

            // The list callback throws if called, so the test also fails if a list is delivered.
            await Sdk.HandlePendingsAsync(list => throw new Exception("no list expected"), error => { errors.Add(error); return Task.CompletedTask; });

            // The error carries the failing account, identified here by its replaced token.
            Assert.Equal("revoked", errors.Single().Account.AccessToken);
            Assert.IsAssignableFrom<IxranixException>(errors.Single().Error);
        }
    }
}
