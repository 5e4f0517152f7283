/*
 * Separates plain authentication from transaction signature; an unset value defaults to
 * AUTHENTICATION.
 */
namespace PriviLia.Models
{
    public enum AuthType
    {
        AUTHENTICATION,
        TRANSACTION_SIGNATURE
    }
}
