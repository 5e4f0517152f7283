/*
 * License subclass for time-based one-time passwords: it derives the current code from the base32
 * Key at the present UTC time and reports the position within each 30-second step.
 */
using System;
using FastAuthSDK.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FastAuthSDK.Models
{
    public class TOTPLicense : License
    {
        public const int STEP = 30;

        public TOTPLicense(string licenseType, string serialNumber) : base(licenseType, serialNumber)
        {
        }

        public string Username { get; set; }
        public string Key { get; set; }
        public string Issuer { get; set; }
        public string Code => string.IsNullOrEmpty(Key) ? null : TOTPUtilities.GenerateTOTPFromBase32(Key, DateTime.UtcNow);

        /// <summary>
        /// Splits a code of at least six characters into two groups of three, so 123456 becomes
        /// "123 456".
        /// </summary>
        public string FormattedCode => Code is string code && code.Length > 0 ? $"{code.Substring(0, 3)} {code.Substring(3, 3)}" : null;

        [Obsolete("Expiration is deprecated, use SecondsLeft")]
        public int Expiration => STEP - Seconds;

        /// <summary>
        /// Uses only the clock's seconds field: at 12:00:47, Seconds is 17 and SecondsLeft is 13.
        /// </summary>
        public int Seconds => DateTime.UtcNow.Second % STEP;

        public int SecondsLeft => STEP - Seconds;

        [Obsolete("Progress is deprecated, will be removed by the end of 2019")]
        public double Progress => Seconds / 29.0;

        /// <summary>
        /// Falls back to TOTP:Mobile when no license type was given.
        /// </summary>
        public override string Type => LicenseType ?? "TOTP:Mobile";

        public override string ToString()
        {
            if (string.IsNullOrEmpty(Issuer))
            {
                return SerialNumber;
            }

            return Issuer + " (" + SerialNumber + ")";
        }

        public string Str => ToString();

        public string FriendlyName => string.IsNullOrEmpty(Issuer) ? SerialNumber : Issuer;
    }
}
