/*
 * Holds the app's fixed configuration constants and keeps its registered licenses, local PIN hash
 * and PIN attempt counter in Xamarin.Essentials SecureStorage, reading each value synchronously by
 * blocking on the async call. FastAuth and TOTP licenses are stored as two JSON lists under
 * separate keys and loaded lazily into static caches by Tokens() and TOTPLicenses(). Every method
 * that changes licenses gets the list through those accessors, edits it, writes the whole list
 * back as JSON and then points the cache at the edited list, so later reads skip storage. Reset()
 * wipes storage and both caches together.
 */
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using Newtonsoft.Json;
using PriviLia.Models;
using PriviLia.Services;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;

namespace PriviLia.Helpers
{
    // This class is helper for using app settings...
    public static class Settings
    {
        // Defaults
        public const string REGISTRATION_URL = "https://mdm.portal.example/";
        public const bool REGISTRATION_ALLOW_DEEPLINK = true;
        public const bool ALLOW_MANUAL_REGISTRATION = false;
        public const int APPLICATION_PIN_MAX_ATTEMPTS = 10; // wrong PIN attempts (Max PIN wrong attempts + 1)
        public const int PIN_LEN = 4; // PIN length
        public const int SESSION_TIMEOUT = 240; // seconds...
        public const bool SHOW_REGISTRATION_PAGE_IF_NO_DEVICES = true; // show/hide registration Qr-Code generator
        public const bool OPEN_QRCODE_SCANNER_IF_NO_DEVICES = true; // open QR-Code scanner if no device registered
        public const bool SHOW_REGISTERED_DEVICES_INFO_ON_MAIN_SCREEN = true;
        public const bool ALLOW_TOTP_QR_REGISTRATION = true;
        public const bool CHECK_SERVER_SSL_CERT = true;
        public const int HTTP_TIMEOUT = 10; // seconds...
        public const bool USE_FIREBASE_DYNLINKS = false; // Set true to enable...
        public const bool INTERNAL_PROTECTION_REQUIRED = true;


        // Info section
        public const string APP_NAME = "Portal Key";
        public const string APP_VENDOR = "Northwind Labs";
        public const string APP_VERSION = "2.77.1";
        public const string APP_VENDOR_URL = null; // set null to System default

        // SecureStorage Keys
        public const string SECURE_STORAGE_KEY_APPLICATION_PIN = "LOCAL_PIN"; // Encrypted parameter for local pin...
        public const string SECURE_STORAGE_KEY_APPLICATION_PIN_ATTEMPTS_LEFT = "PIN_ATTEMPTS"; // Attemps left for local pin...
        public const string SECURE_STORAGE_KEY_TOKENS = "TOKENS"; // List of registered tokens...
        public const string SECURE_STORAGE_KEY_TOTP_LICENSES = "TOTP_LICENSES"; // List of registered tokens...
        public const string SECURE_STORAGE_KEY_KEY_PAIRS = "KEY_PAIRS";

        /// <summary>
        /// Cached license lists; null means not yet read from SecureStorage, in which case Tokens()
        /// or TOTPLicenses() loads them and stores them here.
        /// </summary>
        private static IList<FastAuthLicense>? _fastAuthTokens = null;
        private static IList<TOTPLicense>? _totpTokens = null;


        public const QRReaders QR_READER = QRReaders.ZXING;

        // QR Reader settings...
        public const string SCANDIT_APP_KEY = "<SCANDIT_APP_KEY>";

        /// <summary>
        /// Clears the caches as well as storage; without that, Tokens() and TOTPLicenses() would
        /// keep returning the lists from before the wipe.
        /// </summary>
        public static void Reset()
        {
            SecureStorage.RemoveAll();
            _fastAuthTokens = null;
            _totpTokens = null;
        }

        public static string? ApplicationPIN
        {
            get
            {
                return SecureStorage.GetAsync(SECURE_STORAGE_KEY_APPLICATION_PIN).Result;
            }

            // Only a hash from PasswordHash.CreateHash is stored, so the getter yields that hash
            // string, not the PIN; a null or empty value deletes the entry.
            set
            {
                if (!string.IsNullOrEmpty(value)) { SecureStorage.SetAsync(SECURE_STORAGE_KEY_APPLICATION_PIN, PasswordHash.CreateHash(value!)); }
                else { SecureStorage.Remove(SECURE_STORAGE_KEY_APPLICATION_PIN); }
            }
        }

        public static int ApplicationPINAttemptsLeft
        {
            // With no stored value the count starts at APPLICATION_PIN_MAX_ATTEMPTS (10); the
            // value is kept as a decimal string, so anything non-numeric under that key makes
            // int.Parse throw.
            get
            {
                var attempts = SecureStorage.GetAsync(SECURE_STORAGE_KEY_APPLICATION_PIN_ATTEMPTS_LEFT).Result;

                if (attempts == null) { return Settings.APPLICATION_PIN_MAX_ATTEMPTS; }
                else { return int.Parse(attempts); }
            }

            set
            {
                SecureStorage.SetAsync(SECURE_STORAGE_KEY_APPLICATION_PIN_ATTEMPTS_LEFT, value.ToString());
            }
        }

        /// <summary>
        /// Tokens() returns the cached list itself, so Add changes the cache directly; no duplicate
        /// check happens here, which IsAlreadyRegisteredToken can do beforehand.
        /// </summary>
        public static void RegisterLicense(FastAuthLicense license)
        {
            var tokens = Tokens();
            tokens.Add(license);
            SecureStorage.SetAsync(SECURE_STORAGE_KEY_TOKENS, JsonConvert.SerializeObject(tokens));
            _fastAuthTokens = tokens;
        }

        public static void RegisterLicense(TOTPLicense license)
        {
            var tokens = TOTPLicenses();
            tokens.Add(license);
            SecureStorage.SetAsync(SECURE_STORAGE_KEY_TOTP_LICENSES, JsonConvert.SerializeObject(tokens));
            _totpTokens = tokens;
        }

        public static bool IsAlreadyRegisteredToken(string serialNumber)
        {
            // Searches both license lists; SingleOrDefault throws InvalidOperationException if
            // more than one license has this serial number.
            var s = AllLicenses().SingleOrDefault(r => r.SerialNumber.Equals(serialNumber));

            if (s == null)
            { return false; }
            else { return true; }
        }

        /// <summary>
        /// Removes the serial number from both lists; the license's type decides which list is also
        /// narrowed by PublicKey or Key, the other getting null. The SDK's own copy is then deleted
        /// by serial number without awaiting the result.
        /// </summary>
        public static void RemoveToken(IFirebaseServiceId firebaseService, string serialNumber, bool deleteFirebaseToken = true, License? license = null)
        {
            RemoveToken(Tokens(), firebaseService, serialNumber, deleteFirebaseToken, license is FastAuthLicense ? ((FastAuthLicense)license).PublicKey : null);
            RemoveToken(TOTPLicenses(), serialNumber, license is TOTPLicense ? ((TOTPLicense)license).Key : null);
            _ = CrossFastAuthSDK.Current.Storage.DeleteLicenseAsync(serialNumber);
        }

        private static void RemoveToken(IList<TOTPLicense> pLicenses, string serialNumber, string? key)
        {
            // Works on a List copy so RemoveAll is available; the copy replaces the cache only
            // when something matched, otherwise storage and cache stay untouched.
            var licenses = pLicenses.ToList();
            IEnumerable<TOTPLicense> matching = licenses.Where(license => license.SerialNumber.Equals(serialNumber));
            if (key != null) { matching = licenses.Where(license => license.Key.Equals(key)); }

            if (matching.Count() > 0)
            {
                foreach (TOTPLicense itemToRemove in matching.ToList())
                {
                    // Removal goes by Key, so every entry sharing a matched license's key is
                    // dropped, not just the matched one.
                    licenses.RemoveAll(item => item.Key.Equals(itemToRemove.Key));
                }

                SecureStorage.SetAsync(SECURE_STORAGE_KEY_TOTP_LICENSES, JsonConvert.SerializeObject(licenses));
                _totpTokens = licenses;
            }
        }

        private static void RemoveToken(IList<FastAuthLicense> pLicenses, IFirebaseServiceId firebaseService, string serialNumber, bool deleteFirebaseToken = true, string? publicKey = null)
        {
            var licenses = pLicenses.ToList();
            IEnumerable<FastAuthLicense> matching = licenses.Where(license => license.SerialNumber.Equals(serialNumber));
            // Narrows the serial-number matches to those with this public key; removal below then
            // drops every license with a matched PublicKey.
            if (publicKey != null) { matching = matching.Where(license => license.PublicKey.Equals(publicKey)); }

            if (matching.Count() > 0)
            {
                foreach (FastAuthLicense itemToRemove in matching.ToList())
                {
                    licenses.RemoveAll(item => item.PublicKey.Equals(itemToRemove.PublicKey));

                    // The FCM registration is deleted only when no remaining license uses the same
                    // FcmToken: with two licenses sharing token T, removing the first keeps T,
                    // removing the second deletes it.
                    if (deleteFirebaseToken && itemToRemove.FcmToken != null && licenses.Where(t => itemToRemove.FcmToken.Equals(t.FcmToken)).Count() == 0)
                    {
                        firebaseService.DeleteToken(itemToRemove.FcmSenderId, "FCM");
                    }
                }

                SecureStorage.SetAsync(SECURE_STORAGE_KEY_TOKENS, JsonConvert.SerializeObject(licenses));
                _fastAuthTokens = licenses;
            }
        }

        /// <summary>
        /// Every license whose PrivateKey matches gets the new FCM token, both in this list and in
        /// the SDK's stored copy, which is read by blocking and saved without awaiting. The list is
        /// written back even when nothing matched.
        /// </summary>
        public static void UpdateFCMToken(string privateKey, string newFCMToken)
        {
            var licenses = Tokens();

            foreach (FastAuthLicense license in licenses)
            {
                if (license.PrivateKey.Equals(privateKey))
                {
                    if (license.FcmToken != newFCMToken)
                    {
                        // Update local FCM token to (Token rotation) the new one... 
                        license.FcmToken = newFCMToken;
                    }

                    // Set the same token from sdk storage...
                    var sdkLicense = CrossFastAuthSDK.Current.Storage.GetLicenseAsync(license.SerialNumber).GetAwaiter().GetResult();
                    if (sdkLicense != null && sdkLicense is FastAuthSDK.Models.FastAuthLicense sdkFLicense)
                    {
                        // Update local FCM token to (Token rotation) the new one... 
                        sdkFLicense.FcmToken = newFCMToken;
                        _ = CrossFastAuthSDK.Current.Storage.SaveLicenseAsync(sdkFLicense, true);
                    }
                }
            }

            SecureStorage.SetAsync(SECURE_STORAGE_KEY_TOKENS, JsonConvert.SerializeObject(licenses));
            _fastAuthTokens = licenses;
        }

        /// <summary>
        /// Points every license with this server public key at the new URL, then saves the whole
        /// list whether or not anything changed.
        /// </summary>
        public static void UpdateServerURL(string serverPublicKey, string newServerURL)
        {
            var licenses = Tokens();

            foreach (FastAuthLicense license in licenses)
            {
                if (license.ServerPublicKey.Equals(serverPublicKey))
                {
                    if (!license.ServerUrl.Equals(newServerURL)) { license.ServerUrl = newServerURL; }
                }
            }

            SecureStorage.SetAsync(SECURE_STORAGE_KEY_TOKENS, JsonConvert.SerializeObject(licenses));
            _fastAuthTokens = licenses;
        }

        public static IList<FastAuthLicense> Tokens()
        {
            // After the first call the same list instance is returned each time, so callers that
            // edit it change the cache; an absent key caches an empty list so storage is not read
            // again.
            if (_fastAuthTokens != null) { return _fastAuthTokens; }

            var tokens = SecureStorage.GetAsync(SECURE_STORAGE_KEY_TOKENS).Result;

            if (tokens != null) { return _fastAuthTokens = JsonConvert.DeserializeObject<IList<FastAuthLicense>>(tokens); }

            var list = new List<FastAuthLicense>();
            _fastAuthTokens = list;
            return list;
        }

        public static IList<TOTPLicense> TOTPLicenses()
        {
            // Same lazy loading and caching as Tokens(), for the TOTP list.
            if (_totpTokens != null) { return _totpTokens; }

            var tokens = SecureStorage.GetAsync(SECURE_STORAGE_KEY_TOTP_LICENSES).Result;

            if (tokens != null) { return _totpTokens = JsonConvert.DeserializeObject<IList<TOTPLicense>>(tokens); }

            var list = new List<TOTPLicense>();
            _totpTokens = list;
            return list;
        }

        public static IList<License> AllLicenses()
        {
            // Builds a new list on each call, FastAuth licenses first and then TOTP, so changes to
            // it do not reach the caches.
            var all = new List<License>();
            all.AddRange(Tokens());
            all.AddRange(TOTPLicenses());
            return all;
        }

        public static bool IsRegistered()
        {
            // True when either list holds at least one license.
            return AllLicenses().Count > 0;
        }
    }
}
