/*
 * Parses a base64 transaction challenge into data fields and a server signature, verifies that
 * signature against a FastAuthLicense, and builds replies with the license's transaction signer.
 * FromBase64Async runs FromBase64 through Task.Run, and the IsValid methods report whether parsing
 * succeeds. ChecksumForLicense signs the original base64 text, which is why that text is stored
 * next to the parsed data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FastAuthSDK.Utilities;
using Newtonsoft.Json.Linq;

namespace FastAuthSDK.Models
{
    public partial class TransactionChallenge
    {
        /// <summary>
        /// Kept verbatim because ChecksumForLicense signs this exact string.
        /// </summary>
        protected internal readonly string Base64Challenge;

        public TransactionChallengeData Data { get; }
        public byte[] Signature { get; }

        public static async Task<TransactionChallenge> FromBase64Async(string base64Challenge)
        {
            return await Task.Run(() =>
            {
                return FromBase64(base64Challenge);
            });
        }

        /// <summary>
        /// Any exception from parsing, of any type, becomes false; the async check follows the same
        /// rule.
        /// </summary>
        public static bool IsValidTransactionChallenge(string base64Challenge)
        {
            try
            {
                FromBase64(base64Challenge);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task<bool> IsValidTransactionChallengeAsync(string base64Challenge)
        {
            try
            {
                await FromBase64Async(base64Challenge);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The signature covers Data when it is non-empty and DataHash otherwise, so with Data ""
        /// and DataHash "h1" the signed bytes are UTF-8 "h1". The checksum covers all items joined
        /// with no separator.
        /// </summary>
        public TransactionSignature Sign(FastAuthLicense license)
        {
            var data = !string.IsNullOrEmpty(Data.Data) ? Data.Data : Data.DataHash;

            return new TransactionSignature(
                license.SerialNumber,
                license.SignTransaction(Encoding.UTF8.GetBytes(data)),
                license.SignTransaction(Encoding.UTF8.GetBytes(string.Join("", Data.All))));
        }

        /// <summary>
        /// Checks Signature with the server public key over the separator-free concatenation of
        /// every data item; any exception becomes false.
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

        private TransactionChallenge(TransactionChallengeData data, byte[] signature, string base64Challenge)
        {
            Data = data;
            Signature = signature;
            Base64Challenge = base64Challenge;
        }

        public class TransactionChallengeData
        {
            public string Data { get; set; }
            public string DataHash { get; set; }
            public string TransactionId { get; set; }
            public string UTCTimestamp { get; set; }
            public Uri RegistrationUrl { get; set; }
            public IList<string> All { get; set; }

            /// <summary>
            /// Fields map by position: data, data hash, transaction ID, timestamp, registration
            /// URL. Any further items stay only in All and still feed signing and verification.
            /// </summary>
            public static TransactionChallengeData From(IList<string> list)
            {
                if (list.Count >= 5)
                {
                    return new TransactionChallengeData(
                        list.ElementAt(0), list.ElementAt(1), list.ElementAt(2), list.ElementAt(3),
                        list.ElementAt(4), list);
                }

                throw new ArgumentException(
                    $"'data' entry is not valid: {string.Join(",", list)}. Data entry should contain at least 5 elements but has {list.Count}");
            }

            public TransactionChallengeData(string data, string dataHash, string transactionId, string timestamp,
                string registrationUrl, IList<string> all)
            {
                Data = data;
                DataHash = dataHash;
                TransactionId = transactionId;
                // Unlike the notification variant, the timestamp is kept as the raw string without
                // parsing.
                UTCTimestamp = timestamp;
                // A null or empty URL gives null; a malformed one throws UriFormatException.
                RegistrationUrl = !string.IsNullOrEmpty(registrationUrl) ? new Uri(registrationUrl) : null;
                All = all;
            }
        }
    }
}
