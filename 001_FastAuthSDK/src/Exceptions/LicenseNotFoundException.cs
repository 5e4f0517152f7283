/*
 * Reports a missing license along with the server's HTTP response. The two-argument constructor
 * passes a null cause.
 */
using System.Net.Http;

namespace FastAuthSDK.Exceptions
{
    public class LicenseNotFoundException : IxranixException
    {
        public LicenseNotFoundException(string message, System.Exception cause, HttpResponseMessage serverResponse) : base(message, cause, serverResponse)
        {
        }

        public LicenseNotFoundException(string message, HttpResponseMessage serverResponse) : this(message, null, serverResponse)
        { }
    }
}
