/*
 * Reports a failed registration confirmation with the server response. Code is a settable string,
 * separate from the nested ErrorCode enum, so callers fill it in after construction.
 */
using System.Net.Http;

namespace FastAuthSDK.Exceptions
{
    public class RegistrationConfirmationException : IxranixException
    {
        public enum ErrorCode
        {
            CHALLENGE_REQUIRED,
            INVALID_OTP,
            CHALLENGE_NOT_FOUND_OR_SIGNED
        }
        /// <summary>
        /// Neither constructor sets Code, so it stays null unless assigned afterward.
        /// </summary>
        public string Code
        {
            set; get;
        }
    
        public RegistrationConfirmationException(string message, System.Exception cause, HttpResponseMessage serverResponse) : base(message, cause, serverResponse)
        {
        }

        public RegistrationConfirmationException(string message, HttpResponseMessage serverResponse) : this(message, null, serverResponse)
        { }
    }
}
