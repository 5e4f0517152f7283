/*
 * A mobile asymmetric license that holds server details, push-notification identifiers and two RSA
 * key pairs, and signs or verifies several challenge types. The Verify and Sign overloads hand
 * this license to the challenge's own method. AuthenticationChallenge, for instance, builds the
 * bytes and calls SignAuthentication back.
 */
using System;
using FastAuthSDK.Json;
using FastAuthSDK.Utilities;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;

namespace FastAuthSDK.Models
{
    public class FastAuthLicense : License
    {
     
        public Uri ServerUrl { get; set; }
        public AsymmetricKeyParameter ServerPublicKey { get; set; }
        public string InstanceLabel { get; set; }
        public string FcmToken { get; set; }
        public string FcmSenderId { get; set; }
        public AsymmetricCipherKeyPair KeyPair { get; set; }
        /// <summary>
        /// TSKeyPair is used only by SignTransaction; the other Sign* helpers here use KeyPair.
        /// </summary>
        public AsymmetricCipherKeyPair TSKeyPair { get; set; }
        public string AccessToken { get; set; }
        public string ServerHTTPSPublicKey { get; set; }

        public FastAuthLicense(string licenseType, string serialNumber) : base(licenseType, serialNumber)
        {
        }

        public byte[] SignAuthentication(byte[] data)
        {
            // Signs with SHA256withRSA using the private half of KeyPair, so a license with no
            // KeyPair set fails here with a null reference.
            return BouncyCastleUtilities.Sign(KeyPair.Private, data);
        }

        public byte[] SignTransaction(byte[] data)
        {
            return BouncyCastleUtilities.Sign(TSKeyPair.Private, data);
        }

        public byte[] SignNotification(byte[] data)
        {
            return BouncyCastleUtilities.Sign(KeyPair.Private, data);
        }

        public byte[] SignFCMTokenUpdate(byte[] data)
        {
            return BouncyCastleUtilities.Sign(KeyPair.Private, data);
        }

        public bool Verify(AuthenticationChallenge challenge)
        {
            return challenge.VerifyWithLicense(this);
        }

        public bool Verify(TransactionChallenge challenge)
        {
            return challenge.VerifyWithLicense(this);
        }

        public bool Verify(NotificationChallenge challenge)
        {
            return challenge.VerifyWithLicense(this);
        }

        public AuthenticationSignature Sign(AuthenticationChallenge challenge)
        {
            return challenge.Sign(this);
        }

        public TransactionSignature Sign(TransactionChallenge challenge)
        {
            return challenge.Sign(this);
        }

        public NotificationSignature Sign(NotificationChallenge challenge)
        {
            return challenge.Sign(this);
        }

        public FCMTokenUpdateSignature Sign(FCMTokenUpdateChallenge challenge)
        {
            return challenge.Sign(this);
        }

        public override string Type
        {
            get
            {
                // Falls back to the mobile asymmetric type name whenever LicenseType is null.
                return ((LicenseType != null) ? LicenseType : "Fast:Auth:Mobile:Asymmetric");
            }
        }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(InstanceLabel))
            {
                return SerialNumber;
            }
            // For example, label "Work phone" and serial "A1" give "Work phone (A1)"; a null or
            // empty label gives just the serial.
            return InstanceLabel + " (" + SerialNumber + ")";
        }

        public string Str
        {
            get
            {
                // Returns the same text as ToString, but as a property. LicenseContractResolver
                // drops it from serialized JSON.
                return ToString();
            }
        }
    }
}
