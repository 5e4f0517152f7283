/*
 * Holds a single read-only code; FastAuthRegistrationConfirmation builds on it.
 */
namespace PriviLia.Models
{
    public class RegistrationConfirmation
    {
        public string Code { get; }

        public RegistrationConfirmation(string code)
        {
            Code = code;
        }
    }
}
