/*
 * Registration data with a key and an issuer on top of the license type and serial number, all set
 * once in the constructor.
 */
namespace PriviLia.Models
{
    public class TOTPRegistrationData:RegistrationData
    {
        public string Key { get; }
        public string Issuer { get; }

        public TOTPRegistrationData(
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
