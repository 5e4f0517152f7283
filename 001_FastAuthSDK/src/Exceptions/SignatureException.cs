/*
 * Reports a server-side signature failure with its HTTP response. The message-only and
 * message-with-cause forms leave ErrorCode and ErrorMessage null.
 */
using System.Net.Http;

namespace FastAuthSDK.Exceptions
{
    public class SignatureException : IxranixException
    {
        public string ErrorCode { get; }
        public string ErrorMessage { get; }

        public SignatureException(string message, System.Exception cause, HttpResponseMessage serverResponse) : base(message, cause, serverResponse)
        { }

        public SignatureException(string message, HttpResponseMessage serverResponse) : base(message, serverResponse)
        { }

        /// <summary>
        /// The server's error message also becomes the exception message, and no cause is set.
        /// </summary>
        public SignatureException(string errorCode, string errorMessage, HttpResponseMessage serverResponse) : base(errorMessage, null, serverResponse)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
    }
}
