/*
 * Holds a parsed authentication challenge: its decoded data fields, the server signature over
 * them, and the original Base64 text. Parsing goes through FromBase64, which the async and
 * validity helpers all call. A license checks the server signature with VerifyWithLicense and
 * answers with Sign. Sign signs the Base64 text itself, not the decoded fields.
 */
using FastAuthSDK.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace FastAuthSDK.Models
{
    public partial class AuthenticationChallenge
    {
        public byte[] Signature { get; }
        public readonly string Base64Challenge;
        public AuthenticationChallengeData Data { get; }

        /**
         * Parsing the Authentication Challenge strings from the Base64 encoded challenge.
         *
         * @param String base64Challenge. The Base64 encoded challenge from the web, mobile or any notification service.
         * @result an AuthenticationChallenge object.
         */
        public static async Task<AuthenticationChallenge> FromBase64Async(string base64Challenge)
        {
            // Runs the synchronous parser on a pool thread, so a parse failure surfaces as the
            // exception of the awaited task.
            return await Task.Run(() => {
                return FromBase64(base64Challenge);
            });
        }

        /**
         * Signing the current challenge with the current user license.
         */
        public AuthenticationSignature Sign(FastAuthLicense license)
        {
            // The signed bytes are the UTF-8 encoding of the Base64 challenge text as received,
            // not of the decoded fields. The result pairs the signature with the license serial
            // number.
            return new AuthenticationSignature(license.SerialNumber, license.SignAuthentication(Encoding.UTF8.GetBytes(Base64Challenge)));
        }

        /// <summary>
        /// Any exception from parsing, whatever its type, yields false, and nothing from a
        /// successful parse is kept.
        /// </summary>
        public static bool IsValidAuthenticationChallenge(string base64Challenge)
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

        public static async Task<bool> IsValidAuthenticationChallengeAsync(string base64Challenge)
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

        protected internal bool VerifyWithLicense(FastAuthLicense license)
        {
            try
            {
                // Every entry of Data.All is turned into text and joined with no separator; for
                // example, entries "s1" and "reg" give "s1reg". That text is UTF-8 encoded and
                // checked with SHA256withRSA against the server public key. A null key, null data
                // or a failed check all end as false through the catch.
                return BouncyCastleUtilities.Verify(license.ServerPublicKey, Encoding.UTF8.GetBytes(string.Join("", Data.All.ToList().ConvertAll((i) => { return i.ToString(); }).ToArray())), Signature);
            }
            catch (Exception)
            {
                return false;
            }
        }


        // Private Constructor

        private AuthenticationChallenge(AuthenticationChallengeData data, byte[] signature, string base64Challenge)
        {
            Data = data;
            Signature = signature;
            Base64Challenge = base64Challenge;
        }


        public class AuthenticationChallengeData
        {
            public string AuthSessionID { get; set; }
            public Uri RegistrationUrl { get; set; }
            public IList<string> All { get; set; }

            public static AuthenticationChallengeData From(IList<string> list)
            {
                // At least two entries are needed: the first becomes the session ID and the second
                // the registration URL. The full list, extra entries included, is kept in All for
                // signature checking.
                if (list.Count >= 2)
                {
                    return new AuthenticationChallengeData(list.ElementAt(0), list.ElementAt(1), list);
                }
                throw new ArgumentException(String.Format("'data' entry is not valid: {0}", string.Join(",", list)));
            }

            public AuthenticationChallengeData(string authSessionID, string registrationUrl, IList<string> all)
            {
                AuthSessionID = authSessionID;
                // Null or empty URL text leaves RegistrationUrl null. Non-empty text that is not
                // an absolute URI makes the Uri constructor throw.
                RegistrationUrl = (!string.IsNullOrEmpty(registrationUrl)) ? new Uri(registrationUrl) : null;
                All = all;
            }
        }
    }
}
