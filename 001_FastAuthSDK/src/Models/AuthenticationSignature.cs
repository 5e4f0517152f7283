/*
 * Holds the result of signing a challenge: the signing license's serial number and the raw
 * signature bytes.
 */
namespace FastAuthSDK.Models
{
    public class AuthenticationSignature
    {
        public string SerialNumber { get; set; }
        public byte[] Signature { get; set; }

        public AuthenticationSignature(string serialNumber, byte[] signature)
        {
            SerialNumber = serialNumber;
            Signature = signature;
        }
    }
}
