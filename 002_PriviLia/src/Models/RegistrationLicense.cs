/*
 * A RegistrationData carrying a key and its issuer. Its fields match TOTPRegistrationData, but the
 * two are separate types.
 */
namespace PriviLia.Models
{
    public class RegistrationLicense : RegistrationData
    {
        public string Key { get; }
        public string Issuer { get; }

        public RegistrationLicense(
            string licenseType,
            string serialNumber,
            string key,
            string issuer) : base(licenseType, serialNumber)
        {
            Key = key;
            Issuer = issuer;
        }
    }
}
