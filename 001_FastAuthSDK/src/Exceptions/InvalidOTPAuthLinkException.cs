/*
 * Reports an OTP auth link that could not be used, keeping the raw QR code text and the cause.
 */
using System;

namespace FastAuthSDK.Exceptions
{
    public class InvalidOTPAuthLinkException : FastAuthException
    {
        public string QRCode { get; }

        public InvalidOTPAuthLinkException(string message, Exception cause, string qrCode) : base(message, cause)
        {
            QRCode = qrCode;
        }
    }
}
