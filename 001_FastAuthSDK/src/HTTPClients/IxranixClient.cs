/*
 * Talks to one registration and signing server over HTTP. RegisterAsync logs in with a username
 * and password, then runs two loops side by side: one registers Fast Auth licenses (key pairs, a
 * CSR and a signed challenge), the other registers TOTP licenses (a generated one-time code). Each
 * loop stops when the server answers 404. The Sign and Deny overloads turn a challenge and its
 * signatures into a JSON payload, and all of them end in one POST helper that maps HTTP status
 * codes to SDK exceptions. Every call shares one HttpClient whose DefaultRequestHeaders most
 * methods clear or overwrite before sending. A static stack of key-pair generation tasks started
 * in advance is refilled after each Fast Auth registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using FastAuthSDK.Exceptions;
using FastAuthSDK.i18n;
using FastAuthSDK.Json;
using FastAuthSDK.Models;
using FastAuthSDK.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xamarin.Essentials;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;
using SignatureException = FastAuthSDK.Exceptions.SignatureException;

namespace FastAuthSDK.HTTPClients
{
    /// <summary>
    /// An instance keeps only the server URL, the HTTPS pinning settings and one HttpClient. The
    /// access tokens used by each call are passed in as arguments, so one instance can serve calls
    /// made with different tokens.
    /// </summary>
    public class IxranixClient : IIxranixClient
    {
        private const string AUTHENTICATION_URI = "/api/v1/mobile/registration/authenticate/";

        private const string FAST_AUTH_DATA_URI = "/api/v1/mobile/registration/devices/Fast:Auth:Mobile:Asymmetric/";
        /// <summary>
        /// String.Format puts the license serial number into {0}. For serial "ABC123" this gives
        /// ".../Fast:Auth:Mobile:Asymmetric/ABC123/confirmation/".
        /// </summary>
        private const string FAST_AUTH_CONFIRMATION_URI = "/api/v1/mobile/registration/devices/Fast:Auth:Mobile:Asymmetric/{0}/confirmation/";
        private const string TOTP_CONFIRMATION_URI = "/api/v1/mobile/registration/devices/TOTP:Mobile/{0}/confirmation/";
        private const string TOTP_DATA_URI = "/api/v1/mobile/registration/devices/TOTP:Mobile/";

        /// <summary>
        /// Sign and deny endpoints exist in pairs for each challenge kind. Every one of them is
        /// posted through SignDenyAsync(path, payload), which clears all default headers first, so
        /// these requests carry no bearer token.
        /// </summary>
        private const string TRANSACTION_SIGNATURE_URI = "/api/v1/mobile/sign_transaction/";
        private const string AUTHENTICATION_SIGNATURE_URI = "/api/v1/mobile/sign/";
        private const string TRANSACTION_SIGNATURE_DENY_URI = "/api/v1/mobile/deny_transaction/";
        private const string AUTHENTICATION_SIGNATURE_DENY_URI = "/api/v1/mobile/denied/";
        /// <summary>
        /// Used only by GetPendingsOldAPIAsync, after GET_PENDING_URI has answered 404.
        /// </summary>
        private const string GET_PENDING_AUTHENTICATIONS_URI = "/api/v1/mobile/Fast:Auth:Mobile:Asymmetric/pendingauth/";
        private const string GET_PENDING_URI = "/api/v1/mobile/Fast:Auth/pendings/";
        /// <summary>
        /// GetNotificationsAsync fills the two placeholders. It also cuts the string at "?" to name
        /// the endpoint in APINotSupportedException.
        /// </summary>
        private const string GET_NOTIFICATIONS_URI = "/api/v1/mobile/notifications/?page={0}&page_size={1}";
        private const string UPDATE_FCM_TOKEN_URI = "/api/v1/mobile/update_fcm_token/";

        /// <summary>
        /// SignAsync posts here with accepted set to true, which keeps the signature. DenyAsync
        /// posts to the reject path with false, which sends the signature as null.
        /// </summary>
        private const string NOTIFICATION_SIGNATURE_URI = "/api/v1/mobile/notifications/sign/";
        private const string NOTIFICATION_SIGNATURE_REJECT_URI = "/api/v1/mobile/notifications/reject/";

        // Keys generation are CPU-intensive, doing it beforehand improve performances
        private const int MAX_KEY_PAIRS_CACHE = 2;
        /// <summary>
        /// Shared by all instances. The static constructor fills it with MAX_KEY_PAIRS_CACHE
        /// generation tasks that are already running. RegisterFastAuthAsync pops two tasks per
        /// license and pushes new ones back, so the cache returns to full size after each
        /// registration.
        /// </summary>
        private readonly static Stack<Task<AsymmetricCipherKeyPair>> KeyPairsCache;

        /// <summary>
        /// True only when the caller asked for it and also supplied a server public key. It selects
        /// PinnedKeyValidationCallback in the constructor and is copied onto every registered
        /// license.
        /// </summary>
        private readonly bool AllowsAnyHTTPSCertificate;
        /// <summary>
        /// The pinned key with all whitespace removed, so it compares with the compact hex string
        /// that X509Certificate.GetPublicKeyString returns. A null value means no key comparison
        /// takes place.
        /// </summary>
        private readonly string ServerPublicKey;

        /// <summary>
        /// Created once in the constructor, with BaseAddress and Timeout set. Its
        /// DefaultRequestHeaders act as state shared between calls, so the methods below reset or
        /// overwrite them before sending.
        /// </summary>
        private readonly HttpClient HttpClient;

        /// <summary>
        /// Parsed once from the constructor argument and copied onto each FastAuthLicense built by
        /// RegisterFastAuthAsync.
        /// </summary>
        public Uri ServerUrl { get; private set; }
    
        /// <summary>
        /// Runs the first time the type is used. It starts MAX_KEY_PAIRS_CACHE key generations in
        /// the background, so the first registration can often await tasks that have already
        /// finished.
        /// </summary>
        static IxranixClient()
        {
            KeyPairsCache = new Stack<Task<AsymmetricCipherKeyPair>>();
            for (int count = 0; count < MAX_KEY_PAIRS_CACHE; ++count)
            {
                KeyPairsCache.Push(BouncyCastleUtilities.GenerateKeyPairAsync());
            }
        }

        /// <summary>
        /// Touching this empty method is enough to make the runtime run the static constructor. Key
        /// generation therefore starts before any instance exists.
        /// </summary>
        internal static void Initialize() { } // Manually trigger the class constructor

        #region interface methods

        /// <summary>
        /// Builds the HTTP pipeline in four steps: normalise the pinned key, choose a certificate
        /// validation callback, create the client from a platform handler, and set the base address
        /// and timeout. new Uri throws UriFormatException when serverUrl is relative or malformed.
        /// timeout is in seconds; null falls back to SDKConfiguration.HTTP_TIMEOUT.
        /// </summary>
        public IxranixClient(string serverUrl, int? timeout = null, bool allowAnyHTTPSCertificate = false, string serverPublicKey = null)
        {
        
            /* https://forums.xamarin.com/discussion/comment/319703/#Comment_319703
                  *
                  * In order to avoid this, you must add following lines to your Configuration File (AndroidManifest to Android projects and Info.plist for iOS project).
                  *
                  * 	<string>EXPECTED REMOTE HOST</string>
                  * 	<key>NSExceptionAllowsInsecureHTTPLoads</key>
                  * <true/>
                  * 	<key>NSExceptionMinimumTLSVersion</key>
                  * 	<string>TLSv1.0</string>
                  * 	<key>NSIncludesSubdomains</key>
                  * 	<true/>
                  *
                  * and
                  *  <uses-permission android:name="android.permission.INTERNET" />
            */
            ServerUrl = new Uri(serverUrl);
            // For example, allowAnyHTTPSCertificate true with serverPublicKey null gives false
            // here, so the stricter CustomValidationCallback is installed instead of the
            // pinned-key one.
            AllowsAnyHTTPSCertificate = allowAnyHTTPSCertificate && serverPublicKey != null;
            if (serverPublicKey != null)
            {
                // The two replacements together remove every space, tab and line break. For
                // example, "30 82\n01 0A" becomes "3082010A", the same form the certificate key
                // takes in the callbacks below.
                ServerPublicKey = Regex.Replace(serverPublicKey, @"\s+", "");
                ServerPublicKey = Regex.Replace(ServerPublicKey, @"\r\n?|\n", "");
            }

            // Used whenever AllowsAnyHTTPSCertificate is false. The platform's validation must
            // report no SslPolicyErrors. If a pinned key exists as well, the certificate's public
            // key must also equal it. With no pinned key, the callback accepts exactly the
            // certificates the platform already accepts.
            Func<object, X509Certificate, X509Chain, System.Net.Security.SslPolicyErrors, bool> CustomValidationCallback =
              (sender, cert, chain, sslPolicyErrors) =>
              {

                  // The key comparison runs only when the platform found no policy error and both
                  // a certificate and a pinned key exist. A chain or name error goes to the else
                  // branch and returns false without comparing keys.
                  if (

                        System.Net.Security.SslPolicyErrors.None.Equals(sslPolicyErrors) &&
                        cert != null && ServerPublicKey != null)
                  {
                      // Normalised the same way as the stored key, so both sides are compact hex
                      // before the case-insensitive comparison.
                      String certificatePublicKey = Regex.Replace(cert.GetPublicKeyString(), @"\s+", "");
                      certificatePublicKey = Regex.Replace(certificatePublicKey, @"\r\n?|\n", "");

                      bool result = String.Equals(
                          certificatePublicKey,
                          ServerPublicKey, StringComparison.OrdinalIgnoreCase);

                      // On a mismatch, the certificate's key is written to the console and the
                      // connection is refused.
                      if (!result)
                      {
                          Console.WriteLine("ERROR : Server Public key does not match");
                          Console.WriteLine("ERROR : Server Certificate: " + cert?.GetPublicKeyString());
                          return result;
                      }
                      else
                      {
                          Console.WriteLine("ERROR : SslPolicyErrors: " + sslPolicyErrors);
                          return result;
                      }

                  }
                  else
                  {
                      // With no pinned key or no certificate, the platform's verdict alone
                      // decides. Any policy error returns false here.
                      return System.Net.Security.SslPolicyErrors.None.Equals(sslPolicyErrors);
                  }

              };

            // Wraps CustomValidationCallback in the RemoteCertificateValidationCallback delegate
            // type that ServicePointManager expects.
            var originalCallback = new System.Net.Security.RemoteCertificateValidationCallback((client, cert, chain, sslPolicyErrors) =>
            {
                return CustomValidationCallback(client, cert, chain, sslPolicyErrors);
            });

            // Used only when AllowsAnyHTTPSCertificate is true. It ignores sslPolicyErrors
            // entirely, so an expired, self-signed or wrongly named certificate is accepted as
            // long as its public key string equals the pinned one. A missing certificate is
            // refused.
            Func<object, X509Certificate, X509Chain, System.Net.Security.SslPolicyErrors, bool> PinnedKeyValidationCallback =
              (sender, cert, chain, sslPolicyErrors) =>
              {
                  if (ServerPublicKey == null)
                  {
                      return true;
                  }
                  if (cert == null)
                  {
                      return false;
                  }
                  String certificatePublicKey = Regex.Replace(cert.GetPublicKeyString(), @"\s+", "");
                  certificatePublicKey = Regex.Replace(certificatePublicKey, @"\r\n?|\n", "");
                  return String.Equals(certificatePublicKey, ServerPublicKey, StringComparison.OrdinalIgnoreCase);
              };

            // The factory receives the pinning flag and may return null. In that case a default
            // HttpClientHandler is created. Either way, the local httpClientHandler is the handler
            // that receives the validation callback below.
            HttpClientHandler httpClientHandler = HttpMessageHandlerFactory.HttpMessageHandlerCtor(AllowsAnyHTTPSCertificate);
            if (httpClientHandler != null)
            {
                HttpClient = new IxranixHttpClient(httpClientHandler);
            }
            else
            {
                httpClientHandler = new HttpClientHandler();
                HttpClient = new IxranixHttpClient(httpClientHandler);
            }


            // Callbacks are attached with +=. On the ServicePointManager path, each new instance
            // adds one more delegate to the process-wide callback.
            if (AllowsAnyHTTPSCertificate)
            {
                // Setup the own platform certificate validation, if any, else the process-wide one
                try
                {
                    // Some platform handlers throw NotImplementedException when this property is
                    // set. The catch then installs the same check process-wide through
                    // ServicePointManager, where it applies to connections made outside this
                    // client too.
                    httpClientHandler.ServerCertificateCustomValidationCallback += PinnedKeyValidationCallback;

                }
                catch (NotImplementedException)
                {
                    ServicePointManager.ServerCertificateValidationCallback += (client, cert, chain, sslPolicyErrors) =>
                    {
                        return PinnedKeyValidationCallback(client, cert, chain, sslPolicyErrors);
                    };
                }
            }
            else
            {
                // Setup the own platform certificate validation, if any, else the process-wide one
                try
                {
                    httpClientHandler.ServerCertificateCustomValidationCallback += CustomValidationCallback;
                }
                catch (NotImplementedException)
                {
                    // This process-wide fallback uses the adapter built above, because
                    // ServicePointManager needs the RemoteCertificateValidationCallback type.
                    ServicePointManager.ServerCertificateValidationCallback += originalCallback;
                }
            }

            // Both properties are set here, before any request is sent, because HttpClient refuses
            // changes to BaseAddress and Timeout once it has started sending requests.
            HttpClient.BaseAddress = ServerUrl;
            // The timeout is counted in seconds per request. For example, a timeout argument of 30
            // gives TimeSpan.FromSeconds(30).
            HttpClient.Timeout = TimeSpan.FromSeconds(timeout ?? SDKConfiguration.HTTP_TIMEOUT);
        }

        /// <summary>
        /// Register all licenses for a given user using his username and password
        /// </summary>
        /// <param name="username">the user's username</param>
        /// <param name="password">the user's password</param>
        /// <param name="getFCMTokenAsync">retrieves the FCM token for a given sender id. If not provided, no FCM token is sent</param>
        /// <returns>the list of licenses registered</returns>
        public async Task<RegistrationResult> RegisterAsync(string username, string password, Func<string, Task<string>> getFCMTokenAsync = null)
        {
            // Empty strings are rejected as well as null, both with ArgumentNullException. The
            // check runs before any network call.
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }

            List<License> registeredLicenses = new List<License>();

            // Login failures are not caught in this method. They reach the caller as a thrown
            // AuthenticationException rather than inside a RegistrationResult.
            AuthenticationResponse authenticationResponse = await AuthenticateAsync(username, password);
            ISet<License> fastAuthLicenses = new HashSet<License>(); // To lazily recuperate all licenses even if a license registration fails.
            ISet<License> totpLicenses = new HashSet<License>(); // To lazily recuperate all licenses even if a license registration fails.
            // The two loops share one access token and fill their own sets as each license is
            // confirmed. That is what lets the catch blocks return licenses registered before a
            // failure.
            try
            {
                Task registerAllFastAuthTask = RegisterAllFastAuthAsync(authenticationResponse, getFCMTokenAsync, fastAuthLicenses);
                Task registerAllTOTPTask = RegisterAllTOTPAsync(authenticationResponse, totpLicenses);
                // Awaiting Task.WhenAll rethrows only the first inner exception, not an
                // AggregateException. A failure therefore normally lands in the Exception clause,
                // and a simultaneous failure in the other loop is not reported.
                await Task.WhenAll(registerAllFastAuthTask, registerAllTOTPTask);
            }
            catch (AggregateException ae)
            {
                registeredLicenses.AddRange(fastAuthLicenses);
                registeredLicenses.AddRange(totpLicenses);
                return new RegistrationResult(registeredLicenses, ae);
            }
            catch (Exception e)
            {
                // Partial result: licenses confirmed before the failure are returned together with
                // the wrapped error.
                registeredLicenses.AddRange(fastAuthLicenses);
                registeredLicenses.AddRange(totpLicenses);
                return new RegistrationResult(registeredLicenses, new AggregateException(e));
            }
            // On success, the list holds the Fast Auth licenses first and then the TOTP ones, with
            // no error attached.
            registeredLicenses.AddRange(fastAuthLicenses);
            registeredLicenses.AddRange(totpLicenses);
            return new RegistrationResult(registeredLicenses);
        }

        /// <summary>
        /// Accept or deny asynchronously a transaction.
        /// Accepting means the user wants to perform the requested action.
        /// Denying means the user refuses to perform the requested action and notify the server there is something wrong.
        /// </summary>
        /// <param name="challenge">the challenge to sign or deny</param>
        /// <param name="signatures">the list of signatures</param>
        public Task SignAsync(AuthenticationChallenge challenge, IList<AuthenticationSignature> signatures)
        {
            // Authentication signatures are sent as base64 through FormatSignatures. On a 500
            // response with several signatures, they may be retried one license at a time.
            return SignDenyAsync(AUTHENTICATION_SIGNATURE_URI, challenge, signatures);
        }

        public Task SignAsync(TransactionChallenge challenge, IList<TransactionSignature> signatures)
        {
            // Transaction signatures and checksums are sent as hex text produced by the
            // BouncyCastle encoder, unlike the base64 used for authentication.
            return SignDenyAsync(TRANSACTION_SIGNATURE_URI, challenge, signatures);
        }

        public Task SignAsync(NotificationChallenge challenge, IList<NotificationSignature> signatures)
        {
            // true keeps each hex signature in the payload sent to the notification sign endpoint.
            return SignDenyAsync(NOTIFICATION_SIGNATURE_URI, challenge, signatures, true);
        }

        /// <summary>
        /// Deny a transaction in such a way that the Server receive an alert via the dashboard that there is something wrong
        /// Server will see a notification as an invalid action
        /// </summary>
        /// <param name="challenge">the challenge to deny</param>
        /// <param name="signatures">the list of denials</param>
        public Task DenyAsync(AuthenticationChallenge challenge, IList<AuthenticationSignature> signatures)
        {
            // Builds exactly the payload SignAsync builds; only the endpoint differs.
            return SignDenyAsync(AUTHENTICATION_SIGNATURE_DENY_URI, challenge, signatures);
        }
        public Task DenyAsync(TransactionChallenge challenge, IList<TransactionSignature> signatures)
        {
            return SignDenyAsync(TRANSACTION_SIGNATURE_DENY_URI, challenge, signatures);
        }
        public Task DenyAsync(NotificationChallenge challenge, IList<NotificationSignature> signatures)
        {
            // false sends each signature field as JSON null, while serial number and checksum are
            // still hex-encoded.
            return SignDenyAsync(NOTIFICATION_SIGNATURE_REJECT_URI, challenge, signatures, false);
        }
        /// <summary>
        /// Retrieve login/transaction requests
        /// </summary>
        /// <param name="oauth2AccessToken">the OAuth2 access token obtains from a RegisterAsync (not the one from the registration API)</param>
        /// <returns>the challenges to sign or deny</returns>
        public async Task<IList<PendingFastAuth>> GetPendingsAsync(string oauth2AccessToken)
        {
            IList<PendingFastAuth> result = new List<PendingFastAuth>();
            string serverResponse = null;
            HttpResponseMessage response;
            try
            {
                // Only the Authorization header is replaced. Any other default headers left by
                // earlier calls are still sent.
                HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauth2AccessToken);

                response = await HttpClient.GetAsync(GET_PENDING_URI);

                serverResponse = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    // Expects a JSON array of flat string maps. Only "purpose" is optional and
                    // defaults to AUTHENTICATION. A missing key among the other five throws
                    // KeyNotFoundException, which is not an IxranixException and so leaves this
                    // method unwrapped.
                    IList<IDictionary<string, string>> pendingTxs = JsonConvert.DeserializeObject<IList<IDictionary<string, string>>>(serverResponse);
                    foreach (var pendingTx in pendingTxs)
                    {
                        result.Add(new PendingFastAuth(
                             DictionaryUtilities.GetValue(pendingTx, "purpose", "AUTHENTICATION"),
                             pendingTx["utc-timestamp"],
                             pendingTx["utc-expiration-timestamp"],
                             pendingTx["challenge"],
                             pendingTx["notification-title"],
                             pendingTx["notification-body"]
                         ));
                    }
                    return result;
                }
                else if (response.StatusCode.Equals(HttpStatusCode.NotFound))
                {
                    // update to latest version of ixranix
                    return await GetPendingsOldAPIAsync(oauth2AccessToken);
                }
            }
            catch (IxranixException)
            {
                // IxranixException, including one thrown by the old-API fallback, is rethrown
                // unchanged. There is no other catch clause, so any other exception also passes
                // through as it is.
                throw;
            }
            // Reached for every non-success status except 404. The server body is included in the
            // message.
            throw new IxranixException(String.Format("Fail to read pending transactions: {0}", serverResponse), response);
        }
        /// <summary>
        /// Retrieve general notifications
        /// </summary>
        /// <param name="oauth2AccessToken">the OAuth2 access token obtains from a RegisterAsync (not the one from the registration API)</param>
        /// <returns>the notifications</returns>
        public async Task<GetNotificationsResponse> GetNotificationsAsync(string oauth2AccessToken, int page, int pageSize)
        {
            string serverResponse = null;
            HttpResponseMessage response = null;
            try
            {
                HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauth2AccessToken);

                // page and pageSize are inserted as they are. For example, page 2 with pageSize 20
                // requests "/api/v1/mobile/notifications/?page=2&page_size=20".
                response = await HttpClient.GetAsync(string.Format(GET_NOTIFICATIONS_URI, page, pageSize));

                serverResponse = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // Maps the property PushSuccess of Notification to the JSON key push_success.
                    // BoolConverter is registered for the whole response.
                    JsonSerializerSettings jsonSettings = new JsonSerializerSettings
                    {
                        ContractResolver = new PropertyNameContractResolver<Notification>(new Dictionary<string, string>
                    {
                        { nameof(Notification.PushSuccess), "push_success" }
                    })
                    };
                    jsonSettings.Converters.Add(new BoolConverter());
                    return JsonConvert.DeserializeObject<GetNotificationsResponse>(serverResponse, jsonSettings);
                }
                else if (response.StatusCode.Equals(HttpStatusCode.NotFound))
                {
                    // A 404 means the server does not offer this endpoint. The path passed is
                    // "/api/v1/mobile/notifications/", the part before "?".
                    throw new APINotSupportedException(GET_NOTIFICATIONS_URI.Substring(0, GET_NOTIFICATIONS_URI.IndexOf("?")), "General notifications is not supported.", response);
                }
            }
            catch (APINotSupportedException)
            {
                // This clause must stay before the generic one. Otherwise APINotSupportedException
                // would be rewrapped into a plain IxranixException and callers could no longer
                // tell an unsupported server apart.
                throw;
            }
            catch (Exception e)
            {
                // Network errors, timeouts and JSON failures all end here. The original exception
                // becomes the inner exception, and response stays null if the failure came before
                // any answer.
                throw new IxranixException(
                    string.Format("Fail to read notifications: {0}\n{1}", e.Message, serverResponse), e, response);
            }
            // Reached for non-success statuses other than 404, with the body in the message.
            throw new IxranixException(string.Format("Fail to read notifications: {0}", serverResponse), response);
        }

        /// <summary>
        /// Update FCM token
        /// </summary>
        /// <param name="fcmToken">the new FCM token</param>
        /// <returns>A Task</returns>
        public async Task UpdateFCMTokenAsync(string fcmToken, IList<FCMTokenUpdateSignature> signatures)
        {
            // Payload shape: {"fcm_token": token, "signatures": [{"serial_number": ...,
            // "signature": base64}]}. An empty signatures list sends an empty array.
            IDictionary<string, object> payload = new Dictionary<string, object>
            {
                { "fcm_token", fcmToken },
                { "signatures", new List<IDictionary<string, string>>() }
            };
            // The cast is needed because the dictionary stores values as object. signatures must
            // not be null, or the foreach throws.
            foreach (FCMTokenUpdateSignature signature in signatures)
            {
                ((List<IDictionary<string, string>>)payload["signatures"]).Add(new Dictionary<string, string>
                {
                    { "serial_number", signature.SerialNumber },
                    { "signature", Convert.ToBase64String(signature.Signature) }
                });
            }

            string serverResponse = null;
            // Unlike the other requests, this one sets no headers. It carries whatever
            // Authorization header the previous call left on the shared client.
            HttpResponseMessage response =
                await HttpClient.PostAsync(UPDATE_FCM_TOKEN_URI, new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"));

            serverResponse = await response.Content.ReadAsStringAsync();

            // Any non-success status throws with the server body in the message. On success,
            // nothing from the body is used.
            if (!response.IsSuccessStatusCode)
                throw new IxranixException(string.Format("Fail to update FCM token: {0}", serverResponse), null, response);

        }
        #endregion



        #region Register FastAuth and TOTP Licenses
        /// <summary>
        /// Exchanges the username and password for the access token used by the registration calls.
        /// On 2xx, it returns username, access_token and transaction-id. On 401, it throws
        /// AuthenticationException with the server's code, transaction id and reply message. Other
        /// statuses and unparsable bodies throw AuthenticationException with the localised generic
        /// message.
        /// </summary>
        private async Task<AuthenticationResponse> AuthenticateAsync(string username, string password)
        {
            IDictionary<string, string> request = new Dictionary<string, string>
            {
                { "username", username },
                { "password", password }
            };

            string serverResponse = null;
            // Clearing removes any bearer token left by an earlier call, so the login request is
            // sent without an Authorization header.
            HttpClient.DefaultRequestHeaders.Clear();
            HttpResponseMessage response =
                            await HttpClient.PostAsync(AUTHENTICATION_URI,
                            new StringContent(JsonConvert.SerializeObject(request),
                            Encoding.UTF8,
                            "application/json"));

            serverResponse = await response.Content.ReadAsStringAsync();
            // A 401 is parsed like a success, because the server's rejection details are read from
            // its JSON body.
            if (response.IsSuccessStatusCode || response.StatusCode.Equals(HttpStatusCode.Unauthorized))
            {
                try
                {
                    // throw an exception if the state is invalid
                    IDictionary<string, object> authenticateResponse = JsonConvert.DeserializeObject<IDictionary<string, object>>(serverResponse);
                    if (response.IsSuccessStatusCode)
                    {
                        // Values come back as object. A server that sends a number or nested
                        // object for these keys makes the casts throw InvalidCastException, which
                        // neither catch clause handles.
                        return new AuthenticationResponse((string)DictionaryUtilities.GetValue(authenticateResponse, "username"),
                            (string)DictionaryUtilities.GetValue(authenticateResponse, "access_token"),
                            (string)DictionaryUtilities.GetValue(authenticateResponse, "transaction-id"));
                    }
                    else
                    {
                        throw new AuthenticationException((string)DictionaryUtilities.GetValue(authenticateResponse, "code"),
                            (string)DictionaryUtilities.GetValue(authenticateResponse, "transaction-id"),
                            (string)DictionaryUtilities.GetValue(authenticateResponse, "reply-message"),
                            response);
                    }
                }
                catch (IxranixException)
                {
                    // Rethrows IxranixException as it is. Only JSON parsing errors are converted
                    // below.
                    throw;
                }
                catch (JsonException e)
                {
                    // A body that is not a JSON object, for example an HTML page returned with 200
                    // or 401, ends here with the generic localised message.
                    throw new AuthenticationException(Strings.UnexpectedIxranixError, e, response);
                }
            }
            else
            {
                // Any other status, such as 400 or 500, gives the generic message without the
                // body.
                throw new AuthenticationException(Strings.UnexpectedIxranixError, null, response);
            }
        }

        /// <summary>
        /// Asks the server for the next Fast Auth license to register. The map supplies serial
        /// number, the server public key as base64 DER, FCM sender id, the challenge to sign and
        /// the instance label. license_type defaults to "Fast Auth". A 404 inside
        /// GetRegistrationData becomes LicenseNotFoundException, which ends
        /// RegisterAllFastAuthAsync.
        /// </summary>
        private async Task<FastAuthRegistrationDataResponse> GetFastAuthLicenseDataAsync(string accessToken)
        {
            IDictionary<string, string> registrationData = await GetRegistrationData(FAST_AUTH_DATA_URI, accessToken);
            return new FastAuthRegistrationDataResponse(
                DictionaryUtilities.GetValue(registrationData, "license_type", "Fast Auth"),
                DictionaryUtilities.GetValue(registrationData, "serial_number"),
                DictionaryUtilities.GetValue(registrationData, "public_key"),
                DictionaryUtilities.GetValue(registrationData, "fcm_sender_id"),
                DictionaryUtilities.GetValue(registrationData, "challenge"),
                DictionaryUtilities.GetValue(registrationData, "instance_label")
                );
        }


        /// <summary>
        /// Posts both public keys as base64 DER, the CSR, the FCM token (possibly null), the
        /// challenge and its base64 signature to the confirmation path for this serial number.
        /// Status mapping: 2xx returns the license access token; 403 throws ForbiddenException; 404
        /// throws LicenseNotFoundException; 400 throws RegistrationConfirmationException with the
        /// server's code; any other status throws IxranixException.
        /// </summary>
        private async Task<FastAuthRegistrationConfirmationResponse> ConfirmFastAuthLicenseAsync(string accessToken, string serialNumber, AsymmetricKeyParameter publicKey, AsymmetricKeyParameter tsPublicKey, string CSRInPEMFormat, string registrationID, string challenge, byte[] signature)
        {
            IDictionary<string, string> request = new Dictionary<string, string>{
                { "serial_number", serialNumber },
                { "public_key", EncodeBase64(publicKey) },
                { "ts_public_key", EncodeBase64(tsPublicKey) },
                { "csr", CSRInPEMFormat },
                { "fcm_token", registrationID },
                { "challenge", challenge },
                { "signature", Convert.ToBase64String(signature) }
            };

            string serverResponse = null;
            // Cleared first, so only the new bearer token is sent from the shared default headers.
            HttpClient.DefaultRequestHeaders.Clear();
            HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            HttpResponseMessage response =
                            await HttpClient.PostAsync(String.Format(FAST_AUTH_CONFIRMATION_URI, serialNumber),
                            new StringContent(JsonConvert.SerializeObject(request),
                            Encoding.UTF8,
                            "application/json"));

            serverResponse = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                return new FastAuthRegistrationConfirmationResponse(DictionaryUtilities.GetValue(JsonConvert.DeserializeObject<IDictionary<string, string>>(serverResponse), "access_token"));
            }
            else if (response.StatusCode.Equals(HttpStatusCode.Forbidden))
            {
                throw new ForbiddenException(
                    String.Format("Fail to confirm registration: {0}", serverResponse), response);
            }
            else if (response.StatusCode.Equals(HttpStatusCode.NotFound))
            {
                throw new LicenseNotFoundException(
                    String.Format("Fail to confirm registration: {0}", serverResponse), response);
            }
            else if (response.StatusCode.Equals(HttpStatusCode.BadRequest))
            {
                // Code lets RegisterFastAuthAsync decide whether to retry with a fresh challenge.
                // A 400 body that is not JSON makes DeserializeObject throw JsonException instead.
                throw new RegistrationConfirmationException(
                    String.Format("Fail to confirm registration: {0}", serverResponse), response)
                {
                    Code = DictionaryUtilities.GetValue(JsonConvert.DeserializeObject<IDictionary<string, string>>(serverResponse), "code")
                };
            }
            else
            {
                throw new IxranixException(
                    String.Format("Fail to confirm registration: {0}", serverResponse), response);
            }
        }

        /// <summary>
        /// Registers one Fast Auth license. The first key pair signs the registration challenge.
        /// The second (TS) key pair is put into the CSR. Both key pairs, the FCM data, the server
        /// key and the new access token are stored on the returned license for later signing calls.
        /// </summary>
        private async Task<FastAuthLicense> RegisterFastAuthAsync(AuthenticationResponse authenticationResponse, Func<string, Task<string>> getFCMTokenAsync)
        {
            // Start computing keys earlier
            Task<AsymmetricCipherKeyPair> keyPairTask = KeyPairsCache.Count > 0 ? KeyPairsCache.Pop() : BouncyCastleUtilities.GenerateKeyPairAsync();
            // Popping from the cache means generation may already be complete. When the stack is
            // empty, generation starts here and the await below waits for it.
            Task<AsymmetricCipherKeyPair> transactionSignatureKeyPairTask = KeyPairsCache.Count > 0 ? KeyPairsCache.Pop() : BouncyCastleUtilities.GenerateKeyPairAsync();

            // Tops the stack back up to MAX_KEY_PAIRS_CACHE. For example, after both cached tasks
            // were popped the loop starts at i = 0 and pushes two new generations, which run while
            // this registration continues.
            for (int i = KeyPairsCache.Count; i < MAX_KEY_PAIRS_CACHE; ++i)
            {
                KeyPairsCache.Push(BouncyCastleUtilities.GenerateKeyPairAsync());
            }

            // This network call overlaps with the key generation tasks, which are awaited only
            // after it returns.
            FastAuthRegistrationDataResponse registrationData = await GetFastAuthLicenseDataAsync(authenticationResponse.AccessToken);
            AsymmetricCipherKeyPair keyPair = await keyPairTask;
            AsymmetricCipherKeyPair transactionSignatureKeyPair = await transactionSignatureKeyPairTask;

            string fcmToken = null;

            // Without a callback, the license is confirmed with a null fcm_token.
            if (getFCMTokenAsync != null)
            {
                try
                {
                    fcmToken = await getFCMTokenAsync(registrationData.FcmSenderId);
                }
                catch (Exception e)
                {
                    // A failing callback aborts this registration. RegisterAllFastAuthAsync
                    // catches only LicenseNotFoundException, so this error ends its loop too.
                    throw new FastAuthException(string.Format("Fail to retrieve FCM token for Sender {0}: {1}", registrationData.FcmSenderId, e.Message), e);
                }
            }

            // The CSR is built from the TS key pair and the serial number of this first
            // registration response.
            string CSRInPEMFormat = BouncyCastleUtilities.CSRInPEMFormatCompatibleWithJson(registrationData.SerialNumber, transactionSignatureKeyPair, 5);

            // Confirm registration
            FastAuthRegistrationConfirmationResponse confirmation = null;

            try
            {
                // The challenge text is UTF-8 encoded and signed with the private half of keyPair,
                // whose public half is sent in the same request.
                confirmation = await ConfirmFastAuthLicenseAsync(authenticationResponse.AccessToken, registrationData.SerialNumber, keyPair.Public, transactionSignatureKeyPair.Public, CSRInPEMFormat, fcmToken, registrationData.Challenge, BouncyCastleUtilities.Sign(keyPair.Private, Encoding.UTF8.GetBytes(registrationData.Challenge)));
            }
            catch (RegistrationConfirmationException e)
            {
                // CHALLENGE_NOT_FOUND_OR_SIGNED triggers one retry. Registration data is fetched
                // again and the new challenge is signed, but the same key pairs and the CSR built
                // from the first response are reused. A second failure propagates.
                if (RegistrationConfirmationException.ErrorCode.CHALLENGE_NOT_FOUND_OR_SIGNED.ToString().Equals(e.Code))
                {
                    registrationData = await GetFastAuthLicenseDataAsync(authenticationResponse.AccessToken);
                    confirmation = await ConfirmFastAuthLicenseAsync(authenticationResponse.AccessToken, registrationData.SerialNumber, keyPair.Public, transactionSignatureKeyPair.Public, CSRInPEMFormat, fcmToken, registrationData.Challenge, BouncyCastleUtilities.Sign(keyPair.Private, Encoding.UTF8.GetBytes(registrationData.Challenge)));
                }
                else
                {
                    throw;
                }

            }
            catch (HttpRequestException e)
            {
                // An HttpRequestException caused by an IOException, such as a dropped connection,
                // gets the same single retry with fresh registration data. Other request errors
                // are rethrown.
                if (e.InnerException is System.IO.IOException)
                {
                    registrationData = await GetFastAuthLicenseDataAsync(authenticationResponse.AccessToken);
                    confirmation = await ConfirmFastAuthLicenseAsync(authenticationResponse.AccessToken, registrationData.SerialNumber, keyPair.Public, transactionSignatureKeyPair.Public, CSRInPEMFormat, fcmToken, registrationData.Challenge, BouncyCastleUtilities.Sign(keyPair.Private, Encoding.UTF8.GetBytes(registrationData.Challenge)));
                }
                else
                {
                    throw;
                }

            }
            // The server key is parsed from base64 DER into a key parameter. ServerHTTPSPublicKey
            // takes this client's normalised pinned key, which is a different key from the
            // license's ServerPublicKey.
            return new FastAuthLicense(registrationData.LicenseType, registrationData.SerialNumber)
            {
                ServerUrl = ServerUrl,
                ServerPublicKey = PublicKeyFactory.CreateKey(Convert.FromBase64String(registrationData.PublicKey)),
                InstanceLabel = registrationData.InstanceLabel,
                FcmToken = fcmToken,
                FcmSenderId = registrationData.FcmSenderId,
                KeyPair = keyPair,
                TSKeyPair = transactionSignatureKeyPair,
                AccessToken = confirmation.AccessToken,
                AllowsAnyHTTPSCertificate = AllowsAnyHTTPSCertificate,
                ServerHTTPSPublicKey = ServerPublicKey
            };
        }

        /// <summary>
        /// Registers licenses one after another until the server signals there are none left by
        /// throwing LicenseNotFoundException. Any other exception leaves the loop and reaches
        /// RegisterAsync. Filling the caller's set as it goes is what allows partial results. A
        /// null set is replaced only locally, so the caller would not see those licenses.
        /// </summary>
        private async Task RegisterAllFastAuthAsync(AuthenticationResponse authenticationResponse, Func<string, Task<string>> getFCMToken, ISet<License> licenses)
        {
            if (licenses == null)
            {
                licenses = new HashSet<License>();
            }
            // There is no iteration cap. The loop stops only on a 404 or another exception.
            while (true)
            {
                try
                {
                    License registeredLicense = await RegisterFastAuthAsync(authenticationResponse, getFCMToken);
                    licenses.Add(registeredLicense);
                }
                catch (LicenseNotFoundException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// key is a hex secret. It is used to compute the confirmation code and converted to base32
        /// for the stored license. license_type defaults to "TOTP:Mobile".
        /// </summary>
        private async Task<TOTPRegistrationDataResponse> GetTOTPLicenseDataAsync(string accessToken)
        {
            IDictionary<string, string> registrationData = await GetRegistrationData(TOTP_DATA_URI, accessToken);
            return new TOTPRegistrationDataResponse(
                DictionaryUtilities.GetValue(registrationData, "license_type", "TOTP:Mobile"),
                DictionaryUtilities.GetValue(registrationData, "serial_number"),
                DictionaryUtilities.GetValue(registrationData, "key"),
                DictionaryUtilities.GetValue(registrationData, "issuer")
            );
        }

        /// <summary>
        /// Every non-2xx status other than 403 and 404 becomes RegistrationConfirmationException,
        /// with the server's code or null. Unexpected exceptions, such as network or JSON errors,
        /// are wrapped into IxranixException with the body and response.
        /// </summary>
        private async Task ConfirmTOTPLicenseAsync(string accessToken, string serialNumber, string otp)
        {
            IDictionary<string, string> request = new Dictionary<string, string>{
                { "serial_number", serialNumber },
                { "otp_token", otp }
             };

            string serverResponse = null;
            HttpResponseMessage response = null;
            try
            {
                HttpClient.DefaultRequestHeaders.Clear();
                HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // A relative Uri is built explicitly. It resolves against BaseAddress the same way
                // the string paths used elsewhere do.
                response =
                                await HttpClient.PostAsync(new Uri(string.Format(TOTP_CONFIRMATION_URI, serialNumber), UriKind.Relative),
                                new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));

                serverResponse = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return;
                }
                else if (response.StatusCode.Equals(HttpStatusCode.Forbidden))
                {
                    throw new ForbiddenException(
                        String.Format("Fail to confirm registration: {0}", serverResponse), response);
                }
                else if (response.StatusCode.Equals(HttpStatusCode.NotFound))
                {
                    throw new LicenseNotFoundException(
                        String.Format("Fail to confirm registration: {0}", serverResponse), response);
                }
                else
                {
                    throw new RegistrationConfirmationException(
                        String.Format("Fail to confirm registration: {0}", serverResponse), response)
                    {
                        Code = DictionaryUtilities.GetValue(JsonConvert.DeserializeObject<IDictionary<string, string>>(serverResponse), "code", null)
                    };
                }
            }
            catch (IxranixException)
            {
                // IxranixException and any subclass pass through unchanged. This clause has to
                // come before the generic one, which would otherwise rewrap them.
                throw;
            }
            catch (Exception e)
            {
                throw new IxranixException(
                    String.Format("Fail to confirm registration: {0}\n{1}", e.Message, serverResponse), e, response);
            }
        }

        /// <summary>
        /// Confirms one TOTP license by sending the code computed from the server's hex secret for
        /// the current UTC time.
        /// </summary>
        private async Task<TOTPLicense> RegisterTOTPAsync(AuthenticationResponse authenticationResponse)
        {
            TOTPRegistrationDataResponse registrationData = await GetTOTPLicenseDataAsync(authenticationResponse.AccessToken);
            try
            {
                await ConfirmTOTPLicenseAsync(
                    authenticationResponse.AccessToken,
                    registrationData.SerialNumber,
                    TOTPUtilities.GenerateTOTPFromHex(registrationData.Key, DateTime.UtcNow));
            }
            catch (RegistrationConfirmationException e)
            {
                // CHALLENGE_REQUIRED gets one retry with the code for the next time step, computed
                // at now plus TOTPUtilities.STEP seconds. Any other code, or a second failure,
                // propagates.
                if (RegistrationConfirmationException.ErrorCode.CHALLENGE_REQUIRED.ToString().Equals(e.Code))
                {
                    await ConfirmTOTPLicenseAsync(
                        authenticationResponse.AccessToken,
                        registrationData.SerialNumber,
                        TOTPUtilities.GenerateTOTPFromHex(registrationData.Key, DateTime.UtcNow.AddSeconds(TOTPUtilities.STEP)));
                }
                else
                {
                    throw;
                }
            }
            // The hex key is stored in base32. The username is passed through
            // SDKConfiguration.UsernameFormatInStorage before it is stored.
            return new TOTPLicense(registrationData.LicenseType, registrationData.SerialNumber)
            {
                Key = TOTPUtilities.Hex2Base32(registrationData.Key),
                Issuer = registrationData.Issuer,
                AllowsAnyHTTPSCertificate = AllowsAnyHTTPSCertificate,
                Username = SDKConfiguration.UsernameFormatInStorage.Invoke(authenticationResponse.Username)
            };
        }

        /// <summary>
        /// Same loop as RegisterAllFastAuthAsync for TOTP licenses. It ends normally only on
        /// LicenseNotFoundException, and each confirmed license goes into the caller's set at once.
        /// </summary>
        private async Task RegisterAllTOTPAsync(AuthenticationResponse authenticationResponse, ISet<License> licenses)
        {
            if (licenses == null)
            {
                licenses = new HashSet<License>();
            }
            while (true)
            {
                try
                {
                    License registeredLicense = await RegisterTOTPAsync(authenticationResponse);
                    licenses.Add(registeredLicense);
                }
                catch (LicenseNotFoundException)
                {
                    break;
                }
            }
        }
        #endregion

        #region Sign Deny Transaction
        /// <summary>
        /// Sends a bodyless POST with bearer auth and returns the response as a flat string map.
        /// Errors map as follows: 403 throws ForbiddenException; 404 throws
        /// LicenseNotFoundException, which the RegisterAll loops use as their stop signal; anything
        /// else throws IxranixException. Both registration loops call it concurrently on the shared
        /// client.
        /// </summary>
        private async Task<IDictionary<string, string>> GetRegistrationData(string path, string accessToken)
        {
            HttpClient.DefaultRequestHeaders.Clear();
            HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            HttpResponseMessage response = await HttpClient.PostAsync(path, null);

            string serverResponse = await response.Content.ReadAsStringAsync();


            if (response.IsSuccessStatusCode)
            {
                // A nested object or array in the response cannot be read into a string map, and
                // deserialisation throws.
                return JsonConvert.DeserializeObject<IDictionary<string, string>>(serverResponse);
            }
            else if (response.StatusCode.Equals(HttpStatusCode.Forbidden))
            {
                throw new ForbiddenException(
                    String.Format("Fail to read registration data: {0}", serverResponse), response);
            }
            else if (response.StatusCode.Equals(HttpStatusCode.NotFound))
            {
                throw new LicenseNotFoundException(
                    String.Format("Fail to read registration data: {0}", serverResponse), response);
            }
            else
            {
                throw new IxranixException(String.Format("Fail to read registration data: {0}", serverResponse), response);
            }
        }

        /// <summary>
        /// Builds {"challenge", "signatures": [{"serial_number", "signature", "checksum"}]}, with
        /// signature and checksum as hex text, and posts it through the shared helper.
        /// </summary>
        private async Task SignDenyAsync(string path, TransactionChallenge challenge, IList<TransactionSignature> signatures)
        {

            IDictionary<string, object> payload = new Dictionary<string, object>
            {
                { "challenge", challenge.Base64Challenge },
                { "signatures", new List<IDictionary<string, string>>() }
            };
            // An empty list posts an empty signatures array.
            foreach (TransactionSignature signature in signatures)
            {
                ((IList<IDictionary<string, string>>)payload["signatures"]).Add(new Dictionary<string, string>
                {
                    { "serial_number", signature.SerialNumber },
                    { "signature", Encoding.UTF8.GetString(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(signature.Signature)) },
                    { "checksum", Encoding.UTF8.GetString(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(signature.Checksum)) }
                });
            }

            await SignDenyAsync(path, payload);
        }

        /// <summary>
        /// First tries all signatures in one request. If a SignatureException with a 500 response
        /// comes back and there are several signatures, it retries license by license. Otherwise an
        /// exception without an error code is replaced by a CHALLENGE_NOT_FOUND_OR_SIGNED
        /// SignatureException, and one that has a code is rethrown.
        /// </summary>
        private async Task SignDenyAsync(string path, AuthenticationChallenge challenge, IList<AuthenticationSignature> signatures)
        {
            IDictionary<string, object> payload = new Dictionary<string, object>
            {
                { "challenge", challenge.Base64Challenge }

            };

            try
            {
                payload["signatures"] = FormatSignatures(signatures);
                await SignDenyAsync(path, payload);
            }
            catch (SignatureException e)
            {
                //In case of challenge sent to other users, the server will return a 500 => fallback to a more precise request that signs transactions individually.
                if (e.ServerResponse != null)
                {
                    // With only one signature, a 500 skips the per-license retry, because that
                    // retry would resend the identical request.
                    if (e.ServerResponse.StatusCode.Equals(HttpStatusCode.InternalServerError) && signatures.Count > 1)
                    {
                        await SignDenyAsyncPerLicense(path, payload, signatures);
                        return;
                    }
                }
                if (String.IsNullOrEmpty(e.ErrorCode))
                {
                    string errorCode = "CHALLENGE_NOT_FOUND_OR_SIGNED";
                    // Uses the localised entry from Strings.SignatureErrors when it exists and is
                    // not empty. Otherwise the built-in English text is used.
                    string errorMessage = Strings.SignatureErrors.ContainsKey(errorCode) && !string.IsNullOrEmpty(Strings.SignatureErrors[errorCode]) ? Strings.SignatureErrors[errorCode] : "Challenge not found, expired or already signed.";
                    throw new SignatureException(errorCode, errorMessage, e.ServerResponse);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends one request per signature, reusing the payload with only "signatures" replaced,
        /// and returns at the first success. For example, with three signatures where the second
        /// license holds the challenge, the first fails quietly, the second succeeds, and the third
        /// is never sent. Exceptions other than SignatureException stop the loop at once.
        /// </summary>
        private async Task SignDenyAsyncPerLicense(string path, IDictionary<string, object> payload, IList<AuthenticationSignature> signatures)
        {
            string errorCode = "CHALLENGE_NOT_FOUND_OR_SIGNED";
            string errorMessage = Strings.SignatureErrors.ContainsKey(errorCode) && !string.IsNullOrEmpty(Strings.SignatureErrors[errorCode]) ? Strings.SignatureErrors[errorCode] : "Challenge not found, expired or already signed.";
            // Built before the loop, so the error thrown after every attempt fails carries no
            // response from any single attempt.
            SignatureException exception = new SignatureException(errorCode, errorMessage, null);

            foreach (AuthenticationSignature signature in signatures)
            {
                try
                {
                    // Each attempt wraps one signature in its own list, so FormatSignatures yields
                    // exactly one entry.
                    payload["signatures"] = FormatSignatures(new List<AuthenticationSignature> { signature });
                    await SignDenyAsync(path, payload);
                    return;
                }
                catch (SignatureException) { }
            }

            throw exception;
        }

        /// <summary>
        /// Produces the base64 entries used for authentication signatures, as a new list on each
        /// call. The per-license retry relies on that, since it replaces the payload's list on
        /// every attempt.
        /// </summary>
        private IList<IDictionary<string, string>> FormatSignatures(IList<AuthenticationSignature> signatures)
        {
            IList<IDictionary<string, string>> formattedSignatures = new List<IDictionary<string, string>>();

            foreach (AuthenticationSignature signature in signatures)
            {
                formattedSignatures.Add(new Dictionary<string, string>
                {
                    { "serial_number", signature.SerialNumber },
                    { "signature", Convert.ToBase64String(signature.Signature) }
                });
            }

            return formattedSignatures;
        }

        /// <summary>
        /// accepted set to false puts a null signature into each entry, so the reject endpoint
        /// receives only serial number and checksum values.
        /// </summary>
        private async Task SignDenyAsync(string path, NotificationChallenge challenge, IList<NotificationSignature> signatures, bool accepted)
        {
            IDictionary<string, object> payload = new Dictionary<string, object>
            {
                { "challenge", challenge.Base64Challenge },
                { "signatures", new List<IDictionary<string, string>>() }
            };

            foreach (NotificationSignature signature in signatures)
            {
                ((IList<IDictionary<string, string>>)payload["signatures"]).Add(new Dictionary<string, string>
                {
                    { "serial_number", signature.SerialNumber },
                    { "signature", accepted ? Encoding.UTF8.GetString(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(signature.Signature)) : null},
                    { "checksum", Encoding.UTF8.GetString(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(signature.Checksum)) }
                });
            }

            await SignDenyAsync(path, payload);
        }

        /// <summary>
        /// Every sign and deny overload ends here. The JSON payload is posted with all default
        /// headers cleared, then the status is mapped. 2xx returns. 403 throws ForbiddenException.
        /// 404 throws LicenseNotFoundException. 401 throws SignatureException carrying the server's
        /// error-code. Any other status throws SignatureException with the body.
        /// </summary>
        private async Task SignDenyAsync(string path, IDictionary<string, object> payload)
        {
            string serverResponse = null;
            HttpClient.DefaultRequestHeaders.Clear();

            HttpResponseMessage response = await HttpClient.PostAsync(path, new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"));

            serverResponse = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                return;
            }
            else if (response.StatusCode.Equals(HttpStatusCode.Forbidden))
            {
                throw new ForbiddenException(
                    String.Format("Fail to sign / deny transaction: {0}", serverResponse), response);
            }
            else if (response.StatusCode.Equals(HttpStatusCode.NotFound))
            {
                throw new LicenseNotFoundException(
                    String.Format("Fail to sign / deny transaction: {0}", serverResponse), null, response);
            }
            else if (response.StatusCode.Equals(HttpStatusCode.Unauthorized))
            {
                try
                {
                    IDictionary<string, string> responseError = JsonConvert.DeserializeObject<IDictionary<string, string>>(serverResponse);
                    string error = DictionaryUtilities.GetValue(responseError, "error-code");
                    // A non-empty localised message for the error code takes priority; otherwise
                    // the server's error-message is used. For example, error-code
                    // CHALLENGE_NOT_FOUND_OR_SIGNED with a localised entry shows that entry.
                    string message = !string.IsNullOrEmpty(error) && Strings.SignatureErrors.ContainsKey(error) && !string.IsNullOrEmpty(Strings.SignatureErrors[error]) ? Strings.SignatureErrors[error] : DictionaryUtilities.GetValue(responseError, "error-message");
                    // Thrown inside the try but not caught by it, because only JsonException is
                    // handled. A 401 body that is not JSON becomes UnauthorizedException instead.
                    throw new SignatureException(error, message, response);
                }
                catch (JsonException)
                {
                    throw new UnauthorizedException(String.Format("Fail to sign / deny transaction: {0}", serverResponse), response);
                }
            }
            else
            {
                // 500 responses take this path. The authentication overload checks for that status
                // to start its per-license retries.
                throw new SignatureException(String.Format("Fail to sign / deny transaction: {0}", serverResponse), response);
            }
        }
        #endregion

        #region Get pending tx
        /// <summary>
        /// Used when GET_PENDING_URI answers 404. This endpoint returns at most one pending
        /// challenge as a single JSON object, which is wrapped into a one-element list. A 404 here
        /// means nothing is pending and returns an empty list.
        /// </summary>
        private async Task<IList<PendingFastAuth>> GetPendingsOldAPIAsync(string oauth2AccessToken)
        {
            IList<PendingFastAuth> result = new List<PendingFastAuth>();
            string serverResponse = null;
            HttpResponseMessage response = null;
            try
            {
                HttpClient.DefaultRequestHeaders.Clear();
                HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauth2AccessToken);

                response = await HttpClient.GetAsync(GET_PENDING_AUTHENTICATIONS_URI);

                serverResponse = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    // Needs the same five keys as the newer endpoint. A missing key throws
                    // KeyNotFoundException, which this method does not catch.
                    IDictionary<string, string> pendingTx = JsonConvert.DeserializeObject<IDictionary<string, string>>(serverResponse);
                    result.Add(new PendingFastAuth(
                        DictionaryUtilities.GetValue(pendingTx, "purpose", "AUTHENTICATION"),
                        pendingTx["utc-timestamp"],
                        pendingTx["utc-expiration-timestamp"],
                        pendingTx["challenge"],
                        pendingTx["notification-title"],
                        pendingTx["notification-body"]
                    ));
                    return result;
                }
                else if (response.StatusCode.Equals(HttpStatusCode.NotFound))
                {
                    return new List<PendingFastAuth>();
                }
                else
                {
                    throw new IxranixException(String.Format("Fail to read pending transactions: {0}", serverResponse), response);
                }
            }
            catch (JsonException e)
            {
                // Malformed JSON becomes IxranixException with the body and response attached. The
                // IxranixException thrown above for other statuses is not a JsonException, so it
                // passes through.
                throw new IxranixException(String.Format("Fail to read pending transactions: {0}", serverResponse), e, response);
            }
        }
        #endregion

        #region Misc
        /// <summary>
        /// Encodes a public key as base64 of its DER SubjectPublicKeyInfo, the X.509 public key
        /// structure. A private key is refused with ArgumentException before anything is encoded.
        /// </summary>
        private string EncodeBase64(AsymmetricKeyParameter key)
        {
            if (key.IsPrivate)
            {
                throw new ArgumentException("Private key given. Use public key.");
            }
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key).ToAsn1Object().GetDerEncoded());
        }
        #endregion
    }
}
