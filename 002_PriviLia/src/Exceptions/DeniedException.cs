/*
 * Exception that carries an HTTP status code, an error code and an error message. The message is
 * also passed to the base Exception, so Message starts out equal to ErrorMessage.
 */
using System;
using System.Net;

namespace PriviLia.Exceptions
{
    class DeniedException : Exception
    {
        private HttpStatusCode _httpStatusCode;
        private string _errorCode;
        private string _errorMessage;

        public DeniedException(HttpStatusCode httpStatusCode, string errorCode, string errorMessage) : base(errorMessage)
        {
            HttpStatusCode = httpStatusCode;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public HttpStatusCode HttpStatusCode { get => _httpStatusCode; set => _httpStatusCode = value; }
        public string ErrorCode { get => _errorCode; set => _errorCode = value; }
        /// <summary>
        /// The setters are public, so changing ErrorMessage later leaves the base Message, which is
        /// fixed at construction, unchanged.
        /// </summary>
        public string ErrorMessage { get => _errorMessage; set => _errorMessage = value; }

    }
}
