/*
 * Carries only a message, which the root constructor prints in debug mode.
 */
namespace FastAuthSDK.Exceptions
{
    public class RegisteredLicenseNotFoundException : FastAuthException
    {
        public RegisteredLicenseNotFoundException(string message) : base(message)
        {
        }
    }
}
