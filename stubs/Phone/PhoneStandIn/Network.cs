// Stand-in for the phone's network stack: the one way stand-ins make HTTP requests. With a proxy
// (http_proxy / HTTP_PROXY) every request goes to it in proxy form, https URLs
// sent as plain http (Host kept); without one, requests go direct.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace PhoneStandIn
{
    public static class Network
    {
        private static readonly object sync = new object();
        private static Uri clientProxy;
        private static HttpClient client;

        public static Uri Proxy
        {
            get
            {
                string value = Environment.GetEnvironmentVariable("http_proxy");
                if (string.IsNullOrEmpty(value))
                {
                    value = Environment.GetEnvironmentVariable("HTTP_PROXY");
                }
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }
                if (!value.Contains("://"))
                {
                    value = "http://" + value;
                }
                return new Uri(value);
            }
        }

        public static HttpClient Client
        {
            get
            {
                Uri current = Proxy;
                lock (sync)
                {
                    if (client == null || clientProxy != current)
                    {
                        var handler = new HttpClientHandler();
                        if (current != null)
                        {
                            handler.Proxy = new WebProxy(current);
                            handler.UseProxy = true;
                        }
                        else
                        {
                            handler.UseProxy = false;
                        }
                        client = new HttpClient(handler);
                        clientProxy = current;
                    }
                    return client;
                }
            }
        }

        public static Uri Rewrite(Uri uri)
        {
            if (Proxy == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
            {
                return uri;
            }
            var builder = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttp };
            if (uri.IsDefaultPort)
            {
                builder.Port = -1;
            }
            return builder.Uri;
        }

        public static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
        {
            request.RequestUri = Rewrite(request.RequestUri);
            return Client.SendAsync(request, option);
        }
    }
}
