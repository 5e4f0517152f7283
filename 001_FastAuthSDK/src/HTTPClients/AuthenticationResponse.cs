/*
 * Immutable holder for an authentication reply: the constructor stores username, access token and
 * transaction ID, and read-only properties expose them.
 */
namespace FastAuthSDK.HTTPClients
{
    internal class AuthenticationResponse
    {
        public string AccessToken { get; }
        public string Username { get; }
        public string TransactionID { get; }

        public AuthenticationResponse(string username, string accessToken, string transactionID)
        {
            AccessToken = accessToken;
            Username = username;
            TransactionID = transactionID;
        }
    }
}
