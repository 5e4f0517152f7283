/*
 * Immutable record of a pending authentication request: its purpose, timestamps, challenge, and
 * notification title and body. Equality and hashing use only Challenge, so two records with the
 * same challenge count as one in sets and dictionaries.
 */
using System.Collections.Generic;
using Org.BouncyCastle.Pkcs;

namespace FastAuthSDK.Models
{
    public class PendingFastAuth
    {
        /// <summary>
        /// Timestamps stay as raw strings; this class does no parsing or ordering on them.
        /// </summary>
        public string Timestamp { get; }
        public string ExpirationTimestamp { get; }
        public string Challenge { get; }
        public string NotificationTitle { get; }
        public string NotificationBody { get; }

        public string Purpose { get; }


        public PendingFastAuth(string purpose, string timestamp, string expirationTimestamp,
            string challenge, string notificationTitle, string notificationBody)
        {
            Timestamp = timestamp;
            ExpirationTimestamp = expirationTimestamp;
            Challenge = challenge;
            NotificationTitle = notificationTitle;
            NotificationBody = notificationBody;
            Purpose = purpose;
        }

        public override bool Equals(object obj)
        {
            var auth = obj as PendingFastAuth;
            return auth != null &&
                   Challenge == auth.Challenge;
        }

        public override int GetHashCode()
        {
            return 15969166 + EqualityComparer<string>.Default.GetHashCode(Challenge);
        }
    }
}
