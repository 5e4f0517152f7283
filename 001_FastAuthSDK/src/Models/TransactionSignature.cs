/*
 * Holds a license serial number with two byte arrays, a signature and a checksum, as built by
 * TransactionChallenge.Sign.
 */
using Org.BouncyCastle.Utilities.Encoders;

namespace FastAuthSDK.Models {
    public class TransactionSignature {
        public string SerialNumber { get; set; }
        public byte[] Signature { get; set; }
        public byte[] Checksum { get; set; }

        public TransactionSignature(string serialNumber, byte[] signature, byte[] checksum) {
            SerialNumber = serialNumber;
            Signature = signature;
            Checksum = checksum;
        }
    }
}
