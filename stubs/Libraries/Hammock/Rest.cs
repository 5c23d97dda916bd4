// Stand-in for Hammock (REST client library): RestClient, RestRequest, RestResponse and RestCallback
// as BoxFiles calls them. Requests really go over HTTP (through PhoneStandIn.Network): parameters in
// the query string, files as a multipart POST, OAuth 1.0 signed in the Authorization header.
// Callbacks come on a worker thread, as on the phone.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Hammock.Authentication.OAuth;
using Hammock.Retries;
using Hammock.Serialization;
using PhoneStandIn;

namespace Hammock
{
    public delegate void RestCallback(RestRequest request, RestResponse response, object userState);

    public class RestRequest
    {
        internal readonly List<KeyValuePair<string, string>> Parameters = new List<KeyValuePair<string, string>>();
        internal readonly List<PostedFile> Files = new List<PostedFile>();

        public string Path { get; set; }

        public string VersionPath { get; set; }

        public OAuthCredentials Credentials { get; set; }

        public void AddParameter(string name, string value)
        {
            Parameters.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AddFile(string name, string fileName, string filePath)
        {
            Files.Add(new PostedFile { Name = name, FileName = fileName, FilePath = filePath });
        }
    }

    public class RestResponse
    {
        public HttpStatusCode StatusCode { get; internal set; }

        public string StatusDescription { get; internal set; }

        public Exception InnerException { get; internal set; }

        public string Content { get; internal set; }

        public byte[] ResponseBytes { get; internal set; }
    }

    public class RestClient
    {
        public string Authority { get; set; }

        public bool HasElevatedPermissions { get; set; }

        public RetryPolicy RetryPolicy { get; set; }

        public OAuthCredentials Credentials { get; set; }

        /// <summary>
        /// RetryPolicy is never read here, so a request is sent once whatever the policy says,
        /// while Hammock retries a failed request as its RetryPolicy asks.
        /// </summary>
        public void BeginRequest(RestRequest request, RestCallback callback)
        {
            string authority = Authority;
            OAuthCredentials credentials = request.Credentials ?? Credentials;
            Task.Run(async () =>
            {
                RestResponse response = await Execute(authority, request, credentials).ConfigureAwait(false);
                callback(request, response, null);
            });
        }

        private static async Task<RestResponse> Execute(string authority, RestRequest request, OAuthCredentials credentials)
        {
            var response = new RestResponse { StatusDescription = "", Content = "", ResponseBytes = new byte[0] };
            try
            {
                var address = new StringBuilder(authority.TrimEnd('/'));
                if (!string.IsNullOrEmpty(request.VersionPath))
                {
                    address.Append('/').Append(request.VersionPath.Trim('/'));
                }
                foreach (string segment in (request.Path ?? "").TrimStart('/').Split('/'))
                {
                    address.Append('/').Append(OAuthTools.UrlEncode(segment));
                }
                var query = new StringBuilder();
                foreach (KeyValuePair<string, string> parameter in request.Parameters)
                {
                    query.Append(query.Length == 0 ? "?" : "&");
                    query.Append(OAuthTools.UrlEncode(parameter.Key)).Append('=').Append(OAuthTools.UrlEncode(parameter.Value));
                }
                var uri = new Uri(address.ToString() + query);
                HttpMethod method = request.Files.Count > 0 ? HttpMethod.Post : HttpMethod.Get;
                var message = new HttpRequestMessage(method, uri);
                if (credentials != null)
                {
                    message.Headers.TryAddWithoutValidation("Authorization", credentials.GetAuthorizationHeader(method.Method, uri, request.Parameters));
                }
                if (request.Files.Count > 0)
                {
                    message.Content = PostedFile.Multipart(request.Files);
                }
                using (HttpResponseMessage reply = await Network.SendAsync(message).ConfigureAwait(false))
                {
                    response.ResponseBytes = await reply.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    response.Content = Encoding.UTF8.GetString(response.ResponseBytes);
                    response.StatusCode = reply.StatusCode;
                    response.StatusDescription = reply.ReasonPhrase ?? "";
                    if (!reply.IsSuccessStatusCode)
                    {
                        response.InnerException = new WebException(string.Format("The remote server returned an error: ({0}) {1}.", (int)reply.StatusCode, response.StatusDescription), null, WebExceptionStatus.ProtocolError, null);
                    }
                }
            }
            catch (Exception e)
            {
                response.InnerException = e;
            }
            return response;
        }
    }
}
