// Stands in for the device's network: every request the SDK makes goes to the server named by
// IXRANIX_URL (the server stand-in on this machine), with its path and query kept. The app's own
// server names are not reachable from here.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PhoneHost
{
    public class DeviceNetworkHandler : HttpClientHandler
    {
        readonly Uri server;

        static int inFlight;

        /// <summary>Requests sent and not yet answered.</summary>
        public static int InFlight => inFlight;

        public DeviceNetworkHandler(Uri server) => this.server = server;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new Uri(server, request.RequestUri.PathAndQuery);
            Interlocked.Increment(ref inFlight);
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            finally
            {
                Interlocked.Decrement(ref inFlight);
            }
        }
    }
}
