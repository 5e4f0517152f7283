/*
 * Reports a failed authentication together with the server's HTTP response. One constructor
 * records a code, a transaction ID and a reply message; the other wraps a cause.
 */
using System.Net.Http;

namespace FastAuthSDK.Exceptions 
{ 
    public class AuthenticationException : IxranixException
    {

        public string Code { get; }
        public string TransactionID { get; }
        public string ReplyMessage { get; }

        /// <summary>
        /// The reply message also becomes the exception message, and the cause is null.
        /// </summary>
        public AuthenticationException(string code, string transactionID, string replyMessage, HttpResponseMessage serverResponse) : this(replyMessage, null, serverResponse)
        {
            Code = code;
            TransactionID = transactionID;
            ReplyMessage = replyMessage;
        }

        public AuthenticationException(string message, System.Exception cause, HttpResponseMessage serverResponse) : base(message, cause, serverResponse) {}
    }
}
