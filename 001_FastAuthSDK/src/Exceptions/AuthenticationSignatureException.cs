/*
 * Signals an authentication signature failure, passing the message, cause and server response
 * unchanged to the base exception.
 */
using System.Net.Http;

namespace FastAuthSDK.Exceptions
{
    public class AuthenticationSignatureException : IxranixException
    {
        public AuthenticationSignatureException(string message, System.Exception cause, HttpResponseMessage serverResponse) : base(message, cause, serverResponse)
        {
        }
    }
}
