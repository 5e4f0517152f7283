/*
 * Immutable wrapper holding a single access token string, set once by the constructor.
 */
namespace FastAuthSDK.HTTPClients
{
    internal class FastAuthRegistrationConfirmationResponse
    {
        public string AccessToken { get; }

        public FastAuthRegistrationConfirmationResponse(string accessToken)
        {
            AccessToken = accessToken;
        }
    }
}
