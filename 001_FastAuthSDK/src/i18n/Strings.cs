/*
 * Settable user-facing messages with English defaults, plus a SignatureErrors dictionary that
 * starts empty and is keyed by the constants in SignatureErrorKeys. Callers can replace any of
 * these values to change the displayed text.
 */
using System.Collections.Generic;
using FastAuthSDK.Models;

namespace FastAuthSDK.i18n
{
    public static class Strings
    {
        public static string UnexpectedIxranixError { get; set; } = "An error has occurred while communicating with the server. Please check your connection.";
        public static string RegisteredLicenseNotFound { get; set; } = "Could not verify the requesting server signature";
        public static string InvalidCertificateError { get; set; } = "Invalid or expired security certificate";

        /// <summary>
        /// Translated or descriptive strings
        /// </summary>
        public static Dictionary<string, string> SignatureErrors { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Keys to access the signature error dictionary
        /// </summary>
        public class SignatureErrorKeys
        {
            /// <summary>
            /// A public static field rather than a const, so it can be reassigned; its value equals
            /// its own name.
            /// </summary>
            public static string CHALLENGE_NOT_FOUND_OR_SIGNED = "CHALLENGE_NOT_FOUND_OR_SIGNED";

        }
    }
}
