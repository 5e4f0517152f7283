/*
 * Contract for talking to one server, whose address ServerUrl exposes. Registration takes
 * credentials and an optional async callback that returns an FCM token. Sign and deny come in one
 * overload per challenge kind, each pairing a challenge with its matching signature list. Pending
 * items and paged notifications are fetched with an OAuth2 access token, and FCM token updates
 * carry their own signature list.
 */
using FastAuthSDK.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FastAuthSDK.HTTPClients
{
    public interface IIxranixClient
    {
        Uri ServerUrl { get; }

        Task<RegistrationResult> RegisterAsync(string username, string password, Func<string, Task<string>> getFCMTokenAsync = null);
        Task SignAsync(AuthenticationChallenge challenge, IList<AuthenticationSignature> signatures);
        Task SignAsync(TransactionChallenge challenge, IList<TransactionSignature> signatures);
        Task SignAsync(NotificationChallenge challenge, IList<NotificationSignature> signatures);
        Task DenyAsync(AuthenticationChallenge challenge, IList<AuthenticationSignature> signatures);
        Task DenyAsync(TransactionChallenge challenge, IList<TransactionSignature> signatures);
        Task DenyAsync(NotificationChallenge challenge, IList<NotificationSignature> signatures);
        Task<IList<PendingFastAuth>> GetPendingsAsync(string oauth2AccessToken);
        Task<GetNotificationsResponse> GetNotificationsAsync(string oauth2AccessToken, int page, int pageSize);
        Task UpdateFCMTokenAsync(string fcmToken, IList<FCMTokenUpdateSignature> signatures);
    }
}
