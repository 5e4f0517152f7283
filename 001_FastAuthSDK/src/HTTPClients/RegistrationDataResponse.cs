/*
 * Two immutable registration-data holders. The base keeps license type and serial number. The
 * derived class adds a public key, an FCM sender ID, a challenge and an instance label, and passes
 * its first two constructor arguments to the base.
 */
namespace FastAuthSDK.HTTPClients
{
    internal class RegistrationDataResponse
    {
        public string LicenseType { get; }
        public string SerialNumber { get; }

        public RegistrationDataResponse(string licenseType, string serialNumber)
        {
            LicenseType = licenseType;
            SerialNumber = serialNumber;
        }
    }

    /// <summary>
    /// Inherits LicenseType and SerialNumber, so code that takes a RegistrationDataResponse also
    /// accepts this richer variant unchanged.
    /// </summary>
    internal class FastAuthRegistrationDataResponse : RegistrationDataResponse
    {
        public string PublicKey { get; }
        public string FcmSenderId { get; }
        public string Challenge { get; }
        public string InstanceLabel { get; }

        public FastAuthRegistrationDataResponse(string licenseType, string serialNumber, string publicKey,
            string fcmSenderId, string challenge, string instanceLabel) : base(licenseType, serialNumber)
        {
            PublicKey = publicKey;
            FcmSenderId = fcmSenderId;
            Challenge = challenge;
            InstanceLabel = instanceLabel;
        }
    }
}
