/*
 * Parses an otpauth TOTP link into a license type, serial number, secret and issuer, and tries the
 * secret by generating one code from it. From turns every failure into
 * InvalidOTPAuthLinkException, and IsValidOTPAuthLink turns that exception into false.
 */
using System;
using System.Web;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Utilities;
using Newtonsoft.Json.Serialization;

namespace FastAuthSDK.Models
{
    public class OTPAuthLink
    {
        private const string SAMPLE_FORMAT = "otpauth://totp/<serialnumber>?secret=<Base32Key>&issuer=<issuer>";

        public string LicenseType { get; set; }
        public string SerialNumber { get; set; }
        public string Issuer { get; set; }
        public string Base32Key { get; set; }

        public static OTPAuthLink From(string otpAuthLink)
        {
            try
            {
                var uri = new Uri(otpAuthLink);
                // Only the totp host is accepted; any other host skips the block and reaches the
                // throw after the try.
                if (uri.Host.ToLower() == "totp")
                {
                    var path = uri.PathAndQuery.Trim();

                    var licenseType = "TOTP:Mobile";
                    var serialnumber = path.Substring(1, path.IndexOf('?') - 1).Trim();
                    var secret = HttpUtility.ParseQueryString(uri.Query).Get("secret");
                    var issuer = HttpUtility.ParseQueryString(uri.Query).Get("issuer");

                    // The generated code is discarded; this call only runs code generation on the
                    // secret, so any exception it raises is reported as an invalid link.
                    TOTPUtilities.GenerateTOTPFromBase32(secret, DateTime.Now);

                    return new OTPAuthLink(licenseType, serialnumber, secret, issuer);
                }
            }
            catch (Exception e)
            {
                throw new InvalidOTPAuthLinkException(
                    $"Invalid QRCode: {otpAuthLink}\n{e.Message}\nExpected format:{SAMPLE_FORMAT}", e, otpAuthLink);
            }

            // Reached when the URI parses but its host is not totp, so no inner exception is
            // attached.
            throw new InvalidOTPAuthLinkException(
                $"Invalid QRCode: {otpAuthLink}\nExpected format:{SAMPLE_FORMAT}", null, otpAuthLink);
        }

        public static bool IsValidOTPAuthLink(string link)
        {
            try
            {
                From(link);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        private OTPAuthLink(string licenseType, string serialNumber, string key, string issuer)
        {
            LicenseType = licenseType;
            SerialNumber = serialNumber;
            Base32Key = key;
            Issuer = issuer;
        }
    }
}
