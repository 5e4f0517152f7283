/*
 * Two-state outcome of a registration: SUCCESS or ERROR.
 */
namespace FastAuthSDK.Models
{
    public enum RegistrationStatus
    {
        SUCCESS, ERROR
    }
}
