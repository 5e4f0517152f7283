/*
 * Implements the SDK's public operations over licenses kept in Storage: registering licenses with
 * a server or from OTP links, checking challenges, signing or denying them, fetching pendings and
 * notifications, and pushing FCM tokens. Each challenge operation loads the stored licenses, keeps
 * those that verify the challenge and signs with each. It then picks a server URL, sends the
 * signatures through a new IxranixClient for that URL, and saves any changed server URL back to
 * storage. Account-wide calls group licenses by access token, while FCM updates group them by
 * server URL. When no certificate flag is given, it is derived from the licenses involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FastAuthSDK.Exceptions;
using FastAuthSDK.HTTPClients;
using FastAuthSDK.Models;
using FastAuthSDK.Storage;
using FastAuthSDK.i18n;
using FastAuthSDK.Utilities;

namespace FastAuthSDK
{
    internal class FastAuthSDKImplementation : IFastAuthSDK
    {
        /// <summary>
        /// Every method reads licenses through this property at call time and nothing else is
        /// cached between calls, so assigning another IStorage changes what all later calls see.
        /// </summary>
        public IStorage Storage { get; set; } = new SecureStorage();
        public string Version => "3.0.0";
        
        /// <summary>
        /// Each returned license gets licenseTag and is saved with replace true before returning,
        /// even when the result also carries an AggregateException. A null tag stores the licenses
        /// untagged, and callers must inspect the exception field themselves.
        /// </summary>
        public async Task<RegistrationResult> RegisterLicensesAsync(
            string url, 
            string username, 
            string password, 
            Func<string, Task<string>> getFCMTokenAsync = null, // (senderId) => fcmToken
            bool allowAnyHTTPSCertificate = false, 
            string serverPublicKey = null, 
            string licenseTag = null)
        {
            // Register
            var ixranixClient = new IxranixClient(url, null, allowAnyHTTPSCertificate, serverPublicKey);
            var registrationResult = await ixranixClient.RegisterAsync(username, password, getFCMTokenAsync);
            foreach(var license in registrationResult.Licenses)
            {
                license.tag = licenseTag;
                await Storage.SaveLicenseAsync(license, true);
            }

            return registrationResult;
        }

        public async Task<IList<License>> RegisterAsync(
            string url, 
            string username, 
            string password, 
            Func<string, Task<string>> getFCMTokenAsync = null, // (senderId) => fcmToken
            bool allowAnyHTTPSCertificate = false, 
            string serverPublicKey = null, 
            string licenseTag = null)
        {
            // This overload turns a registration error into an exception by throwing the
            // AggregateException's inner exception. Licenses that RegisterLicensesAsync already
            // saved stay in storage.
            var registrationResult = await RegisterLicensesAsync(url, username, password, getFCMTokenAsync, allowAnyHTTPSCertificate, serverPublicKey, licenseTag);
            if(registrationResult.AggregateException?.InnerException != null) throw registrationResult.AggregateException?.InnerException;
            return registrationResult.Licenses;
        }

        /// <summary>
        /// True when at least one stored license matching licenseTags verifies the challenge. An
        /// empty store or no match gives false, and the server is not contacted.
        /// </summary>
        public async Task<bool> IsValidAsync(AuthenticationChallenge challenge, IList<string> licenseTags = null)
        {
            var userLicenses = await Storage.GetFastAuthLicensesAsync(licenseTags);
            return userLicenses.Where(license => license.Verify(challenge)).Count() > 0;
        }

        /// <summary>
        /// Same rule as the authentication overload, applied to a transaction challenge.
        /// </summary>
        public async Task<bool> IsValidAsync(TransactionChallenge challenge, IList<string> licenseTags = null)
        {
            var userLicenses = await Storage.GetFastAuthLicensesAsync(licenseTags);
            return userLicenses.Where(license => license.Verify(challenge)).Count() > 0;
        }

        public async Task SignAsync(PendingFastAuth pendingFastAuth, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            // Purpose is compared exactly and case-sensitively. Any other value, including null,
            // is handled as an authentication challenge, with Challenge decoded from base64 into
            // that type.
            if ("TRANSACTION_SIGNATURE".Equals(pendingFastAuth.Purpose)){
                var challengeTransaction = await TransactionChallenge.FromBase64Async(pendingFastAuth.Challenge);
                await SignAsync(challengeTransaction, allowAnyHTTPSCertificate, serverPublicKey, licenseTags);
            } else {// Authentication and sign
                var challengeAuth = await AuthenticationChallenge.FromBase64Async(pendingFastAuth.Challenge);
                await SignAsync(challengeAuth, allowAnyHTTPSCertificate, serverPublicKey, licenseTags);
            }
        }

        public async Task SignAsync(Notification notification, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            // The notification challenge is decoded synchronously, unlike the awaited decoding in
            // the pending overloads.
            var challenge = NotificationChallenge.FromBase64(notification.Challenge);
            await SignAsync(challenge, allowAnyHTTPSCertificate, serverPublicKey, licenseTags);
        }

        public async Task SignAsync(AuthenticationChallenge challenge, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            var (licenses, signatures, serverUrl) = await GetSignaturesAsync(challenge, licenseTags);

            // Count enumerates the lazy signature sequence, running Verify and Sign over the
            // fetched licenses. The later Any and ToList calls enumerate it again.
            if (signatures.Count() > 0) // License verified
            {
                // An explicit allowAnyHTTPSCertificate wins. Only when it is null does it become
                // true if any verifying license has AllowsAnyHTTPSCertificate set to true.
                allowAnyHTTPSCertificate ??= licenses.Any(license => license.AllowsAnyHTTPSCertificate == true);
                var ixranixClient = new IxranixClient(serverUrl.ToString(), null, allowAnyHTTPSCertificate.GetValueOrDefault(), serverPublicKey);
                await ixranixClient.SignAsync(challenge, signatures.ToList());

                // The chosen URL is persisted only after the server call returns, so if that call
                // throws, stored licenses keep their previous URL.
                await UpdateServerUrl(licenses, serverUrl);
                return;
            }

            // Reached only when no stored license verifies the challenge, so nothing was sent to a
            // server.
            throw new RegisteredLicenseNotFoundException(Strings.RegisteredLicenseNotFound);
        }

        /// <summary>
        /// Same flow as the authentication overload: verify, sign, send, then persist the URL.
        /// </summary>
        public async Task SignAsync(TransactionChallenge challenge, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            var (licenses, signatures, serverUrl) = await GetSignaturesAsync(challenge, licenseTags);
            if (signatures.Count() > 0)
            {
                allowAnyHTTPSCertificate ??= licenses.Any(license => license.AllowsAnyHTTPSCertificate == true);
                var ixranixClient = new IxranixClient(serverUrl.ToString(), null, allowAnyHTTPSCertificate.GetValueOrDefault(), serverPublicKey);
                await ixranixClient.SignAsync(challenge, signatures.ToList());

                await UpdateServerUrl(licenses, serverUrl);
                return;
            }

            throw new RegisteredLicenseNotFoundException(Strings.RegisteredLicenseNotFound);
        }

        /// <summary>
        /// Same flow for notification challenges, with signatures from GetSignaturesAsync's
        /// notification overload.
        /// </summary>
        public async Task SignAsync(NotificationChallenge challenge, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            var (licenses, signatures, serverUrl) = await GetSignaturesAsync(challenge, licenseTags);
            if (signatures.Count() > 0)
            {
                allowAnyHTTPSCertificate ??= licenses.Any(license => license.AllowsAnyHTTPSCertificate == true);
                var ixranixClient = new IxranixClient(serverUrl.ToString(), null, allowAnyHTTPSCertificate.GetValueOrDefault(), serverPublicKey);
                await ixranixClient.SignAsync(challenge, signatures.ToList());

                await UpdateServerUrl(licenses, serverUrl);
                return;
            }

            throw new RegisteredLicenseNotFoundException(Strings.RegisteredLicenseNotFound);
        }

        public async Task DenyAsync(PendingFastAuth pendingFastAuth, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            // Dispatch mirrors the pending SignAsync overload, routing to the matching DenyAsync
            // instead.
            if ("TRANSACTION_SIGNATURE".Equals(pendingFastAuth.Purpose)){
                var challengeTransaction = await TransactionChallenge.FromBase64Async(pendingFastAuth.Challenge);
                await DenyAsync(challengeTransaction, allowAnyHTTPSCertificate, serverPublicKey, licenseTags);
            } else {
                var challengeAuth = await AuthenticationChallenge.FromBase64Async(pendingFastAuth.Challenge);
                await DenyAsync(challengeAuth, allowAnyHTTPSCertificate, serverPublicKey, licenseTags);
            }
        }

        public async Task DenyAsync(Notification notification, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            var challenge = NotificationChallenge.FromBase64(notification.Challenge);
            await DenyAsync(challenge, allowAnyHTTPSCertificate, serverPublicKey, licenseTags);
        }

        /// <summary>
        /// A denial also needs signatures from verifying licenses. With none, the same
        /// RegisteredLicenseNotFoundException is thrown and the server is not called.
        /// </summary>
        public async Task DenyAsync(AuthenticationChallenge challenge, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            var (licenses, signatures, serverUrl) = await GetSignaturesAsync(challenge, licenseTags);
            if (signatures.Count() > 0)
            {
                allowAnyHTTPSCertificate ??= licenses.Any(license => license.AllowsAnyHTTPSCertificate == true);
                var ixranixClient = new IxranixClient(serverUrl.ToString(), null, allowAnyHTTPSCertificate.GetValueOrDefault(), serverPublicKey);
                await ixranixClient.DenyAsync(challenge, signatures.ToList());

                await UpdateServerUrl(licenses, serverUrl);
                return;
            }

            throw new RegisteredLicenseNotFoundException(Strings.RegisteredLicenseNotFound);
        }

        public async Task DenyAsync(TransactionChallenge challenge, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            var (licenses, signatures, serverUrl) = await GetSignaturesAsync(challenge, licenseTags);
            if (signatures.Count() > 0)
            {
                allowAnyHTTPSCertificate ??= licenses.Any(license => license.AllowsAnyHTTPSCertificate == true);
                var ixranixClient = new IxranixClient(serverUrl.ToString(), null, allowAnyHTTPSCertificate.GetValueOrDefault(), serverPublicKey);
                await ixranixClient.DenyAsync(challenge, signatures.ToList());

                await UpdateServerUrl(licenses, serverUrl);
                return;
            }

            throw new RegisteredLicenseNotFoundException(Strings.RegisteredLicenseNotFound);
        }

        public async Task DenyAsync(NotificationChallenge challenge, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            var (licenses, signatures, serverUrl) = await GetSignaturesAsync(challenge, licenseTags);
            if (signatures.Count() > 0)
            {
                allowAnyHTTPSCertificate ??= licenses.Any(license => license.AllowsAnyHTTPSCertificate == true);
                var ixranixClient = new IxranixClient(serverUrl.ToString(), null, allowAnyHTTPSCertificate.GetValueOrDefault(), serverPublicKey);
                await ixranixClient.DenyAsync(challenge, signatures.ToList());

                await UpdateServerUrl(licenses, serverUrl);
                return;
            }

            throw new RegisteredLicenseNotFoundException(Strings.RegisteredLicenseNotFound);
        }

        [Obsolete("GetPendingsAsync is deprecated, use HandlePendingsAsync")]
        public async Task<IList<PendingFastAuth>> GetPendingsAsync(Action<AccountError> onAccountError, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            // Accounts are queried one after another. With onAccountError set, a failing account
            // is reported and skipped. With it null, the first failure rethrows and pendings
            // gathered from earlier accounts are lost.
            var pendings = new List<PendingFastAuth>();
            var licensesPerAccount = await LicensesPerAccount(licenseTags);
            foreach (var group in licensesPerAccount)
            {
                try
                {
                    // The flag is computed per account from that account's licenses unless the
                    // caller passed one.
                    var allowAnyCertificate = allowAnyHTTPSCertificate ?? group.Value.Any(l => l.AllowsAnyHTTPSCertificate == true);
                    // The client targets the first license's ServerUrl. Groups are formed by
                    // access token alone, so a group is assumed to share one server.
                    var ixranixClient = new IxranixClient(group.Value.First().ServerUrl.ToString(), null, allowAnyCertificate, serverPublicKey);
                    var query = await ixranixClient.GetPendingsAsync(group.Key.AccessToken);
                    pendings.AddRange(query);
                }
                catch (Exception e)
                {
                    if(onAccountError != null) onAccountError(new AccountError(group.Key, e));
                    else throw;
                }
            }
            return pendings;
        }

        public async Task HandlePendingsAsync(Func<IList<PendingFastAuth>, Task> onSuccessAsync, Func<AccountError, Task> onErrorAsync, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            // One task per account is started before any is awaited, so requests and callbacks for
            // different accounts may run concurrently. Callbacks receive each account's list
            // separately, not a combined one.
            var pendingTasks = new List<Task>();
            var licensesPerAccount = await LicensesPerAccount(licenseTags);
            foreach (var group in licensesPerAccount)
            {
                var allowAnyCertificate = allowAnyHTTPSCertificate ?? group.Value.Any(l => l.AllowsAnyHTTPSCertificate == true);
                IxranixClient ixranixClient = new IxranixClient(group.Value.First().ServerUrl.ToString(), null, allowAnyCertificate, serverPublicKey);
                var pendingTask = HandlePendingsAsync(ixranixClient, group.Key, onSuccessAsync, onErrorAsync);
                pendingTasks.Add(pendingTask);
            }
            // WhenAll waits for every account. When onErrorAsync is null, a failing account's
            // exception surfaces here only after the other tasks have finished.
            await Task.WhenAll(pendingTasks);
        }

        public async Task<IList<Notification>> GetNotificationsAsync(Action<AccountError> onAccountError, int page = 1, int pageSize = 100, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            // page and pageSize are applied to each account separately and the results are
            // concatenated. For example, three accounts with pageSize 100 can yield up to 300
            // notifications, with no ordering across accounts.
            var notifications = new List<Notification>();
            var licensesPerAccount = await LicensesPerAccount(licenseTags);
            foreach (var group in licensesPerAccount)
            {
                try
                {
                    var allowAnyCertificate = allowAnyHTTPSCertificate ?? group.Value.Any(l => l.AllowsAnyHTTPSCertificate == true);
                    var ixranixClient = new IxranixClient(group.Value.First().ServerUrl.ToString(), null, allowAnyCertificate, serverPublicKey);
                    var response = await ixranixClient.GetNotificationsAsync(group.Key.AccessToken, page, pageSize);
                    notifications.AddRange(response.Results);
                }
                catch (Exception e)
                {
                    // Error handling matches GetPendingsAsync: report and continue, or rethrow
                    // when no callback is given.
                    if(onAccountError != null) onAccountError(new AccountError(group.Key, e));
                    else throw;
                }
            }
            return notifications;
        }

        public async Task<IList<UpdateFCMTokenResult>> UpdateFCMTokenAsync(Func<string, Task<string>> getFCMTokenAsync, bool? allowAnyHTTPSCertificate = null, string serverPublicKey = null, IList<string> licenseTags = null)
        {
            var result = new List<UpdateFCMTokenResult>();
            // Licenses are grouped by ServerUrl rather than by account, so one token is fetched
            // and one request sent per server.
            var licensesByServerUrl = (await Storage.GetFastAuthLicensesAsync(licenseTags)).GroupBy(license => license.ServerUrl);
            foreach(var group in licensesByServerUrl)
            {
                try
                {
                    string fcmToken = null;
                    try
                    {
                        // The sender id is taken from the first license of the group, so all
                        // licenses on one server are expected to share it.
                        fcmToken = await getFCMTokenAsync(group.First().FcmSenderId);
                    }
                    catch (Exception e)
                    {
                        // The wrapped exception is caught by the outer catch, which records an
                        // error result for every license in the group. The loop then moves on to
                        // the next server.
                        throw new FastAuthException($@"Fail to retrieve FCM token for Sender {group.First().FcmSenderId}: {e.Message}", e);
                    }

                    // A null token skips the group with no request and no result entries. The same
                    // happens when every license already holds the token.
                    if (fcmToken != null)
                    {
                        var licenses = group.Where(license => !fcmToken.Equals(license.FcmToken));
                        if (licenses.Count() > 0)
                        {
                            // The serial numbers are materialized before UpdateFCMToken changes
                            // FcmToken on these license objects. Re-running the lazy filter
                            // afterwards would find nothing stale, so this list is what records
                            // which licenses changed.
                            var serialNumbers = licenses.Select(license => license.SerialNumber).ToList();

                            var challenge = FCMTokenUpdateChallenge.From(fcmToken);
                            // Signing happens eagerly here, before any license is mutated.
                            var signatures = GetSignatures(challenge, licenses);

                            var allowAnyCertificate = allowAnyHTTPSCertificate ?? group.Any(l => l.AllowsAnyHTTPSCertificate == true);
                            var ixranixClient = new IxranixClient(group.Key.ToString(), null, allowAnyCertificate, serverPublicKey);
                            await ixranixClient.UpdateFCMTokenAsync(fcmToken, signatures);
                            // Every license in the group is saved with the new token, including
                            // those that already had it, and only after the server accepted the
                            // update.
                            await UpdateFCMToken(fcmToken, group);

                            // Example: a group of three licenses where two hold an old token
                            // yields two SUCCESS entries and one NOTHING_TO_UPDATE.
                            result.AddRange(group.Select(license => new UpdateFCMTokenResult(license, serialNumbers.Contains(license.SerialNumber) ? UpdateFCMTokenStatus.SUCCESS : UpdateFCMTokenStatus.NOTHING_TO_UPDATE)));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure in token retrieval, the server call or saving marks the whole
                    // group as failed, even if some licenses were already saved.
                    result.AddRange(group.Select(license => new UpdateFCMTokenResult(license, e)));
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a TOTP license from the link's type, serial number, base32 key and issuer. It
        /// saves the license with the caller's replace flag and returns whatever storage returns.
        /// </summary>
        public async Task<License> RegisterAsync(OTPAuthLink link, bool replace = true, string licenseTag = null)
        {
            var license = new TOTPLicense(link.LicenseType, link.SerialNumber)
            {
                Key = link.Base32Key,
                Issuer = link.Issuer,
                tag = licenseTag
            };
            return await Storage.SaveLicenseAsync(license, replace);
        }

        public string GetOTP(TOTPLicense license)
        {
            // The code is read from the license itself. No server or storage access is involved.
            return license.Code;
        }

        public int GetOTPSecondsLeft(int step = TOTPUtilities.STEP)
        {
            // Counts seconds to the next step boundary using only the second within the current
            // minute. Example: step 30 at second 45 gives 45 % 30 = 15, so 30 - 15 = 15. At a
            // boundary the result is the full step, never 0. This lines up with step boundaries
            // only when step divides 60.
            return step - DateTime.UtcNow.Second % step;
        }

        private async Task<(IEnumerable<FastAuthLicense>, IEnumerable<TransactionSignature>, Uri)> GetSignaturesAsync(TransactionChallenge challenge, IList<string> licenseTags)
        {
            // Verify and Sign stay lazy, so every enumeration by the caller repeats them over the
            // fetched list.
            var licenses = (await Storage.GetFastAuthLicensesAsync(licenseTags)).Where(license => license.Verify(challenge));
            var signatures = licenses.Select(license => license.Sign(challenge));
            if (signatures.Count() > 0)
            {
                // The challenge's RegistrationUrl takes priority, otherwise the first verifying
                // license's ServerUrl is used. Example: with no RegistrationUrl and licenses A
                // (url1) and B (url2) both verifying, url1 is used and UpdateServerUrl later
                // rewrites B to url1.
                Uri serverUrl = challenge.Data.RegistrationUrl ?? licenses.First().ServerUrl;
                return (licenses, signatures, serverUrl);
            }
            else
            {
                // The URL is null here, and callers check the signature count before using it.
                return (Enumerable.Empty<FastAuthLicense>(), Enumerable.Empty<TransactionSignature>(), null);
            }
        }

        private async Task<(IEnumerable<FastAuthLicense>, IEnumerable<AuthenticationSignature>, Uri)> GetSignaturesAsync(AuthenticationChallenge challenge, IList<string> licenseTags)
        {
            // Same selection as the transaction overload, for authentication challenges.
            var licenses = (await Storage.GetFastAuthLicensesAsync(licenseTags)).Where(license => license.Verify(challenge));
            var signatures = licenses.Select(license => license.Sign(challenge));
            if (signatures.Count() > 0)
            {
                Uri serverUrl = challenge.Data.RegistrationUrl ?? licenses.First().ServerUrl;
                return (licenses, signatures, serverUrl);
            }
            else
            {
                return (Enumerable.Empty<FastAuthLicense>(), Enumerable.Empty<AuthenticationSignature>(), null);
            }
        }

        private async Task<(IEnumerable<FastAuthLicense>, IEnumerable<NotificationSignature>, Uri)> GetSignaturesAsync(NotificationChallenge challenge, IList<string> licenseTags)
        {
            // Same selection again, for notification challenges.
            var licenses = (await Storage.GetFastAuthLicensesAsync(licenseTags)).Where(license => license.Verify(challenge));
            var signatures = licenses.Select(license => license.Sign(challenge));
            if (signatures.Count() > 0)
            {
                Uri serverUrl = challenge.Data.RegistrationUrl ?? licenses.First().ServerUrl;
                return (licenses, signatures, serverUrl);
            }
            else
            {
                return (Enumerable.Empty<FastAuthLicense>(), Enumerable.Empty<NotificationSignature>(), null);
            }
        }

        private async Task UpdateServerUrl(IEnumerable<FastAuthLicense> licenses, Uri serverUrl)
        {
            foreach (var license in licenses)
            {
                // Only licenses whose URL differs are saved, so matching URLs cause no writes.
                // Equals is called on the stored value, so each license needs a non-null
                // ServerUrl.
                if (!license.ServerUrl.Equals(serverUrl))
                {
                    license.ServerUrl = serverUrl;
                    await Storage.SaveLicenseAsync(license, replace: true);
                }
            }
        }

        private IList<FCMTokenUpdateSignature> GetSignatures(FCMTokenUpdateChallenge challenge, IEnumerable<FastAuthLicense> licenses)
        {
            IList<FCMTokenUpdateSignature> signatures = new List<FCMTokenUpdateSignature>();
            foreach(var license in licenses)
            {
                // The challenge signs with each license in enumeration order, and the list is
                // built eagerly so later mutation of the licenses cannot affect it.
                signatures.Add(challenge.Sign(license));
            }
            return signatures;
        }

        private async Task UpdateFCMToken(string fcmToken, IEnumerable<FastAuthLicense> licenses)
        {
            foreach (var license in licenses)
            {
                // The license objects are changed in place before saving, so callers still holding
                // them see the new token.
                license.FcmToken = fcmToken;
                await Storage.SaveLicenseAsync(license, replace: true);
            }
        }

        private async Task<IDictionary<Account, List<FastAuthLicense>>> LicensesPerAccount(IList<string> licenseTags)
        {
            // Licenses are first grouped by AccessToken, which must be non-null because Dictionary
            // rejects null keys.
            IDictionary<string, List<FastAuthLicense>> licensesByUser = new Dictionary<string, List<FastAuthLicense>>();
            var userLicenses = await Storage.GetFastAuthLicensesAsync(licenseTags);
            foreach (var license in userLicenses)
            {
                if (licensesByUser.ContainsKey(license.AccessToken))
                {
                    licensesByUser[license.AccessToken].Add(license);
                }
                else
                {
                    licensesByUser[license.AccessToken] = new List<FastAuthLicense>() { license };
                }
            }

            IDictionary<Account, List<FastAuthLicense>> licensesPerAccount = new Dictionary<Account, List<FastAuthLicense>>();
            foreach (var pair in licensesByUser)
            {
                // Each group is keyed by an Account built from its first license. Licenses sharing
                // a token but stored with different server URLs end up in one group under the
                // first URL.
                licensesPerAccount[new Account(pair.Value.First().ServerUrl, pair.Value.First().AccessToken)] = pair.Value;
            }

            return licensesPerAccount;
        }

        private async Task HandlePendingsAsync(IxranixClient ixranixClient, Account account, Func<IList<PendingFastAuth>, Task> onSuccessAsync, Func<AccountError, Task> onErrorAsync)
        {
            // Exceptions thrown by onSuccessAsync are caught as well and passed to onErrorAsync
            // for that account. With onErrorAsync null, the exception is rethrown from this
            // account's task.
            try
            {
                var query = await ixranixClient.GetPendingsAsync(account.AccessToken);
                if(onSuccessAsync != null) await onSuccessAsync(query);
            }
            catch (Exception e)
            {
                if(onErrorAsync != null) await onErrorAsync(new AccountError(account, e));
                else throw;
            }
        }
    }
}
