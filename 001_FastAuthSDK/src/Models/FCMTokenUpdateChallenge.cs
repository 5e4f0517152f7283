/*
 * Wraps an FCM token string so a FastAuthLicense can sign it. From builds the challenge. Sign
 * encodes the token as UTF-8, signs it with the license's authentication signer, and pairs the
 * resulting bytes with the license serial number in an FCMTokenUpdateSignature.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Utilities.Encoders;

namespace FastAuthSDK.Models
{
    public class FCMTokenUpdateChallenge
    {
        public static FCMTokenUpdateChallenge From(string fcmToken)
        {
            return new FCMTokenUpdateChallenge(fcmToken);
        }

        public string FCMToken { get; }

        public FCMTokenUpdateSignature Sign(FastAuthLicense license)
        {
            return new FCMTokenUpdateSignature(license.SerialNumber, license.SignAuthentication(
                System.Text.Encoding.UTF8.GetBytes(FCMToken)));
        }

        private FCMTokenUpdateChallenge(string fcmToken)
        {
            FCMToken = fcmToken;
        }
    }

    public class FCMTokenUpdateSignature
    {
        public string SerialNumber { get; set; }
        public byte[] Signature { get; set; }

        public FCMTokenUpdateSignature(string serialNumber, byte[] signature)
        {
            SerialNumber = serialNumber;
            Signature = signature;
        }
    }
}
