/*
 * Base license model with a type and serial number, a confirmation flag, an optional
 * HTTPS-certificate setting and a free tag; it declares PropertyChanged for binding.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace FastAuthSDK.Models
{
    public class License : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string LicenseType { get; }
        public string SerialNumber { get; }

        public bool Confirmed { get; set; }
        
        public bool? AllowsAnyHTTPSCertificate { get; set; }

        public string tag { get; set; }
        
        /// <summary>
        /// Subclasses override Type; the base reports "UNDEFINED".
        /// </summary>
        public virtual string Type => "UNDEFINED";

        public License(string licenseType, string serialNumber)
        {
            SerialNumber = serialNumber;
            LicenseType = licenseType;
        }

        /// <summary>
        /// Equality depends on SerialNumber alone, so two licenses with the same serial but
        /// different types or flags compare equal; GetHashCode uses the same field to stay
        /// consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            var license = obj as License;
            return license != null &&
                   SerialNumber == license.SerialNumber;
        }

        public override int GetHashCode()
        {
            return 425928964 + EqualityComparer<string>.Default.GetHashCode(SerialNumber);
        }
    }
}
