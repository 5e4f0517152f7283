/*
 * Reports a forbidden server reply with its HTTP response. The two-argument constructor is the
 * same as passing a null cause.
 */
using System.Net.Http;

namespace FastAuthSDK.Exceptions
{
    public class ForbiddenException : IxranixException
    {
        public ForbiddenException(string message, System.Exception cause, HttpResponseMessage serverResponse) : base(message, cause, serverResponse)
        {
        }

        public ForbiddenException(string message, HttpResponseMessage serverResponse) : this(message, null, serverResponse)
        { }
    }
}
