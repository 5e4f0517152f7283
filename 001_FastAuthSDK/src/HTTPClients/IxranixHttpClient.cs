/*
 * HttpClient subclass that sends every request through one SendAsync override so that failures can
 * be logged and reclassified. In debug mode a failed request's URI and body are printed before
 * anything is thrown. An HttpRequestException whose inner exception is a TLS
 * AuthenticationException becomes an InvalidCertificateException; other failures are rethrown.
 */
using FastAuthSDK.Exceptions;
using FastAuthSDK.i18n;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FastAuthSDK.HTTPClients
{
    internal class IxranixHttpClient: HttpClient
    {
        public IxranixHttpClient(HttpMessageHandler handler) : base(handler) {}

        public async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            catch(HttpRequestException e)
            {
                if (SDKConfiguration.DEBUG)
                {
                    Console.WriteLine($"{nameof(IxranixHttpClient)} ERROR - URI: {request.RequestUri.ToString()}");
                    string payload = request.Content != null ? await request.Content.ReadAsStringAsync() : null;
                    Console.WriteLine($"{nameof(IxranixHttpClient)} ERROR - Payload: {payload}");
                }

                // The full namespace is needed because FastAuthSDK.Exceptions, which is imported
                // here, has its own AuthenticationException.
                if (e.InnerException is System.Security.Authentication.AuthenticationException)
                {
                    // Thrown from inside a catch clause, this escapes the sibling catch below, so
                    // it is not logged a second time.
                    throw new InvalidCertificateException(Strings.InvalidCertificateError, e);
                }
                else
                {
                    throw e;
                }
            }
            catch (Exception e)
            {
                if (SDKConfiguration.DEBUG)
                {
                    Console.WriteLine($"{nameof(IxranixHttpClient)} ERROR - URI: {request.RequestUri.ToString()}");
                    string payload = request.Content != null ? await request.Content.ReadAsStringAsync() : null;
                    Console.WriteLine($"{nameof(IxranixHttpClient)} ERROR - Payload: {payload}");
                }

                throw e;
            }
        }
    }
}
