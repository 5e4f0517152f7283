using FastAuthSDK.Utilities;

namespace FastAuthSDK.Models
{
    public partial class TransactionChallenge
    {
        /**
         * Parsing the Transaction Challenge from the Base64 encoded challenge.
         * Throws InvalidChallengeException when it is not a valid transaction challenge.
         */
        public static TransactionChallenge FromBase64(string base64Challenge)
        {
            return ChallengeUtilities.Parse(base64Challenge, (data, signature) => new TransactionChallenge(TransactionChallengeData.From(data), signature, base64Challenge));
        }
    }
}
