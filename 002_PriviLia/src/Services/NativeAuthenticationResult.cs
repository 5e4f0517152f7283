/*
 * Three possible outcomes of native authentication, including the case where it is unavailable.
 */
namespace PriviLia.Services
{
    public enum NativeAuthenticationResult
    {
        NotAvailable,
        Authenticated,
        NotAuthenticated
    }
}
