using FastAuthSDK.Utilities;

namespace FastAuthSDK.Models
{
    public partial class AuthenticationChallenge
    {
        /**
         * Parsing the Authentication Challenge from the Base64 encoded challenge.
         * Throws InvalidChallengeException when it is not a valid authentication challenge.
         */
        public static AuthenticationChallenge FromBase64(string base64Challenge)
        {
            return ChallengeUtilities.Parse(base64Challenge, (data, signature) => new AuthenticationChallenge(AuthenticationChallengeData.From(data), signature, base64Challenge));
        }
    }
}
