/*
 * Computes OtpNet time-based one-time passwords for the current UTC time from a Base32 secret, or
 * from a hex secret converted to Base32 first.
 */
using OtpNet;
using System;
namespace PriviLia.Helpers
{
    public class TOTPManager
    {
        public static string GenerateTOTPFromHex(string hexKey)
        {
            return GenerateTOTP(Hex2Base32(hexKey));
        }

        public static string GenerateTOTP(string key)
        {
            Totp totp = new Totp(Base32Encoding.ToBytes(key));
            return totp.ComputeTotp(DateTime.UtcNow);
        }

        public static String Hex2Base32(String hexvalue)
        {
            // Pads odd-length hex to whole bytes: "abc" becomes "0abc", giving bytes 0x0A and
            // 0xBC.
            if (hexvalue.Length % 2 != 0) {
                hexvalue = "0" + hexvalue;
            }

            var numberChars = hexvalue.Length;
            var bytes = new byte[numberChars / 2];

            for (var i = 0; i < numberChars; i += 2) {
                var subS = hexvalue.Substring(i, 2);
                bytes[i / 2] = Convert.ToByte(subS, 16);
            }

            return Base32Encoding.ToString(bytes);
        }
    }
}
