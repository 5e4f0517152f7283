/*
 * Lists two QR reader choices; an unset value defaults to ZXING.
 */
namespace PriviLia.Helpers
{
    public enum QRReaders
    {
        ZXING,
        SCANDIT
    }
}
