/*
 * Public surface of the SDK: license registration against a server or from a scanned OTP auth
 * link, storage through a replaceable IStorage, signing and denying of challenges, pending and
 * notification retrieval, and TOTP code generation. Network calls share optional
 * allowAnyHTTPSCertificate and serverPublicKey parameters. Most methods take licenseTags, the same
 * parameter the IStorage list getters accept.
 */
using FastAuthSDK.Exceptions;
using FastAuthSDK.HTTPClients;
using FastAuthSDK.i18n;
using FastAuthSDK.Models;
using FastAuthSDK.Storage;
using FastAuthSDK.Utilities;
using OtpNet;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace FastAuthSDK
{
    public interface IFastAuthSDK
    {
        string Version { get; }
        /// <summary>
        /// Storage has a setter, so the backing store can be swapped at runtime.
        /// </summary>
        IStorage Storage { get; set; }

        /// <summary>
        /// getFCMTokenAsync is optional, as in IIxranixClient.RegisterAsync. licenseTag is a single
        /// string here, not the licenseTags list the other methods take.
        /// </summary>
        Task<RegistrationResult> RegisterLicensesAsync(string url, string username, string password, Func<string, Task<string>> getFCMTokenAsync = null, bool allowAnyHTTPSCertificate = false, string serverPublicKey = null, string licenseTag = null);
        /// <summary>
        /// Obsolete form that returns only a license list, while RegisterLicensesAsync returns a
        /// RegistrationResult.
        /// </summary>
        [Obsolete("RegisterAsync is deprecated, use RegisterLicensesAsync")]
        Task<IList<License>> RegisterAsync(string url, string username, string password, Func<string, Task<string>> getFCMTokenAsync = null, bool allowAnyHTTPSCertificate = false, string serverPublicKey = null, string licenseTag = null);
        /// <summary>
        /// Validity checks exist only for authentication and transaction challenges, not for
        /// notification ones.
        /// </summary>
        Task<bool> IsValidAsync(AuthenticationChallenge challenge, IList<string> licenseTags = null);
        Task<bool> IsValidAsync(TransactionChallenge challenge, IList<string> licenseTags = null);
        /// <summary>
        /// allowAnyHTTPSCertificate is a nullable bool here, unlike the plain bool taken by the
        /// register methods.
        /// </summary>
        Task SignAsync(PendingFastAuth pendingFastAuth, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        Task SignAsync(Notification notification, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        Task SignAsync(AuthenticationChallenge challenge, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        Task SignAsync(TransactionChallenge challenge, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        Task SignAsync(NotificationChallenge challenge, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        /// <summary>
        /// The deny overloads mirror the sign overloads one for one, over the same five input
        /// kinds.
        /// </summary>
        Task DenyAsync(PendingFastAuth pendingFastAuth, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        Task DenyAsync(Notification notification, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        Task DenyAsync(AuthenticationChallenge challenge, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        Task DenyAsync(TransactionChallenge challenge, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        Task DenyAsync(NotificationChallenge challenge, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);

        /// <summary>
        /// Besides the returned list, account errors are passed to the onAccountError callback.
        /// </summary>
        Task<IList<PendingFastAuth>> GetPendingsAsync(Action<AccountError> onAccountError, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        /// <summary>
        /// Instead of returning the pendings, this hands them to an async success callback and
        /// sends account errors to an async error callback.
        /// </summary>
        Task HandlePendingsAsync(Func<IList<PendingFastAuth>, Task> onSuccessAsync, Func<AccountError, Task> onErrorAsync, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);

        /// <summary>
        /// page defaults to 1 and pageSize to 100, values that IIxranixClient.GetNotificationsAsync
        /// requires explicitly.
        /// </summary>
        Task<IList<Notification>> GetNotificationsAsync(Action<AccountError> onAccountError, int page = 1, int pageSize = 100, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);
        /// <summary>
        /// Takes the same FCM token callback shape as registration and returns a list of
        /// UpdateFCMTokenResult.
        /// </summary>
        Task<IList<UpdateFCMTokenResult>> UpdateFCMTokenAsync(Func<string, Task<string>> getFCMTokenAsync, bool? allowAnyHTTPSCertificate = false, string serverPublicKey = null, IList<string> licenseTags = null);

        /// <summary>
        /// Registers from a scanned OTPAuthLink without a server URL. replace defaults to true, as
        /// it does in IStorage.SaveLicenseAsync.
        /// </summary>
        Task<License> RegisterAsync(OTPAuthLink registrationQRCode, bool replace = true, string licenseTag = null);

        string GetOTP(TOTPLicense license);

        /// <summary>
        /// step defaults to TOTPUtilities.STEP, so callers that use a different period must pass it
        /// explicitly.
        /// </summary>
        int GetOTPSecondsLeft(int step = TOTPUtilities.STEP);
    }
}
