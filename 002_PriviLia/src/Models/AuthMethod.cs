/*
 * Lists four authentication methods; an unset AuthMethod defaults to DEEPLINK.
 */
namespace PriviLia.Models
{
    public enum AuthMethod
    {
        DEEPLINK,
        QR,
        PUSH,
        DEFAULT
    }
}
