/*
 * Registration data for a TOTP license, adding the key and issuer to the base license type and
 * serial number.
 */
namespace FastAuthSDK.HTTPClients
{
    internal class TOTPRegistrationDataResponse: RegistrationDataResponse
    {
        public string Key { get; }
        public string Issuer { get; }

        public TOTPRegistrationDataResponse(string licenseType, string serialNumber, string key, string issuer) : base(licenseType, serialNumber)
        {
            Key = key;
            Issuer = issuer;
        } 
    }
    
}
