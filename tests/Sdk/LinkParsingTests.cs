/*
 * Parses otpauth and app links into licenses, registration data and authentication challenges, and
 * checks the codes produced for a TOTP key. Each valid parse is paired with malformed inputs that
 * must throw the matching link or challenge exception. The authentication link case reuses
 * ChallengeParsingTests.Challenge, so it depends on that class's signing helper.
 */
using System;
using System.Net;
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;
using FastAuthSDK.Utilities;
using OtpNet;
using Xunit;

namespace Tests.Sdk
{
    public class LinkParsingTests
    {
        const string Secret = "JBFHX9CSUMMI2IFV";

        [Fact]
        public void OtpAuthLinkGivesSerialSecretAndIssuer()
        {
            var link = OTPAuthLink.From($"otpauth://totp/TOTP-7?secret={Secret}&issuer=Bank");
            // The serial comes from the path label, the key and issuer come from the query, and
            // the license type is always TOTP:Mobile.
            Assert.Equal(("TOTP:Mobile", "TOTP-7", Secret, "Bank"), (link.LicenseType, link.SerialNumber, link.Base32Key, link.Issuer));
        }

        /// <summary>
        /// Cases: an hotp link, a link with no secret, and text that is not a URI.
        /// </summary>
        [Theory]
        [InlineData("otpauth://hotp/TOTP-7?secret=JBFHX9CSUMMI2IFV")]
        [InlineData("otpauth://totp/TOTP-7?issuer=Bank")]
        [InlineData("not a link")]
        public void BadOtpAuthLinksThrow(string text)
        {
            // The exception keeps the rejected text in QRCode, and IsValidOTPAuthLink reports
            // false rather than throwing.
            Assert.Equal(text, Assert.Throws<InvalidOTPAuthLinkException>(() => OTPAuthLink.From(text)).QRCode);
            Assert.False(OTPAuthLink.IsValidOTPAuthLink(text));
        }

        [Fact]
        public void OtpCodeIsTheRfc6238CodeOfTheKeyAndSecondsLeftCountDown()
        {
            var license = new TOTPLicense("TOTP:Mobile", "TOTP-7") { Key = Secret };
            // An independent RFC 6238 code from the OtpNet library serves as the reference.
            var expected = new Totp(Base32Encoding.ToBytes(Secret)).ComputeTotp(DateTime.UtcNow);
            Assert.Equal(expected, CrossFastAuthSDK.Current.GetOTP(license));
            // The hex-based generator is expected to return the same code as the base32 key.
            Assert.Equal(expected, TOTPUtilities.GenerateTOTPFromHex("48656c6c6f21deadbeef", DateTime.UtcNow));
            // The countdown within the 30-second step never reports 0.
            Assert.InRange(CrossFastAuthSDK.Current.GetOTPSecondsLeft(), 1, 30);
        }

        [Fact]
        public void RegistrationLinkGivesSessionCodeAndServer()
        {
            var plain = RegistrationLink.From(new Uri("https://app.example/reg/?session=alice&code=secret"));
            Assert.Equal(("alice", "secret"), (plain.Session, plain.Code));
            // A link without a url parameter leaves Server null.
            Assert.Null(plain.Server);

            // The server address is URL-encoded so its own slashes and colon survive inside the
            // query.
            var withServer = RegistrationLink.From(new Uri("https://app.example/reg/?session=alice&code=secret&url=" + WebUtility.UrlEncode("https://server.example")));
            Assert.Equal(new Uri("https://server.example"), withServer.Server);
        }

        /// <summary>
        /// Cases: a path other than reg, and a reg path with no query.
        /// </summary>
        [Theory]
        [InlineData("https://app.example/other/?session=alice&code=secret")]
        [InlineData("https://app.example/reg/")]
        public void OtherRegistrationPathsThrow(string link)
        {
            Assert.Throws<InvalidLinkException>(() => RegistrationLink.From(new Uri(link)));
        }

        [Fact]
        public void AuthenticationLinkCarriesTheChallengeAndSourceApp()
        {
            var base64 = ChallengeParsingTests.Challenge("session-9", "https://server.example/");
            // The base64 challenge is URL-encoded because base64 can contain '+', '/' and '='.
            var link = AuthenticationLink.From(new Uri($"app://host/authenticate/?challenge={WebUtility.UrlEncode(base64)}&deeplink-source-app=shop"));
            Assert.Equal(("session-9", "shop"), (link.Challenge.Data.AuthSessionID, link.SourceApp));

            // A missing challenge parameter is a link error, while a present but unparseable one
            // throws the challenge exception.
            Assert.Throws<InvalidLinkException>(() => AuthenticationLink.From(new Uri("app://host/authenticate/?other=1")));
            Assert.Throws<InvalidChallengeException>(() => AuthenticationLink.From(new Uri("app://host/authenticate/?challenge=bad")));
        }
    }
}
