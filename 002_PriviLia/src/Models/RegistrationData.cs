/*
 * Abstract base holding the license type and serial number that each registration variant passes
 * to its constructor.
 */
namespace PriviLia.Models
{
    public abstract class RegistrationData
    {
        public string LicenseType { get; }
        public string SerialNumber { get; }

        public RegistrationData(string licenseType, string serialNumber)
        {
            LicenseType = licenseType;
            SerialNumber = serialNumber;
        }
    }
}
