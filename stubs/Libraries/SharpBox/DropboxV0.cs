// Stand-in for the WP7 transport layer of AppLimit SharpBox (also used by the DropBoxy stand-in):
// Dropbox API v0 requests over PhoneStandIn.Network, OAuth 1.0 HMAC-SHA1 signed by Hammock's
// OAuthCredentials (Authorization header, or the query string for plain download links).
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Hammock.Authentication.OAuth;
using Newtonsoft.Json.Linq;
using PhoneStandIn;

namespace AppLimit.CloudComputing.SharpBox.WP7
{
    internal static class DropboxV0
    {
        internal const string Api = "https://api.dropbox.com/0/";
        internal const string Content = "https://api-content.dropbox.com/0/";

        // "docs/it%27s a.mp3" or "/docs/it's a.mp3" -> "/docs/it%27s%20a.mp3"; the root is "".
        internal static string Escape(string path)
        {
            var result = new StringBuilder();
            foreach (string segment in (path ?? "").Split('/').Where(s => s.Length > 0))
            {
                result.Append('/').Append(OAuthTools.UrlEncode(Uri.UnescapeDataString(segment)));
            }
            return result.ToString();
        }

        private static Uri Address(string address, string[] query)
        {
            var result = new StringBuilder(address);
            for (int i = 0; i < query.Length; i += 2)
            {
                result.Append(i == 0 ? '?' : '&').Append(OAuthTools.UrlEncode(query[i])).Append('=').Append(OAuthTools.UrlEncode(query[i + 1]));
            }
            return new Uri(result.ToString());
        }

        private static string Authorization(OAuthCredentials keys, string method, Uri uri, string[] query)
        {
            var parameters = Enumerable.Range(0, query.Length / 2).Select(i => new System.Collections.Generic.KeyValuePair<string, string>(query[2 * i], query[2 * i + 1]));
            return keys.GetAuthorizationHeader(method, uri, parameters.ToList());
        }

        // query holds name, value, name, value, ...
        internal static Task<HttpResponseMessage> SendAsync(OAuthCredentials keys, HttpMethod method, string address, HttpContent body, params string[] query)
        {
            Uri uri = Address(address, query);
            var message = new HttpRequestMessage(method, uri) { Content = body };
            message.Headers.TryAddWithoutValidation("Authorization", Authorization(keys, method.Method, uri, query));
            return Network.SendAsync(message, HttpCompletionOption.ResponseHeadersRead);
        }

        internal static HttpResponseMessage Send(OAuthCredentials keys, HttpMethod method, string address, HttpContent body, params string[] query)
        {
            return SendAsync(keys, method, address, body, query).GetAwaiter().GetResult();
        }

        // A GET link carrying its OAuth signature in the query string, for plain downloaders
        // (plain http when the network goes through a proxy, as every request of the stand-ins).
        internal static Uri SignedLink(OAuthCredentials keys, string address)
        {
            Uri uri = Address(address, new string[0]);
            string oauth = Authorization(keys, "GET", uri, new string[0]).Substring("OAuth ".Length);
            return Network.Rewrite(new Uri(address + "?" + oauth.Replace("\"", "").Replace(", ", "&")));
        }

        internal static HttpContent Upload(HttpContent file, string fileName)
        {
            var content = new MultipartFormDataContent();
            content.Add(file, "\"file\"", "\"" + fileName + "\"");
            return content;
        }

        // The message of a failed reply: Dropbox's {"error": ...} when there is one.
        internal static string Error(HttpResponseMessage reply)
        {
            string body = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            try
            {
                string error = (string)JObject.Parse(body)["error"];
                if (!string.IsNullOrEmpty(error))
                {
                    return error;
                }
            }
            catch (Exception)
            {
            }
            return string.Format("({0}) {1}", (int)reply.StatusCode, reply.ReasonPhrase);
        }
    }
}
