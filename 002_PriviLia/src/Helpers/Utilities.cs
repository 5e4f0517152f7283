/*
 * Keeps the app's shared state in static fields and in Application.Current.Properties flags, and
 * works it from timers, pages and SDK callbacks. Login sets the logged-in flag and starts one
 * timer that logs the user out after Settings.SESSION_TIMEOUT idle seconds; a second timer asks
 * the pages to look for pending requests. Pending requests, scanned challenges and authentication
 * app links all end in OpenSignaturePage, which sets isSigning and hands the page two unstarted
 * answer tasks. Key pairs are made ahead by GenerateKeyPair and handed out once by GetKeyPair
 * under one lock, and licences and FCM tokens are copied between the app's settings and the SDK's
 * storage.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Utilities;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Services;
using PriviLia.Services.Util;
using Xamarin.Forms;
using Sdk = FastAuthSDK.Models;

namespace PriviLia.Helpers
{
    /// <summary>
    /// App-wide helpers: login state and session timeout, pending requests and app links, key
    /// pairs and signatures, and the moves of licences between the app's storage and the SDK's.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Compared with pending.Purpose; a pending with a null purpose is shown as an
        /// authentication request.
        /// </summary>
        private const string PURPOSE_TRANSACTION = "TRANSACTION_SIGNATURE";
        private const string PURPOSE_AUTHENTICATION = "AUTHENTICATION";
        private const int PENDINGS_CHECK_INTERVAL = 10; // seconds...

        /// <summary>
        /// Raised only when the logged-in state really changes, with a null sender and the new
        /// state as its argument.
        /// </summary>
        public static event EventHandler<bool> OnLoggedStatusChanged;

        private static bool LoggedIn;
        /// <summary>
        /// Moved forward by ResetSession; IsSessionExpired measures idle time from this instant.
        /// </summary>
        private static DateTime LastActivity = DateTime.UtcNow;
        /// <summary>
        /// This flag and the next one make each timer start once; later start calls find them set
        /// and return at once.
        /// </summary>
        private static bool SessionCheckStarted;
        private static bool PendingsCheckStarted;
        /// <summary>
        /// 1 while VerifyPendingSignatureAsync holds the check; switched with Interlocked so an
        /// overlapping call returns instead of querying the servers a second time.
        /// </summary>
        private static int VerifyingPendings;
        /// <summary>
        /// Set by setAppLinkRequest and read by GetAppLinkRequest; nothing in this class clears it.
        /// </summary>
        private static Uri AppLinkRequest;
        private static readonly object KeyPairLock = new object();
        /// <summary>
        /// A key pair generation made ahead of time, or null when none waits; read and replaced
        /// only under KeyPairLock.
        /// </summary>
        private static Task<AsymmetricCipherKeyPair> NextKeyPair;

        #region Login and session

        public static bool isLoggedIn()
        {
            return LoggedIn;
        }

        public static void setLoggedIn(bool loggedIn)
        {
            // Returning on an unchanged value keeps OnLoggedStatusChanged from firing twice for
            // the same state.
            if (LoggedIn == loggedIn)
            {
                return;
            }
            LoggedIn = loggedIn;
            OnLoggedStatusChanged?.Invoke(null, loggedIn);
        }

        public static bool isInLogging()
        {
            // False when no ILoginService is registered, because the null-conditional gives null
            // and null == true is false.
            return DependencyService.Get<ILoginService>()?.LoginInProgress == true;
        }

        public static void ResetSession()
        {
            LastActivity = DateTime.UtcNow;
        }

        public static bool IsSessionExpired()
        {
            // Never expired while logged out; the comparison is strict, so with SESSION_TIMEOUT
            // 300, 300 idle seconds are still valid and 300.5 expire the session.
            return isLoggedIn() && (DateTime.UtcNow - LastActivity).TotalSeconds > Settings.SESSION_TIMEOUT;
        }

        /// <summary>
        /// Starts the one session timer of the app; later calls find it running. On expiry the user
        /// is logged out and the pages are asked for a new login.
        /// </summary>
        public static void StartSessionCheck(ICloseApp closeApp, INavigationService nav)
        {
            if (SessionCheckStarted)
            {
                return;
            }
            SessionCheckStarted = true;
            // The callback returns true, so the timer keeps ticking every second; after logout it
            // does nothing until the next login sets LoggedIn again.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (IsSessionExpired())
                {
                    setLoggedIn(false);
                    DependencyService.Get<ILoginService>()?.Logout();
                    // Pages subscribed to this Page message are asked for a new login.
                    SendToPages("RequireLogin");
                }
                return true;
            });
        }

        /// <summary>
        /// Runs the login of the ILoginService in DependencyService. A refused login closes the
        /// app, after telling the user when the app is locked.
        /// </summary>
        public static async void Login(INavigationService nav, IPasswordAuth passwordAuth, IFaceAuth faceAuth, ICloseApp closeApp, IPageDialogService dialogService, Action onSuccess, IMessage messageService)
        {
            var loginService = DependencyService.Get<ILoginService>();
            // A call made while a login runs returns at once and leaves the running login to
            // finish.
            if (loginService.LoginInProgress)
            {
                return;
            }
            // Set before LoginAsync so the login runs with the caller's navigation service.
            loginService.NavigationService = nav;
            LoginMethod method;
            try
            {
                method = await loginService.LoginAsync();
            }
            catch (TaskCanceledException)
            {
                // A newer login replaced this one.
                return;
            }

            // LoginMethod.None marks a refused login; any other method counts as success.
            if (!LoginMethod.None.Equals(method))
            {
                setLoggedIn(true);
                // The session is reset before the check starts, so the first tick does not find an
                // old LastActivity and log the user straight out again.
                ResetSession();
                StartSessionCheck(closeApp, nav);
                onSuccess?.Invoke();
                SendToPages("OnPasswordVerified");
            }
            else
            {
                setLoggedIn(false);
                if (loginService.IsLocked)
                {
                    await dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_EXCEEDED_MAXIMUM_ATTEMPTS, AppResources.MSG_OK);
                }
                // The app closes in both refused cases; when locked, only after the alert has been
                // dismissed, since that alert is awaited.
                closeApp.Exit();
            }
        }

        private static void SendToPages(string message)
        {
            // When there is no MainPage the message is dropped.
            var page = Application.Current?.MainPage;
            if (page != null)
            {
                MessagingCenter.Send<Page>(page, message);
            }
        }

        #endregion

        #region Pending requests, QR codes and app links

        /// <summary>
        /// Every PENDINGS_CHECK_INTERVAL seconds, while logged in and in the foreground, asks the
        /// pages to look for pending requests.
        /// </summary>
        public static void checkPandingsPeriodically()
        {
            if (PendingsCheckStarted)
            {
                return;
            }
            PendingsCheckStarted = true;
            Device.StartTimer(TimeSpan.FromSeconds(PENDINGS_CHECK_INTERVAL), () =>
            {
                // Skipped while logged out or in the background; the callback still returns true,
                // so the timer keeps running.
                if (isLoggedIn() && Application.Current is App app && app.isRunningForeground)
                {
                    SendToPages("OnVerifyPendingsTimeout");
                }
                return true;
            });
        }

        public static void setSigning(bool signing)
        {
            // Read through GetFlag; while true, VerifyPendingSignatureAsync opens no further
            // signature page.
            Application.Current.Properties["isSigning"] = signing;
        }

        private static bool GetFlag(string key)
        {
            // A missing key, a value that is not a bool or a missing Application all read as
            // false.
            return Application.Current != null && Application.Current.Properties.TryGetValue(key, out var value) && value is bool flag && flag;
        }

        /// <summary>
        /// Opens the signature page for the first pending request not shown yet, unless a request
        /// is already being answered or a registration runs.
        /// </summary>
        public static async Task VerifyPendingSignatureAsync(INavigationService nav, ICloseApp closeApp, IPageDialogService dialogService, IMessage messageService)
        {
            // The flags are tested before Exchange, so a call stopped by a flag never takes the
            // verifying slot; Exchange then takes it atomically and returns 1 when another call
            // already holds it.
            if (GetFlag("isSigning") || GetFlag("isRegistering") || Interlocked.Exchange(ref VerifyingPendings, 1) == 1)
            {
                return;
            }
            Func<string, string, Task> alert = (title, message) => dialogService.DisplayAlertAsync(title, message, AppResources.MSG_OK);
            try
            {
                await CrossFastAuthSDK.Current.HandlePendingsAsync(pendings =>
                {
                    // The work is queued to the main thread while the callback returns at once, so
                    // the flags are tested again inside, because they may have changed before the
                    // queued action runs.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Holds the challenges already shown; the cast expects a list stored under
                        // "challenges" beforehand.
                        var shown = (IList)Application.Current.Properties["challenges"];
                        // Only the first pending not shown yet opens the page; the rest wait for a
                        // later check.
                        var pending = pendings.FirstOrDefault(p => !shown.Contains(p.Challenge));
                        if (pending == null || GetFlag("isSigning") || GetFlag("isRegistering"))
                        {
                            return;
                        }
                        // Recorded before the page opens, so the next periodic check skips this
                        // request even when the user has not answered it yet.
                        shown.Add(pending.Challenge);

                        var transaction = PURPOSE_TRANSACTION.Equals(pending.Purpose);
                        Action<string> toast = message => messageService.ShortAlert(message);
                        // An empty title falls back to the transaction or authentication title,
                        // and a null body becomes empty.
                        OpenSignaturePage(nav,
                            string.IsNullOrEmpty(pending.NotificationTitle) ? (transaction ? AppResources.TRANSACTION_TITLE : AppResources.AUTHENTICATE_TITLE) : pending.NotificationTitle,
                            pending.NotificationBody ?? string.Empty,
                            pending.Purpose ?? PURPOSE_AUTHENTICATION,
                            AnswerTask(() => CrossFastAuthSDK.Current.SignAsync(pending), transaction ? AppResources.TRANSACTION_ACCEPTED : AppResources.AUTHENTICATION_ALLOWED, toast, alert),
                            AnswerTask(() => CrossFastAuthSDK.Current.DenyAsync(pending), transaction ? AppResources.TRANSACTION_DENIED : AppResources.AUTHENTICATION_DENIED, toast, alert));
                    });
                    return Task.CompletedTask;
                }, null);
            }
            catch (Exception e)
            {
                // Errors are mapped by ErrorMessage, with a server connection failure as the
                // fallback text.
                Device.BeginInvokeOnMainThread(() => alert(AppResources.ERROR_TITLE, ErrorMessage(e, AppResources.ERROR_SERVER_CONNECTION_FAILURE)));
            }
            finally
            {
                // Released in finally, so an exception does not leave every later check returning
                // at the guard.
                Interlocked.Exchange(ref VerifyingPendings, 0);
            }
        }

        /// <summary>
        /// Shows a scanned authentication challenge on the signature page when a licence here can
        /// answer it.
        /// </summary>
        public static void SignQRSessionKey(INavigationService nav, IPageDialogService dialogService, string base64Challenge, ICloseApp closeApp)
        {
            // The task is discarded; SignAuthenticationChallengeAsync catches its own exceptions
            // and reports them through the alert.
            _ = SignAuthenticationChallengeAsync(nav, (title, message) => dialogService.DisplayAlertAsync(title, message, AppResources.MSG_OK), base64Challenge);
        }

        private static async Task SignAuthenticationChallengeAsync(INavigationService nav, Func<string, string, Task> alert, string base64Challenge)
        {
            try
            {
                var challenge = await Sdk.AuthenticationChallenge.FromBase64Async(base64Challenge);
                // When no licence here can answer the challenge, the user gets the
                // no-matching-signature alert and no page opens.
                if (!await CrossFastAuthSDK.Current.IsValidAsync(challenge))
                {
                    Device.BeginInvokeOnMainThread(() => alert(AppResources.ERROR_TITLE, AppResources.ERROR_NO_MATCHING_SIGNATURE));
                    return;
                }

                // A deep link is told apart only for the request it brought.
                var deeplink = Application.Current is App app && app.launchMethod == LaunchMethod.DEEPLINK;
                if (deeplink)
                {
                    ((App)Application.Current).launchMethod = LaunchMethod.MANUAL;
                }
                // Answers to a scanned or linked challenge are reported in an alert under the
                // authenticate title, while pending requests use a short toast.
                Action<string> notify = message => alert(AppResources.AUTHENTICATE_TITLE, message);
                Device.BeginInvokeOnMainThread(() => OpenSignaturePage(nav,
                    AppResources.AUTHENTICATE_TITLE,
                    challenge.Data.RegistrationUrl?.Host ?? string.Empty,
                    PURPOSE_AUTHENTICATION,
                    AnswerTask(() => CrossFastAuthSDK.Current.SignAsync(challenge), deeplink ? AppResources.DEEPLINK_AUTHENTICATION_ALLOWED : AppResources.AUTHENTICATION_ALLOWED, notify, alert),
                    AnswerTask(() => CrossFastAuthSDK.Current.DenyAsync(challenge), deeplink ? AppResources.DEEPLINK_AUTHENTICATION_DENIED : AppResources.AUTHENTICATION_DENIED, notify, alert)));
            }
            catch (InvalidChallengeException)
            {
                // A challenge that does not parse is reported as an invalid QR code, also when it
                // came from an app link.
                Device.BeginInvokeOnMainThread(() => alert(AppResources.ERROR_TITLE, AppResources.ERROR_INVALID_QRCODE));
            }
            catch (Exception e)
            {
                Device.BeginInvokeOnMainThread(() => alert(AppResources.ERROR_TITLE, ErrorMessage(e, AppResources.ERROR_SIGN_FAILED)));
            }
        }

        /// <summary>
        /// The parameters SignaturePageViewModel reads. It runs allowTask or denyTask, unstarted,
        /// once the user has chosen.
        /// </summary>
        private static void OpenSignaturePage(INavigationService nav, string title, string body, string purpose, Task allowTask, Task denyTask)
        {
            // Set before navigating, so the periodic pending check stops opening pages while this
            // one is shown.
            setSigning(true);
            var parameters = new NavigationParameters
            {
                { "title", title },
                { "body", body },
                { "purpose", purpose },
                { "allowTask", allowTask },
                { "denyTask", denyTask }
            };
            nav.NavigateAsync("SignaturePage", parameters, true, false);
        }

        /// <summary>
        /// An unstarted task that sends the answer and then tells the user how it went.
        /// </summary>
        private static Task AnswerTask(Func<Task> answer, string doneMessage, Action<string> notify, Func<string, string, Task> alert)
        {
            // new Task makes a cold task that does nothing until the signature page starts it;
            // started once, it runs the answer and its report on its own thread.
            return new Task(() =>
            {
                try
                {
                    // GetResult blocks this task's thread until the SDK answer completes and
                    // rethrows the original exception, not an AggregateException, so ErrorMessage
                    // sees its real type.
                    answer().GetAwaiter().GetResult();
                    Device.BeginInvokeOnMainThread(() => notify(doneMessage));
                }
                catch (Exception e)
                {
                    Device.BeginInvokeOnMainThread(() => alert(AppResources.ERROR_TITLE, ErrorMessage(e, AppResources.ERROR_SIGN_FAILED)));
                }
            });
        }

        private static string ErrorMessage(Exception e, string otherwise)
        {
            // For example a TaskCanceledException from a timed-out request gives the connection
            // failure text, an IxranixException shows its own message, and any other type gets the
            // caller's fallback text.
            switch (e)
            {
                case RegisteredLicenseNotFoundException _:
                    return AppResources.ERROR_NO_MATCHING_SIGNATURE;
                case HttpRequestException _:
                case TaskCanceledException _:
                    return AppResources.ERROR_SERVER_CONNECTION_FAILURE;
                case IxranixException _:
                    return e.Message;
                default:
                    return otherwise;
            }
        }

        public static void setAppLinkRequest(Uri uri)
        {
            AppLinkRequest = uri;
        }

        public static Uri GetAppLinkRequest()
        {
            return AppLinkRequest;
        }

        /// <summary>
        /// A registration link opens the registration page as a scanned one does; an
        /// authentication link is answered as a scanned challenge is.
        /// </summary>
        public static void HandleAppLinkRequest(Uri uri, INavigationService nav)
        {
            Func<string, string, Task> alert = (title, message) => Application.Current.MainPage.DisplayAlert(title, message, AppResources.MSG_OK);
            // The SDK's configured path is tried before "link", so a URI valid under both is read
            // with the configured path.
            var registrationPath = new[] { SDKConfiguration.REGISTRATION_LINK_PATH, "link" }
                .FirstOrDefault(path => Sdk.RegistrationLink.IsValidRegistrationLink(uri, Settings.USE_FIREBASE_DYNLINKS, path));
            if (registrationPath != null)
            {
                var registrationLink = Sdk.RegistrationLink.From(uri, Settings.USE_FIREBASE_DYNLINKS, registrationPath);
                Device.BeginInvokeOnMainThread(() =>
                {
                    var parameters = new NavigationParameters();
                    // The server URL is passed only when whitelisted; otherwise the registration
                    // page gets the session and code without a server.
                    if (registrationLink.Server != null && IxranixWhiteList.IsWhiteListed(registrationLink.Server.ToString()))
                    {
                        parameters.Add("RegistrationURL", registrationLink.Server.ToString());
                    }
                    // Session and code travel under the Username and Password keys that the
                    // registration page reads.
                    parameters.Add("Username", registrationLink.Session);
                    parameters.Add("Password", registrationLink.Code);
                    nav.NavigateAsync("RegistrationPage", parameters);
                });
            }
            else if (Sdk.AuthenticationLink.IsValidAuthenticationLink(uri))
            {
                ((App)Application.Current).launchMethod = LaunchMethod.DEEPLINK;
                _ = SignAuthenticationChallengeAsync(nav, alert, Sdk.AuthenticationLink.From(uri).Challenge.Base64Challenge);
            }
            else
            {
                // Any URI that is neither a registration link nor an authentication link only
                // shows the invalid entry point alert.
                Device.BeginInvokeOnMainThread(() => alert(AppResources.ERROR_TITLE, AppResources.ERROR_INVALID_ENTRY_POINT));
            }
        }

        #endregion

        #region Keys and signatures

        /// <summary>
        /// Starts making an RSA 2048 key pair in the background, unless one is already made or
        /// being made.
        /// </summary>
        public static void GenerateKeyPair()
        {
            lock (KeyPairLock)
            {
                // At most one pair waits at a time; a call made while one is pending or finished
                // does nothing.
                if (NextKeyPair != null)
                {
                    return;
                }
                NextKeyPair = BouncyCastleUtilities.GenerateKeyPairAsync();
                if (Application.Current != null)
                {
                    // Flag for the rest of the app while a pair waits; GetKeyPair removes it when
                    // it takes the pair.
                    Application.Current.Properties["GeneratingKeyPair"] = true;
                }
            }
        }

        /// <summary>
        /// Hands out the key pair made by GenerateKeyPair (a new one when there is none), waiting
        /// for it; null when making it failed.
        /// </summary>
        public static AsymmetricCipherKeyPair GetKeyPair()
        {
            Task<AsymmetricCipherKeyPair> keyPair;
            lock (KeyPairLock)
            {
                // Takes the waiting generation, or starts a fresh one, and empties the slot inside
                // the lock, so each pair is handed out once.
                keyPair = NextKeyPair ?? BouncyCastleUtilities.GenerateKeyPairAsync();
                NextKeyPair = null;
                Application.Current?.Properties.Remove("GeneratingKeyPair");
            }
            try
            {
                // Waits outside the lock, so GenerateKeyPair is not held up while generation runs;
                // the calling thread blocks until the pair is ready.
                return keyPair.GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // Any generation failure becomes null, which callers must check before using the
                // pair.
                return null;
            }
        }

        /// <summary>
        /// SHA256withRSA signature of data, as base64 and as bytes.
        /// </summary>
        public static (string, byte[]) Sign(byte[] data, AsymmetricKeyParameter privateKey)
        {
            var signature = BouncyCastleUtilities.Sign(privateKey, data);
            return (Convert.ToBase64String(signature), signature);
        }

        public static bool Verify(byte[] data, AsymmetricKeyParameter publicKey, byte[] signature)
        {
            return BouncyCastleUtilities.Verify(publicKey, data, signature);
        }

        /// <summary>
        /// PEM certification request for CN=serialNumber, signed with privateKey.
        /// </summary>
        public static string GenerateCSR(AsymmetricKeyParameter privateKey, AsymmetricKeyParameter publicKey, string serialNumber)
        {
            // The two keys are joined into one pair because the request is built from a pair; the
            // subject takes the serial number.
            return BouncyCastleUtilities.ToPEM(BouncyCastleUtilities.CSR(serialNumber, new AsymmetricCipherKeyPair(publicKey, privateKey)));
        }

        /// <summary>
        /// length characters drawn uniformly from chars by a cryptographic random generator.
        /// </summary>
        public static string RandomString(string chars, int length)
        {
            var result = new char[length];
            // Bytes at or above limit are dropped so that every character is equally likely.
            int limit = 256 - 256 % chars.Length;
            var buffer = new byte[1];
            using (var rng = RandomNumberGenerator.Create())
            {
                // i moves forward only on accepted bytes, so the loop draws until length
                // characters are filled; a length of 0 gives an empty string.
                for (int i = 0; i < length;)
                {
                    rng.GetBytes(buffer);
                    // With 62 characters, 256 % 62 = 8 and limit = 248; bytes 248 to 255 are drawn
                    // again, so each character is hit by exactly 4 of the 248 accepted byte
                    // values.
                    if (buffer[0] < limit)
                    {
                        result[i++] = chars[buffer[0] % chars.Length];
                    }
                }
            }
            return new string(result);
        }

        private static string ToBase64(AsymmetricKeyParameter publicKey)
        {
            // DER SubjectPublicKeyInfo in base64, the form PublicKeyFactory.CreateKey reads back
            // in MigrateAsync; the private key uses PrivateKeyInfo for PrivateKeyFactory in the
            // same way.
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).ToAsn1Object().GetDerEncoded());
        }

        private static string PrivateToBase64(AsymmetricKeyParameter privateKey)
        {
            return Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey).ToAsn1Object().GetDerEncoded());
        }

        #endregion

        #region Migration between the SDK's licences and the app's

        public static Models.FastAuthLicense Migrate(Sdk.FastAuthLicense license)
        {
            // The app copy is always marked confirmed, whatever the SDK licence says.
            return new Models.FastAuthLicense(license.LicenseType, license.SerialNumber)
            {
                ServerUrl = license.ServerUrl?.ToString(),
                ServerPublicKey = license.ServerPublicKey == null ? null : ToBase64(license.ServerPublicKey),
                InstanceLabel = license.InstanceLabel,
                FcmToken = license.FcmToken,
                FcmSenderId = license.FcmSenderId,
                PublicKey = ToBase64(license.KeyPair.Public),
                PrivateKey = PrivateToBase64(license.KeyPair.Private),
                TSPublicKey = ToBase64(license.TSKeyPair.Public),
                TSPrivateKey = PrivateToBase64(license.TSKeyPair.Private),
                AccessToken = license.AccessToken,
                Confirmed = true
            };
        }

        public static Models.TOTPLicense Migrate(Sdk.TOTPLicense license)
        {
            return new Models.TOTPLicense(license.LicenseType, license.SerialNumber, license.Key, license.Issuer)
            {
                Username = license.Username,
                Confirmed = true
            };
        }

        /// <summary>
        /// The SDK licence to save for an app licence; null when the SDK already holds that serial.
        /// </summary>
        public static async Task<Sdk.License> MigrateAsync(Models.TOTPLicense license)
        {
            // A serial already held by the SDK gives null, so MigrateToSDKAsync does not overwrite
            // the SDK's licence.
            if (await CrossFastAuthSDK.Current.Storage.GetLicenseAsync(license.SerialNumber) != null)
            {
                return null;
            }
            return new Sdk.TOTPLicense(license.LicenseType, license.SerialNumber)
            {
                Key = license.Key,
                Issuer = license.Issuer,
                Username = license.Username,
                Confirmed = license.Confirmed
            };
        }

        private static async Task<Sdk.License> MigrateAsync(Models.FastAuthLicense license)
        {
            if (await CrossFastAuthSDK.Current.Storage.GetLicenseAsync(license.SerialNumber) != null)
            {
                return null;
            }
            // Empty server fields become null; bad base64 or key data throws here and is caught in
            // MigrateToSDKAsync.
            return new Sdk.FastAuthLicense(license.LicenseType, license.SerialNumber)
            {
                ServerUrl = string.IsNullOrEmpty(license.ServerUrl) ? null : new Uri(license.ServerUrl),
                ServerPublicKey = string.IsNullOrEmpty(license.ServerPublicKey) ? null : PublicKeyFactory.CreateKey(Convert.FromBase64String(license.ServerPublicKey)),
                InstanceLabel = license.InstanceLabel,
                FcmToken = license.FcmToken,
                FcmSenderId = license.FcmSenderId,
                KeyPair = new AsymmetricCipherKeyPair(PublicKeyFactory.CreateKey(Convert.FromBase64String(license.PublicKey)), PrivateKeyFactory.CreateKey(Convert.FromBase64String(license.PrivateKey))),
                TSKeyPair = new AsymmetricCipherKeyPair(PublicKeyFactory.CreateKey(Convert.FromBase64String(license.TSPublicKey)), PrivateKeyFactory.CreateKey(Convert.FromBase64String(license.TSPrivateKey))),
                AccessToken = license.AccessToken,
                Confirmed = license.Confirmed
            };
        }

        /// <summary>
        /// Copies every app licence that the SDK storage lacks into it.
        /// </summary>
        public static async Task MigrateToSDKAsync()
        {
            // Each licence is copied in its own try, so one failure does not stop the rest.
            foreach (var license in Settings.AllLicenses())
            {
                try
                {
                    // Every licence that is not a FastAuth licence is cast to a TOTP licence; a
                    // licence of another type throws here and is skipped by the catch.
                    var sdkLicense = license is Models.FastAuthLicense fastAuth ? await MigrateAsync(fastAuth) : await MigrateAsync((Models.TOTPLicense)license);
                    if (sdkLicense != null)
                    {
                        await CrossFastAuthSDK.Current.Storage.SaveLicenseAsync(sdkLicense, true);
                    }
                }
                catch (Exception)
                {
                    // A licence whose keys cannot be read stays in the app's storage only.
                }
            }
        }

        #endregion

        #region FCM tokens

        /// <summary>
        /// Sends the device's current FCM tokens to the servers and writes the new ones to the app
        /// licences.
        /// </summary>
        public static async void HandleFCMTokenUpdate(IFirebaseServiceId firebase, IMessage messageService)
        {
            try
            {
                // A result with an ERROR status and a thrown exception both lead to the same
                // toast.
                if (!await UpdateFCMTokensAsync(firebase, null))
                {
                    Device.BeginInvokeOnMainThread(() => messageService.ShortAlert(AppResources.ERROR_FCM_TOKEN_RETRIEVAL));
                }
            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(() => messageService.ShortAlert(AppResources.ERROR_FCM_TOKEN_RETRIEVAL));
            }
        }

        /// <summary>
        /// Drops the FCM token of the licence's sender, so that a new one is made, and registers
        /// the new one with the server.
        /// </summary>
        public static async Task ClearFCMTokenAsync(string serialNumber, IFirebaseServiceId firebase, IMessage messageService)
        {
            var updated = false;
            try
            {
                if (await CrossFastAuthSDK.Current.Storage.GetLicenseAsync(serialNumber) is Sdk.FastAuthLicense license)
                {
                    // Only FastAuth licences reach this point; an unknown serial or a TOTP licence
                    // leaves updated false and shows the error toast.
                    firebase.DeleteToken(license.FcmSenderId, "FCM");
                    // All licences are updated, but success is judged only for this serial.
                    updated = await UpdateFCMTokensAsync(firebase, serialNumber);
                }
            }
            catch (Exception)
            {
                // Told to the user below as a failed update.
            }
            // A toast is shown in every case, success or failure.
            Device.BeginInvokeOnMainThread(() => messageService.ShortAlert(updated ? AppResources.FCM_TOKEN_UPDATED_SUCCESSFULLY : AppResources.FCM_TOKEN_RETRIEVE_ERROR));
        }

        /// <summary>
        /// Without serialNumber: true when no licence failed; with it: true when that licence got
        /// its new token.
        /// </summary>
        private static async Task<bool> UpdateFCMTokensAsync(IFirebaseServiceId firebase, string serialNumber)
        {
            // The SDK asks the provider for a token per sender id, which it fetches from the given
            // firebase service.
            var results = await CrossFastAuthSDK.Current.UpdateFCMTokenAsync(senderId => firebase.GetTokenAsync(senderId, "FCM"));
            foreach (var result in results.Where(r => r.Status == Sdk.UpdateFCMTokenStatus.SUCCESS))
            {
                // Matched by serial number; an SDK licence with no app copy is updated in the SDK
                // only.
                var local = Settings.Tokens().FirstOrDefault(t => t.SerialNumber.Equals(result.License.SerialNumber));
                if (local != null)
                {
                    // The app's token entry is found by its private key, so the new token is
                    // stored on that licence.
                    Settings.UpdateFCMToken(local.PrivateKey, result.License.FcmToken);
                }
            }
            // For example, results SUCCESS and ERROR give false without a serial, and true with
            // the serial of the SUCCESS licence; with no results at all, the first form gives true
            // and the second false.
            return serialNumber == null
                ? results.All(r => r.Status != Sdk.UpdateFCMTokenStatus.ERROR)
                : results.Any(r => r.License.SerialNumber.Equals(serialNumber) && r.Status == Sdk.UpdateFCMTokenStatus.SUCCESS);
        }

        #endregion
    }
}
