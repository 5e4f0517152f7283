/*
 * Builds signed challenges with a shared test RSA key and checks that the authentication,
 * transaction and notification challenge parsers read their entries and verify signatures.
 * Challenge turns string entries into base64 JSON with a data array and a signature over the
 * joined entries. FromBase64 parses that JSON, and a license holding the matching public key
 * verifies it. Other tests reuse the static NewKeyPair and Challenge helpers, so their signatures
 * depend on the same ServerKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;
using FastAuthSDK.Utilities;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Xunit;

namespace Tests.Sdk
{
    public class ChallengeParsingTests
    {
        /// <summary>
        /// Created once per test run and shared by every challenge built here, so any license that
        /// verifies them needs this key's public half.
        /// </summary>
        static readonly AsymmetricCipherKeyPair ServerKey = NewKeyPair();

        internal static AsymmetricCipherKeyPair NewKeyPair()
        {
            var generator = new RsaKeyPairGenerator();
            // RSA with 2048-bit keys; each call makes a fresh pair, so keys from separate calls
            // never verify each other's signatures.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Serializes the object to JSON, then base64-encodes its UTF-8 bytes, which is the wire
        /// form FromBase64 expects.
        /// </summary>
        static string Encode(object json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json)));

        /// <summary>
        /// The signature covers the entries joined with no separator, so ("ab", "c") and ("a",
        /// "bc") sign the same bytes.
        /// </summary>
        internal static string Challenge(params string[] data) => Encode(new
        {
            data,
            signature = Convert.ToBase64String(BouncyCastleUtilities.Sign(ServerKey.Private, Encoding.UTF8.GetBytes(string.Join("", data))))
        });

        /// <summary>
        /// The license type is null and only the server public key matters for Verify here.
        /// </summary>
        static FastAuthLicense License() => new FastAuthLicense(null, "FA-1") { ServerPublicKey = ServerKey.Public };

        [Fact]
        public void AuthenticationChallengeParsesAndVerifiesWithTheServerKey()
        {
            var base64 = Challenge("session-1", "https://server.example/");
            var challenge = AuthenticationChallenge.FromBase64(base64);

            Assert.Equal("session-1", challenge.Data.AuthSessionID);
            Assert.Equal(new Uri("https://server.example/"), challenge.Data.RegistrationUrl);
            // The parsed challenge keeps the exact input string, so it can be sent back unchanged.
            Assert.Equal(base64, challenge.Base64Challenge);
            Assert.True(License().Verify(challenge));
        }

        [Fact]
        public void TransactionAndNotificationChallengesParseTheirEntries()
        {
            // Transaction challenges take five entries; the first three map to Data, DataHash and
            // TransactionId.
            var transaction = TransactionChallenge.FromBase64(Challenge("pay 10", "hash", "tx-1", "2026-12-18T10:00:00Z", "https://server.example/"));
            Assert.Equal(("pay 10", "hash", "tx-1"), (transaction.Data.Data, transaction.Data.DataHash, transaction.Data.TransactionId));
            Assert.True(License().Verify(transaction), "transaction");

            var notification = NotificationChallenge.FromBase64(Challenge("Title", "Body", "n-1", "2026-12-18T10:00:00Z", "https://server.example/"));
            Assert.Equal(("Title", "Body", "n-1"), (notification.Data.Title, notification.Data.Body, notification.Data.TransactionId));
            Assert.True(License().Verify(notification), "notification");
        }

        [Fact]
        public void TamperedDataOrAnotherServerKeyFailsVerify()
        {
            // Pulls the genuine signature out of a valid challenge so it can be attached to
            // different data.
            var signed = JsonConvert.DeserializeAnonymousType(Encoding.UTF8.GetString(Convert.FromBase64String(Challenge("session-1", "https://server.example/"))), new { data = new List<string>(), signature = "" });
            // Only the session entry changes, so verification must fail on the data alone and not
            // on a malformed signature.
            var tampered = AuthenticationChallenge.FromBase64(Encode(new { data = new[] { "session-2", "https://server.example/" }, signature = signed.signature }));
            Assert.False(License().Verify(tampered));

            var otherServer = new FastAuthLicense(null, "FA-2") { ServerPublicKey = NewKeyPair().Public };
            // A wrong key makes Verify return false instead of throwing.
            Assert.False(otherServer.Verify(AuthenticationChallenge.FromBase64(Challenge("session-1", "https://server.example/"))));
        }

        /// <summary>
        /// Cases, in order: not base64, not JSON, no data, no signature, a signature that isn't
        /// base64, and too few entries.
        /// </summary>
        public static IEnumerable<object[]> BadChallenges => new[]
        {
            new object[] { "not base64 at all!" },
            new object[] { Convert.ToBase64String(Encoding.UTF8.GetBytes("not json")) },
            new object[] { Encode(new { signature = "AAAA" }) },
            new object[] { Encode(new { data = new[] { "a", "b", "c", "d", "e" } }) },
            new object[] { Encode(new { data = new[] { "a", "b", "c", "d", "e" }, signature = "%%%" }) },
            new object[] { Encode(new { data = new[] { "only-one" }, signature = "AAAA" }) },
        };

        [Theory]
        [MemberData(nameof(BadChallenges))]
        public void BadInputThrowsInvalidChallengeKeepingTheChallenge(string base64)
        {
            // Each parser must throw the same exception type and keep the original input in its
            // Challenge property.
            Assert.Equal(base64, Assert.Throws<InvalidChallengeException>(() => AuthenticationChallenge.FromBase64(base64)).Challenge);
            Assert.Equal(base64, Assert.Throws<InvalidChallengeException>(() => TransactionChallenge.FromBase64(base64)).Challenge);
            Assert.Equal(base64, Assert.Throws<InvalidChallengeException>(() => NotificationChallenge.FromBase64(base64)).Challenge);
        }

        [Fact]
        public void TransactionAndNotificationNeedFiveEntries()
        {
            // Four entries are enough for an authentication challenge but not for the five-entry
            // transaction and notification challenges.
            var four = Challenge("session-1", "https://server.example/", "c", "d");
            Assert.NotNull(AuthenticationChallenge.FromBase64(four));
            Assert.Throws<InvalidChallengeException>(() => TransactionChallenge.FromBase64(four));
            Assert.Throws<InvalidChallengeException>(() => NotificationChallenge.FromBase64(four));
        }
    }
}
