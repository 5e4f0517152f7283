/*
 * Extends the license type and serial number of RegistrationData with a public key, a sender id, a
 * challenge and an instance label, all read-only after construction.
 */
namespace PriviLia.Models
{
    public class FastAuthRegistrationData : RegistrationData
    {
        public string PublicKey { get; }
        public string FcmSenderId { get; }
        public string Challenge { get; }
        public string InstanceLabel { get; }

        /// <summary>
        /// Arguments are stored as given with no checks, so null values are kept.
        /// </summary>
        public FastAuthRegistrationData(
            string licenseType,
            string serialNumber,
            string publicKey,
            string fcmSenderId,
            string challenge,
            string instanceLabel) : base(licenseType, serialNumber)
        {
            PublicKey = publicKey;
            FcmSenderId = fcmSenderId;
            Challenge = challenge;
            InstanceLabel = instanceLabel;

        }
    }
}
