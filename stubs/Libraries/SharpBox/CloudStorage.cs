// Stand-in for AppLimit SharpBox (AppLimit.CloudComputing.SharpBox): CloudStorage over the Dropbox
// API v0, with the synchronous calls and the Begin/EndOpenRequest pair the project wraps.
// Entries are the folders and files of the account; a folder lists its children on first use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;
using AppLimit.CloudComputing.SharpBox.StorageProvider.WP7;
using AppLimit.CloudComputing.SharpBox.WP7;
using Hammock.Authentication.OAuth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AppLimit.CloudComputing.SharpBox
{
    public interface ICloudStorageAccessToken
    {
    }

    public interface ICloudFileSystemEntry
    {
        string Name { get; }

        long Length { get; }

        ICloudDirectoryEntry Parent { get; }
    }

    public interface ICloudDirectoryEntry : ICloudFileSystemEntry, IEnumerable<ICloudFileSystemEntry>
    {
        ICloudFileSystemEntry GetChild(string name);
    }

    internal class DropBoxToken : ICloudStorageAccessToken
    {
        public OAuthCredentials Keys = new OAuthCredentials();
    }

    public class CloudStorage
    {
        private OAuthCredentials keys;

        public bool IsOpened
        {
            get { return keys != null; }
        }

        /// <summary>
        /// The configuration argument is ignored and this stub always talks to Dropbox API v0,
        /// while SharpBox uses the configuration to pick the storage provider and its settings.
        /// </summary>
        public IAsyncResult BeginOpenRequest(AsyncCallback callback, DropBoxConfiguration configuration, DropBoxCredentials credentials)
        {
            return Begin(callback, () => Open(credentials));
        }

        public IAsyncResult BeginOpenRequest(AsyncCallback callback, DropBoxConfiguration configuration, ICloudStorageAccessToken token)
        {
            return Begin(callback, () => Open((DropBoxToken)token));
        }

        public ICloudStorageAccessToken EndOpenRequest(IAsyncResult asyncResult)
        {
            return ((Task<ICloudStorageAccessToken>)asyncResult).GetAwaiter().GetResult();
        }

        private static IAsyncResult Begin(AsyncCallback callback, Func<ICloudStorageAccessToken> open)
        {
            Task<ICloudStorageAccessToken> task = Task.Run(open);
            task.ContinueWith(t => callback(t));
            return task;
        }

        // Signs in with the user's e-mail and password; null when Dropbox refuses them.
        private ICloudStorageAccessToken Open(DropBoxCredentials credentials)
        {
            var token = new DropBoxToken();
            token.Keys.ConsumerKey = credentials.ConsumerKey;
            token.Keys.ConsumerSecret = credentials.ConsumerSecret;
            using (HttpResponseMessage reply = DropboxV0.Send(token.Keys, HttpMethod.Get, DropboxV0.Api + "token", null, "email", credentials.UserName, "password", credentials.Password))
            {
                if (reply.StatusCode == HttpStatusCode.Unauthorized || reply.StatusCode == HttpStatusCode.Forbidden)
                {
                    return null;
                }
                JObject answer = JObject.Parse(Read(reply));
                token.Keys.Token = (string)answer["token"];
                token.Keys.TokenSecret = (string)answer["secret"];
            }
            keys = token.Keys;
            return token;
        }

        private ICloudStorageAccessToken Open(DropBoxToken token)
        {
            using (HttpResponseMessage reply = DropboxV0.Send(token.Keys, HttpMethod.Get, DropboxV0.Api + "account/info", null))
            {
                Read(reply);
            }
            keys = token.Keys;
            return token;
        }

        public Stream SerializeSecurityToken(ICloudStorageAccessToken token)
        {
            OAuthCredentials k = ((DropBoxToken)token).Keys;
            string text = JsonConvert.SerializeObject(new[] { k.ConsumerKey, k.ConsumerSecret, k.Token, k.TokenSecret });
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
        }

        public ICloudStorageAccessToken DeserializeSecurityToken(Stream tokenStream)
        {
            string[] k = JsonConvert.DeserializeObject<string[]>(new StreamReader(tokenStream).ReadToEnd());
            var token = new DropBoxToken();
            token.Keys.ConsumerKey = k[0];
            token.Keys.ConsumerSecret = k[1];
            token.Keys.Token = k[2];
            token.Keys.TokenSecret = k[3];
            return token;
        }

        public ICloudDirectoryEntry GetRoot()
        {
            return GetFolder("/");
        }

        public ICloudDirectoryEntry GetFolder(string path)
        {
            return GetFileSystemObject(path, null) as ICloudDirectoryEntry;
        }

        // A path under the parent folder, or under the root when the parent is null.
        public ICloudFileSystemEntry GetFileSystemObject(string path, ICloudDirectoryEntry parent)
        {
            return Fetch(PathOf(path, parent));
        }

        public ICloudFileSystemEntry GetFile(string path, ICloudDirectoryEntry parent)
        {
            return GetFileSystemObject(path, parent);
        }

        public void DownloadFile(string name, ICloudDirectoryEntry parent, Stream targetStream)
        {
            using (HttpResponseMessage reply = DropboxV0.Send(Keys, HttpMethod.Get, DropboxV0.Content + "files/dropbox" + DropboxV0.Escape(PathOf(name, parent)), null))
            {
                Check(reply);
                reply.Content.ReadAsStream().CopyTo(targetStream);
            }
        }

        // The download link Dropbox gives for the file (/0/media).
        public Uri GetFileSystemObjectUrl(string path, ICloudDirectoryEntry parent)
        {
            using (HttpResponseMessage reply = DropboxV0.Send(Keys, HttpMethod.Get, DropboxV0.Api + "media/dropbox" + DropboxV0.Escape(PathOf(path, parent)), null))
            {
                return new Uri((string)JObject.Parse(Read(reply))["url"]);
            }
        }

        public void UploadFile(Stream uploadDataStream, string targetFileName, ICloudDirectoryEntry targetContainer)
        {
            if (targetContainer == null)
            {
                throw new ArgumentNullException("targetContainer");
            }
            HttpContent body = DropboxV0.Upload(new StreamContent(uploadDataStream), targetFileName);
            using (HttpResponseMessage reply = DropboxV0.Send(Keys, HttpMethod.Post, DropboxV0.Content + "files/dropbox" + DropboxV0.Escape(((CloudFileEntry)targetContainer).Path), body, "file", targetFileName))
            {
                Check(reply);
            }
        }

        private OAuthCredentials Keys
        {
            get
            {
                if (keys == null)
                {
                    throw new InvalidOperationException("The cloud storage is not opened");
                }
                return keys;
            }
        }

        private static string PathOf(string path, ICloudDirectoryEntry parent)
        {
            string start = parent == null ? "" : ((CloudFileEntry)parent).Path;
            return "/" + (start + "/" + path).Trim('/');
        }

        private ICloudFileSystemEntry Fetch(string path)
        {
            JObject metadata = Metadata(path);
            return metadata == null ? null : CloudFileEntry.Create(this, metadata, null);
        }

        // A Dropbox path's metadata with its children, or null when there is none.
        internal JObject Metadata(string path)
        {
            using (HttpResponseMessage reply = DropboxV0.Send(Keys, HttpMethod.Get, DropboxV0.Api + "metadata/dropbox" + DropboxV0.Escape(path), null, "list", "true"))
            {
                if (reply.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                return JObject.Parse(Read(reply));
            }
        }

        private static void Check(HttpResponseMessage reply)
        {
            if (!reply.IsSuccessStatusCode)
            {
                throw new WebException(DropboxV0.Error(reply), null, WebExceptionStatus.ProtocolError, null);
            }
        }

        private static string Read(HttpResponseMessage reply)
        {
            Check(reply);
            return reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
