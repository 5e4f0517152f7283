/*
 * Immutable pair of an access token and a username, both set once in the constructor.
 */
namespace PriviLia.Models
{
    public class AuthenticationResult
    {
        public string AccessToken { get; }
        public string Username { get; }

        public AuthenticationResult(string accessToken, string username)
        {
            AccessToken = accessToken;
            Username = username;
        }
    }
}
