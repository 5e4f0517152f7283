/*
 * Carries the server's HTTP response and the name of the API it concerns, with no inner cause.
 */
using System.Net.Http;

namespace FastAuthSDK.Exceptions
{
    public class APINotSupportedException : IxranixException
    {
        public string API { get; }

        public APINotSupportedException(string api, string message, HttpResponseMessage serverResponse) : base(message, null, serverResponse)
        {
            API = api;
        }
    }
}
