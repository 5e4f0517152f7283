/*
 * Parses a base64 notification challenge into its data fields and a server signature, checks that
 * signature against a FastAuthLicense's server public key, and builds signed replies. FromBase64
 * passes the string to ChallengeUtilities.Parse, whose callback receives the data list and the
 * signature. NotificationChallengeData.From then maps the first five items to named fields. Sign
 * produces a NotificationSignature, and ChecksumForLicense signs the original base64 text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FastAuthSDK.Utilities;
using Newtonsoft.Json.Linq;

namespace FastAuthSDK.Models
{
    public class NotificationChallenge
    {
        /// <summary>
        /// Kept verbatim because ChecksumForLicense signs this exact string, not a re-encoding of
        /// the parsed data.
        /// </summary>
        protected internal readonly string Base64Challenge;

        public NotificationChallengeData Data { get; }
        public byte[] Signature { get; }

        /// <summary>
        /// The signature covers Title followed directly by Body, and the checksum covers all data
        /// items joined without separators; the license's notification signer produces both.
        /// </summary>
        public NotificationSignature Sign(FastAuthLicense license)
        {
            return new NotificationSignature(
                license.SerialNumber,
                license.SignNotification(Encoding.UTF8.GetBytes($"{Data.Title}{Data.Body}")),
                license.SignNotification(Encoding.UTF8.GetBytes(string.Join("", Data.All))));
        }

        /// <summary>
        /// Rebuilds the separator-free concatenation of every data item and checks Signature over
        /// it with the server public key; any exception during verification is reported as false
        /// instead of being thrown.
        /// </summary>
        protected internal bool VerifyWithLicense(FastAuthLicense license)
        {
            try
            {
                return BouncyCastleUtilities.Verify(license.ServerPublicKey,
                    Encoding.UTF8.GetBytes(string.Join("", Data.All
                        .ToList()
                        .ConvertAll(i => i.ToString()).ToArray())), Signature);
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected internal byte[] ChecksumForLicense(FastAuthLicense fastAuthLicense)
        {
            return fastAuthLicense.SignTransaction(Encoding.UTF8.GetBytes(Base64Challenge));
        }

        public static NotificationChallenge FromBase64(string base64Challenge)
        {
            // The lambda captures base64Challenge, so the built object keeps the original encoded
            // text for ChecksumForLicense.
            return ChallengeUtilities.Parse(base64Challenge, (data, signature) => new NotificationChallenge(NotificationChallengeData.From(data), signature, base64Challenge));
        }

        private NotificationChallenge(NotificationChallengeData data, byte[] signature, string base64Challenge)
        {
            Data = data;
            Signature = signature;
            Base64Challenge = base64Challenge;
        }

        public class NotificationChallengeData
        {
            public string Title { get; set; }
            public string Body { get; set; }
            public string TransactionId { get; set; }
            public DateTime UTCTimestamp { get; set; }
            public Uri RegistrationUrl { get; set; }
            public IList<string> All { get; set; }

            public static NotificationChallengeData From(IList<string> list)
            {
                // Items beyond the fifth are not mapped to fields but stay in All, so they still
                // count toward signing and verification.
                if (list.Count >= 5)
                {
                    return new NotificationChallengeData(
                        list.ElementAt(0), list.ElementAt(1), list.ElementAt(2), list.ElementAt(3),
                        list.ElementAt(4), list);
                }

                throw new ArgumentException(
                    $"'data' entry is not valid: {string.Join(",", list)}. Data entry should contain at least 5 elements but has {list.Count}");
            }

            public NotificationChallengeData(string title, string body, string transactionId, string timestamp,
                string registrationUrl, IList<string> all)
            {
                Title = title;
                Body = body;
                TransactionId = transactionId;
                // Convert.ToDateTime parses with the current culture: a null timestamp gives
                // DateTime.MinValue, and text it cannot parse throws FormatException out of the
                // constructor.
                UTCTimestamp = Convert.ToDateTime(timestamp);
                // A null or empty URL becomes null instead of throwing; a malformed non-empty one
                // throws UriFormatException.
                RegistrationUrl = !string.IsNullOrEmpty(registrationUrl) ? new Uri(registrationUrl) : null;
                All = all;
            }
        }
    }

    /// <summary>
    /// Pairs a license serial number with a checksum only, with no signature field, unlike
    /// NotificationSignature.
    /// </summary>
    public class NotificationRejectedSignature
    {
        public string SerialNumber { get; set; }
        public byte[] Checksum { get; set; }

        public NotificationRejectedSignature(string serialNumber, byte[] checksum)
        {
            SerialNumber = serialNumber;
            Checksum = checksum;
        }
    }

    public class NotificationSignature
    {
        public string SerialNumber { get; set; }
        public byte[] Signature { get; set; }
        public byte[] Checksum { get; set; }

        public NotificationSignature(string serialNumber, byte[] signature, byte[] checksum)
        {
            SerialNumber = serialNumber;
            Signature = signature;
            Checksum = checksum;
        }
    }
}
