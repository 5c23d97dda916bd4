// Stand-in for Microsoft.Live (Live SDK 5.x for Windows Phone): a session and LiveConnectClient.
// GetAsync lists the SkyDrive stand-in, a folder on disk (WP7_SKYDRIVE, else "skydrive" under the
// storage root), as Live's JSON: "me/skydrive" is its root, "folder.skydrive!<path>" a subfolder,
// files carry a Live type by extension and a "source" URL http://storage.live.com/items/<path>
// followed by ":Binary", the part after the last colon that SkydriveControl cuts off. The source is
// plain http because the code fetches it with HttpWebRequest, which reaches the replacement server
// (stubs/Servers, SkyDrive.cs) through http_proxy only for http URLs (https would be tunnelled).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Microsoft.Live
{
    public enum LiveConnectSessionStatus
    {
        Connected
    }

    public class LiveConnectSession
    {
        internal LiveConnectSession(LiveConnectSessionStatus status)
        {
            Status = status;
        }

        public LiveConnectSessionStatus Status { get; private set; }
    }

    public class LiveConnectSessionChangedEventArgs : EventArgs
    {
        internal LiveConnectSessionChangedEventArgs(LiveConnectSession session)
        {
            Session = session;
        }

        public LiveConnectSession Session { get; private set; }
    }

    /// <summary>
    /// Only RawResult is kept here; Live's event args also give Result, the reply already parsed
    /// into a dictionary, which this stub lacks.
    /// </summary>
    public class LiveOperationCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal LiveOperationCompletedEventArgs(string rawResult, Exception error, object userState)
            : base(error, false, userState)
        {
            RawResult = rawResult;
        }

        public string RawResult { get; private set; }
    }

    public class LiveConnectClient
    {
        private const string RootId = "folder.skydrive";

        /// <summary>
        /// The session is ignored; Live's client keeps it and uses its access token on each
        /// request.
        /// </summary>
        public LiveConnectClient(LiveConnectSession session)
        {
        }

        public event EventHandler<LiveOperationCompletedEventArgs> GetCompleted;

        internal static string Folder
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("WP7_SKYDRIVE");
                return string.IsNullOrEmpty(path) ? Path.Combine(PhoneStandIn.Storage.Root, "skydrive") : path;
            }
        }

        public void GetAsync(string path, object userState)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string raw = null;
                Exception error = null;
                try
                {
                    raw = List(path);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                var args = new LiveOperationCompletedEventArgs(raw, error, userState);
                SendOrPostCallback raise = __ =>
                {
                    if (GetCompleted != null)
                        GetCompleted(this, args);
                };
                if (context != null)
                    context.Post(raise, null);
                else
                    raise(null);
            });
        }

        private static string List(string path)
        {
            // Live answers a folder id without "/files" with that folder's own properties; this
            // stub lists the folder's contents whether or not the suffix is there.
            string id = path.EndsWith("/files") ? path.Substring(0, path.Length - 6) : path;
            string relative;
            // An unknown id fails with an InvalidOperationException whose message begins with the
            // error code, where Live reports a LiveConnectException carrying that code.
            if (id == "me/skydrive" || id == RootId)
                relative = "";
            else if (id.StartsWith(RootId + "!"))
                relative = id.Substring(RootId.Length + 1);
            else
                throw new InvalidOperationException("resource_not_found: " + path);
            string folder = Path.Combine(Folder, relative);
            if (relative.Split('/').Contains("..") || (relative.Length > 0 && !Directory.Exists(folder)))
                throw new InvalidOperationException("resource_not_found: " + path);
            var data = new List<Dictionary<string, object>>();
            if (Directory.Exists(folder))
            {
                foreach (string entry in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal).Concat(Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal)))
                {
                    string name = Path.GetFileName(entry);
                    string itemPath = relative.Length == 0 ? name : relative + "/" + name;
                    bool isFolder = Directory.Exists(entry);
                    var item = new Dictionary<string, object>
                    {
                        ["id"] = (isFolder ? RootId : "file.skydrive") + "!" + itemPath,
                        ["name"] = name,
                        ["parent_id"] = relative.Length == 0 ? RootId : RootId + "!" + relative,
                        ["type"] = isFolder ? "folder" : Kind(name),
                        ["created_time"] = File.GetCreationTimeUtc(entry).ToString("yyyy-MM-ddTHH:mm:ss+0000"),
                        ["updated_time"] = File.GetLastWriteTimeUtc(entry).ToString("yyyy-MM-ddTHH:mm:ss+0000")
                    };
                    if (isFolder)
                        item["count"] = Directory.GetFileSystemEntries(entry).Length;
                    else
                    {
                        item["size"] = new FileInfo(entry).Length;
                        item["source"] = "http://storage.live.com/items/" + string.Join("/", itemPath.Split('/').Select(Uri.EscapeDataString)) + ":Binary";
                    }
                    data.Add(item);
                }
            }
            return JsonSerializer.Serialize(new Dictionary<string, object> { ["data"] = data });
        }

        /// <summary>Live's type of a file, by its extension: audio, video, photo, else file.</summary>
        private static string Kind(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".mp3": case ".wma": case ".m4a": case ".aac": case ".wav": return "audio";
                case ".mp4": case ".wmv": case ".avi": case ".mov": case ".3gp": return "video";
                case ".jpg": case ".jpeg": case ".png": case ".gif": case ".bmp": return "photo";
                default: return "file";
            }
        }
    }
}
