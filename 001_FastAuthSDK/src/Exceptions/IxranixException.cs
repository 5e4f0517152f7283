/*
 * Base for errors tied to a server reply, adding the HttpResponseMessage to the root SDK
 * exception. The response-taking constructors chain to the three-argument one, which sets
 * ServerResponse after the root has stored the message and Cause.
 */
using System.Net.Http;

namespace FastAuthSDK.Exceptions 
{ 
    public class IxranixException : FastAuthException
    {
        public HttpResponseMessage ServerResponse { get; }

        /// <summary>
        /// This form prints in debug mode through the root constructor and leaves ServerResponse
        /// null.
        /// </summary>
        public IxranixException(string message) : base(message) {}

        public IxranixException(string message, System.Exception cause) : base(message, cause) {}

        public IxranixException(string message, System.Exception cause, HttpResponseMessage serverResponse) : this(message, cause)
        {
            ServerResponse = serverResponse;
        }

        public IxranixException(string message, HttpResponseMessage serverResponse) : this(message, null, serverResponse) {}
    }
}
