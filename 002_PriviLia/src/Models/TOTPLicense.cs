/*
 * Time-based one-time-password entry. The code is regenerated from Key on every read, and the
 * timing properties split each UTC minute into 30-second windows.
 */
using System;
using PriviLia.Helpers;

namespace PriviLia.Models
{
    public class TOTPLicense : License
    {
        public const int STEP = 30;

        public string Username { get; set; }
        public string Key { get; }
        public string Issuer { get; }
        public string Code => TOTPManager.GenerateTOTP(Key);
        public string FormattedCode
        {
            get
            {
                var val = Code;
                // Needs a code of at least six characters, or Substring throws; "123456" becomes
                // "123 456", and anything after six characters is dropped.
                return $"{val.Substring(0, 3)} {val.Substring(3, 3)}";
            }
        }

        public int Expiration => STEP - Seconds;
        /// <summary>
        /// At 12:00:47 UTC, 47 % 30 gives 17 seconds into the window, so Expiration is 13.
        /// </summary>
        public int Seconds => (DateTime.UtcNow.Second) % STEP;
        /// <summary>
        /// Dividing by 29 makes the last second of a window (29) give exactly 1.0.
        /// </summary>
        public double Progress => Seconds / 29d;

        public TOTPLicense(string licenseType, string serialNumber, string key, string issuer) : base(licenseType, serialNumber)
        {
            Key = key;
            Issuer = issuer;
        }

        public override string Type => LicenseType ?? "TOTP:Mobile";

        public override string ToString()
        {
            return string.IsNullOrEmpty(Issuer) ? SerialNumber : $"{Issuer} ({SerialNumber})";
        }

        public string Str => ToString();

        public string FriendlyName => string.IsNullOrEmpty(Issuer) ? SerialNumber : Issuer;
    }
}
