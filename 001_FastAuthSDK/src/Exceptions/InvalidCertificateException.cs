/*
 * Wraps a TLS authentication failure as a certificate error, keeping the original exception as
 * Cause.
 */
using System;

namespace FastAuthSDK.Exceptions
{
    public class InvalidCertificateException : FastAuthException
    {
        public InvalidCertificateException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
