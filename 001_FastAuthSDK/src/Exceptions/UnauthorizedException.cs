/*
 * Reports an unauthorized server reply with its HTTP response. The message-only and
 * message-with-cause forms leave ErrorCode and ErrorMessage null.
 */
using System.Net.Http;

namespace FastAuthSDK.Exceptions
{
    public class UnauthorizedException : IxranixException
    {
        public string ErrorCode { get; }
        public string ErrorMessage { get; }

        public UnauthorizedException(string message, System.Exception cause, HttpResponseMessage serverResponse) : base(message, cause, serverResponse)
        { }

        public UnauthorizedException(string message, HttpResponseMessage serverResponse) : base(message, serverResponse)
        { }

        /// <summary>
        /// The server's error message doubles as the exception message, and no cause is recorded.
        /// </summary>
        public UnauthorizedException(string errorCode, string errorMessage, HttpResponseMessage serverResponse) : base(errorMessage, null, serverResponse)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
    }
}
