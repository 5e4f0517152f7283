/*
 * Immutable data for one authentication or signing request, and for a pending request with its
 * timestamps. Helpers turn plain strings into the AuthMethod and AuthType enums.
 */
using PriviLia.Helpers;

namespace PriviLia.Models
{
    public class AuthenticationRequest
    {
        public string NotificationTitle { get; }
        public string NotificationBody { get; }
        public AuthType AuthenticationType { get; }
        public string DeeplinkAppSource { get; }
        public AuthMethod AuthenticationMethod { get; }
        public string Challenge { get; }

        public AuthenticationRequest(
            string title,
            string body,
            AuthType authenticationType,
            string challenge,
            AuthMethod authenticationMethod, string deeplinkAppSource)
        {
            NotificationTitle = title;
            NotificationBody = body;
            AuthenticationType = authenticationType;
            Challenge = challenge;
            AuthenticationMethod = authenticationMethod;
            DeeplinkAppSource = deeplinkAppSource;
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "qr", "deeplink" and "push" map to their methods,
        /// and any other string, e.g. "QR", falls back to DEFAULT. The method argument must not be
        /// null, since Equals is called on it.
        /// </summary>
        public static AuthMethod GetAuthMethodFromString(string method)
        {
            if (method.Equals("qr"))
                return AuthMethod.QR;
            if (method.Equals("deeplink"))
                return AuthMethod.DEEPLINK;
            if (method.Equals("push"))
                return AuthMethod.PUSH;

            return AuthMethod.DEFAULT;
        }

        /// <summary>
        /// Only the exact string TRANSACTION_SIGNATURE yields that type. Everything else, including
        /// "transaction_signature", is treated as AUTHENTICATION. Type must not be null.
        /// </summary>
        public static AuthType GetAuthenticationTypeFromString(string Type)
        {
            if(Type.Equals("TRANSACTION_SIGNATURE"))
                return AuthType.TRANSACTION_SIGNATURE;

            return AuthType.AUTHENTICATION;
        }
    }

    public class FastAuthPending
    {
        public string Timestamp { get; }
        public string ExpirationTimestamp { get; }
        public string Challenge { get; }
        public AuthenticationRequest AuthenticationRequest { get; }
        public FastAuthPending(
            string timestamp,
            string expirationTimestamp,
            AuthenticationRequest authenticationRequest)
        {
            Timestamp = timestamp;
            ExpirationTimestamp = expirationTimestamp;
            // Challenge is copied from the request, so authenticationRequest must not be null, and
            // the two challenges always agree.
            Challenge = authenticationRequest.Challenge;
            AuthenticationRequest = authenticationRequest;
        }
    }
}
