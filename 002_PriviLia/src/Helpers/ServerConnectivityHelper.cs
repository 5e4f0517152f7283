/*
 * Sends one JSON-oriented REST request through a static RestClient shared by all instances, and
 * counts the requests in flight across them. Before and after each request it raises
 * OnNetworkUsageChanged with the target Uri and whether the count is still above zero.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using RestSharp;
using Newtonsoft.Json;

namespace PriviLia.Helpers
{
    public class OnNetworkUsageChangedEventArgs : EventArgs
    {
        public bool Active { get; set; }
        public Uri Uri { get; set; }
    }
    public class ServerConnectivityHelper {
        
        public static event EventHandler<OnNetworkUsageChangedEventArgs> OnNetworkUsageChanged;
        /// <summary>
        /// Changed only through Interlocked. For example, two overlapping calls report true, true
        /// on start, true on the first finish, and false when the count returns to 0.
        /// </summary>
        private static int _connections = 0;
        private static readonly RestClient restClient = new RestClient()
        {
            Timeout = 10000 // 10seconds
        };
        private readonly int Timeout;
        
        public ServerConnectivityHelper(int timeout)
        {
	       Timeout = timeout;
        }
        
        public IRestResponse ProcessConnection(Method method, Uri uri, IDictionary<string, string> queryParameters=null, JObject payload=null, IDictionary<string, string> headers=null)
        {
	        try
	        {
		        if(OnNetworkUsageChanged!=null) OnNetworkUsageChanged.Invoke(Xamarin.Forms.Application.Current, new OnNetworkUsageChangedEventArgs() { Active = Interlocked.Increment(ref _connections)>0, Uri = uri});
		        if(queryParameters == null) queryParameters = new Dictionary<string, string>();
		        if(payload == null) payload = JObject.FromObject(new {});
		        if(headers == null) headers = new Dictionary<string, string>();
		        // The shared client's BaseUrl is the full target, since the request adds no
		        // resource path.
		        restClient.BaseUrl = uri;
		        var request = new RestRequest(method);
		        foreach (var query in queryParameters)
		        {
			        request.AddQueryParameter(query.Key, query.Value);
		        }
		        request.AddHeader("Accept", "application/json");
		        foreach(var header in headers)
		        {
			        request.AddHeader(header.Key, header.Value);
		        }
		        // The payload is always attached as the body, and it is an empty JSON object when
		        // none is given.
		        request.AddParameter("application/json", payload, ParameterType.RequestBody);
		        return restClient.Execute(request);
	        }
	        finally
	        {
		        // This runs in finally so the count drops even when Execute throws.
		        if(OnNetworkUsageChanged!=null) OnNetworkUsageChanged.Invoke(Xamarin.Forms.Application.Current, new OnNetworkUsageChangedEventArgs() { Active = Interlocked.Decrement(ref _connections)>0, Uri = uri});
	        }
        }
    }
}
