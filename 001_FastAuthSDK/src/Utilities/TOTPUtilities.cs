/*
 * Computes six-digit time-based one-time codes with Otp.NET over 30-second steps. The shared
 * secret comes either as Base32 or as hex; hex is first turned into bytes and re-encoded as
 * Base32.
 */
using System;
using OtpNet;

namespace FastAuthSDK.Utilities
{
    public static class TOTPUtilities
    {
        public const int STEP = 30;
        public const int SIZE = 6;

        public static string GenerateTOTPFromHex(string hexKey, DateTime dateTime)
        {
            return GenerateTOTPFromBase32(Hex2Base32(hexKey), dateTime);
        }

        public static string GenerateTOTPFromBase32(string base32Key, DateTime dateTime)
        {
            return new Totp(Base32Encoding.ToBytes(base32Key), totpSize: SIZE, step: STEP).ComputeTotp(dateTime);
        }

        public static string Hex2Base32(String hexvalue) {
            if (hexvalue.Length % 2 != 0)
            {
                hexvalue = "0"+ hexvalue; //in case where hex has leading zeros
            }
            int NumberChars = hexvalue.Length;
            // Each pair of hex digits becomes one byte; for example, "abc" is padded to "0abc" and
            // gives bytes 0x0A and 0xBC. Non-hex characters make Convert.ToByte throw
            // FormatException.
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
            {
                string s = hexvalue.Substring(i, 2);
                bytes[i / 2] = Convert.ToByte(s, 16);
            }
            return Base32Encoding.ToString(bytes);
        }
    }
}
