/*
 * Base licence with a serial number and type string fixed at construction, plus a mutable
 * Confirmed flag.
 */
namespace PriviLia.Models
{
    public class License
    {
        public string LicenseType { get; }
        public string SerialNumber { get; }
        public bool Confirmed { get; set; }
        /// <summary>
        /// Subclasses override this to return LicenseType or their own default.
        /// </summary>
        public virtual string Type => "UNDEFINED";

        public License(string licenseType, string serialNumber)
        {
            SerialNumber = serialNumber;
            LicenseType = licenseType;
        }
    }
}
