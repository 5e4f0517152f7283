/*
 * Process-wide mutable settings read by other SDK code. For example, AuthenticationLink.From falls
 * back to AUTHENTICATION_LINK_PATH when no path is passed.
 */
using System;
namespace FastAuthSDK
{
    public static class SDKConfiguration
    {
        /// <summary>
        /// The default formatter returns null for every username.
        /// </summary>
        public static Func<string, string> UsernameFormatInStorage = (username) =>
        {
            return null;
        };

        // Use this static fields to override default settings
        public static int HTTP_TIMEOUT = 30;
        public static int MAX_TIMEOUT_ATTEMPTS = 3;
        public static bool DEBUG = false;
        public static bool USE_FIREBASE_DYN_LINKS = false;
        public static string REGISTRATION_LINK_PATH = "reg";
        public static string AUTHENTICATION_LINK_PATH = "authenticate";
    }
}
