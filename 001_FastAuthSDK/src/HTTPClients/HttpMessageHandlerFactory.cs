/*
 * Settable hook that maps an allow-any-HTTPS-certificate flag to an HttpClientHandler; the default
 * ignores the flag and returns null.
 */
using System;
using System.Net.Http;

namespace FastAuthSDK.HTTPClients
{
    public static class HttpMessageHandlerFactory
    {
        public static Func<bool, HttpClientHandler> HttpMessageHandlerCtor { get; set; } = (allowAnyHTTPSCertificate) => { return null; };
    }
}
