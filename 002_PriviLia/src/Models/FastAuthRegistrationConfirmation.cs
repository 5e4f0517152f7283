/*
 * Extends a registration confirmation code with an access token; both are fixed at construction.
 */
namespace PriviLia.Models
{
    public class FastAuthRegistrationConfirmation:RegistrationConfirmation
    {
        public string AccessToken { get; }

        public FastAuthRegistrationConfirmation(string code, string accessToken):base(code)
        {
            AccessToken = accessToken;
        }
    }
}
