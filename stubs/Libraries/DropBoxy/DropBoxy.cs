// Stand-in for DropBoxy (a Dropbox API v0 client for WP7): AwaitDropBoxyEngine's awaitable calls,
// its DropboxException and the models (DropBoxy.Models) the project reads.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using AppLimit.CloudComputing.SharpBox.WP7;
using DropBoxy.Models;
using Hammock.Authentication.OAuth;
using Newtonsoft.Json;

namespace DropBoxy
{
    public class DropboxException : Exception
    {
        public DropboxException(string message)
            : base(message)
        {
        }
    }

    public class AwaitDropBoxyEngine
    {
        private readonly OAuthCredentials keys = new OAuthCredentials();

        public string ApiKey
        {
            get { return keys.ConsumerKey; }
            set { keys.ConsumerKey = value; }
        }

        public string ApiSecret
        {
            get { return keys.ConsumerSecret; }
            set { keys.ConsumerSecret = value; }
        }

        public void SetToken(string token, string secret)
        {
            keys.Token = token;
            keys.TokenSecret = secret;
        }

        // Signs in with e-mail and password; the engine then uses the token it got.
        public async Task<UserInfo> LoginAwait(string email, string password)
        {
            var app = new OAuthCredentials { ConsumerKey = keys.ConsumerKey, ConsumerSecret = keys.ConsumerSecret };
            UserInfo info = await Call<UserInfo>(app, HttpMethod.Get, DropboxV0.Api + "token", null, "email", email, "password", password).ConfigureAwait(false);
            if (info == null || info.Token == null)
            {
                return null;
            }
            SetToken(info.Token, info.Secret);
            return info;
        }

        public Task<MetaData> GetMetadataAwait(string path)
        {
            return Call<MetaData>(keys, HttpMethod.Get, DropboxV0.Api + "metadata/dropbox" + DropboxV0.Escape(path), null, "list", "true");
        }

        public async Task<byte[]> DownloadFileAwait(string path)
        {
            using (HttpResponseMessage reply = await Send(keys, HttpMethod.Get, DropboxV0.Content + "files/dropbox" + DropboxV0.Escape(path), null).ConfigureAwait(false))
            {
                return await reply.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        // A signed link to the file's content that any downloader can fetch as it is.
        public Uri GetDownloadFilePath(string path)
        {
            return DropboxV0.SignedLink(keys, DropboxV0.Content + "files/dropbox" + DropboxV0.Escape(path));
        }

        public async Task<bool> UploadFileAwait(string path, string filename, byte[] content)
        {
            HttpContent body = DropboxV0.Upload(new ByteArrayContent(content), filename);
            using (HttpResponseMessage reply = await Send(keys, HttpMethod.Post, DropboxV0.Content + "files/dropbox" + DropboxV0.Escape(path), body, "file", filename).ConfigureAwait(false))
            {
                return true;
            }
        }

        private static async Task<T> Call<T>(OAuthCredentials credentials, HttpMethod method, string address, HttpContent body, params string[] query)
        {
            using (HttpResponseMessage reply = await Send(credentials, method, address, body, query).ConfigureAwait(false))
            {
                return JsonConvert.DeserializeObject<T>(await reply.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        private static async Task<HttpResponseMessage> Send(OAuthCredentials credentials, HttpMethod method, string address, HttpContent body, params string[] query)
        {
            HttpResponseMessage reply = await DropboxV0.SendAsync(credentials, method, address, body, query).ConfigureAwait(false);
            if (!reply.IsSuccessStatusCode)
            {
                string message = DropboxV0.Error(reply);
                reply.Dispose();
                throw new DropboxException(message);
            }
            return reply;
        }
    }
}

namespace DropBoxy.Models
{
    public class UserInfo
    {
        public string Token { get; set; }

        public string Secret { get; set; }
    }

    public class MetaData
    {
        public string Path { get; set; }

        public bool Is_Dir { get; set; }

        public List<MetaData> Contents { get; set; }
    }
}
