/*
 * Holds a Fast:Auth licence's server, push and key data on top of the base serial number and type.
 * The private key is stored only in encrypted form, and the display text prefers the instance
 * label.
 */
using System;
using PriviLia.Helpers;

namespace PriviLia.Models
{
    public class FastAuthLicense : License
    {
        private string _privateKey;

        #region Properties
        public string ServerUrl { get; set; }
        public string ServerPublicKey { get; set; }
        public string InstanceLabel { get; set; }
        public string FcmToken { get; set; }
        public string FcmSenderId { get; set; }
        public string PublicKey { get; set; }
        public string TSPublicKey { get; set; }
        public string TSPrivateKey { get; set; }
        public string AccessToken { get; set; }

        public string PrivateKey
        {
            // The field holds only Encrypt output, and each read decrypts it again, so the plain
            // key is never kept in a field.
            get => Rfc2898Encryptor.Decrypt(_privateKey);
            set => _privateKey = Rfc2898Encryptor.Encrypt(value);
        }


        /// <summary>
        /// A null licence type passed to the constructor falls back to this default.
        /// </summary>
        public override string Type => LicenseType ?? "Fast:Auth:Mobile:Asymmetric";
        #endregion

        #region Constructor
        public FastAuthLicense(string licenseType, string serialNumber) : base(licenseType, serialNumber)
        {
        }
        #endregion

        public override string ToString()
        {
            // With label "Phone" and serial "A1" this gives "Phone (A1)"; with no label it gives
            // just "A1".
            return string.IsNullOrEmpty(InstanceLabel) ? SerialNumber : $"{InstanceLabel} ({SerialNumber})";
        }

        public string Str => ToString();
    }
}
