/*
 * Wraps a SharpBox CloudStorage connection to Dropbox as a single shared instance. The constructor
 * restores any saved access token. The connection is then opened either from that token (login) or
 * from a user name and password (getToken, which also saves the new token to settings). After that
 * the class reads metadata, downloads and uploads files. DownloadFile walks from Root, which only
 * login or getToken sets, so one of them must finish first.
 */
using System;
using System.Linq;

using AppLimit.CloudComputing.SharpBox;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;
using System.IO.IsolatedStorage;
using System.IO;

namespace WelbeNex.WP7.Downloads
{
    public class MyDropBoxClient_SharpBox : NotifySettingsBase
    {
        public const string DropBoxFilePath = "/files/dropbox";

        public string CurrentPath { get; set; }
        public ICloudDirectoryEntry Root { get; private set; }

        private static MyDropBoxClient_SharpBox _current;
        public static MyDropBoxClient_SharpBox Current
        {
            get
            {
                // The instance is built on the first read of Current, and later reads return that
                // same object.
                if (_current == null)
                {
                    _current = new MyDropBoxClient_SharpBox();
                }
                return _current;
            }
        }

        private CloudStorage storage;
        private DropBoxConfiguration config;
        private ICloudStorageAccessToken token;
        private DropBoxCredentials credentials;
        private String currentFile = "";
        private bool loggedIn = false;

        private MyDropBoxClient_SharpBox()
        {
            CurrentPath = "/";

            storage = new CloudStorage();
            config = DropBoxConfiguration.GetStandardConfiguration();
            credentials = new DropBoxCredentials() { ConsumerKey = DownloadSettings.Instance.DropBoxAppKey, ConsumerSecret = DownloadSettings.Instance.DropBoxAppSecret };
            // With no saved token, token stays null until getToken succeeds.
            var savedToken = DownloadSettings.Current.DropBoxToken;
            if (savedToken != null)
            {
                // The stored bytes are the serialized token that getToken writes, read back here
                // on the next start.
                MemoryStream stream = new MemoryStream(savedToken);
                token = storage.DeserializeSecurityToken(stream);
            }
        }

        /// <summary>
        /// This only reports that a token was saved, not that the connection is open.
        /// </summary>
        public bool ReadyForLogin
        {
            get
            {
                return DownloadSettings.Current.DropBoxToken != null;
            }
        }

        public async System.Threading.Tasks.Task login()
        {
            // getToken also opens storage and fills Root, so after it this method does nothing.
            if (!storage.IsOpened)
            {
                await storage.OpenAsync(config, token);
                Root = await storage.GetRootAsync();
            }
        }

        public async System.Threading.Tasks.Task<ICloudFileSystemEntry> GetMetadata(string Path)
        {
            return await System.Threading.Tasks.TaskEx.Run(() =>
                {
                    // Path is expected without a leading slash; for example "docs/a.txt" is looked
                    // up as "/docs/a.txt".
                    ICloudFileSystemEntry entry = storage.GetFileSystemObject("/" + Path, null);
                    return entry;
                });
        }

        public async System.Threading.Tasks.Task<bool> getToken(string username, string password)
        {
            credentials.UserName = username;
            credentials.Password = password;

            // A null result means the sign-in gave no token, and the user is told so by a message
            // box.
            var tempToken = await storage.OpenAsync(config, credentials);
            if (tempToken != null)
            {
                token = tempToken;
                // The token is copied into a byte array so settings can store it as plain bytes.
                var stream = storage.SerializeSecurityToken(token);
                MemoryStream m = new MemoryStream();
                await stream.CopyToAsync(m);
                DownloadSettings.Current.DropBoxToken = m.ToArray();
                // Opening here leaves login nothing to do, so Root is filled here as well.
                Root = await storage.GetRootAsync();

                return true;
            }
            else
            {
                System.Windows.MessageBox.Show("Couldn't get a token");
                return false;
            }
        }

        public async System.Threading.Tasks.Task<byte[]> DownloadFile(string Path)
        {
            Stream s = null;

            await System.Threading.Tasks.TaskEx.Run(() =>
                {
                    var currPath = Root;

                    // For "docs/sub/a.txt" the parts are docs, sub and a.txt; the loop moves into
                    // docs and then sub, and a.txt is left as the file name.
                    var directories = Path.Split(new char[] { '/' });

                    //Traverse down the tree until the next to the last item
                    for (int i = 0; i < directories.Length - 1; i++)
                    {
                        currPath = currPath.GetChild(directories[i]) as ICloudDirectoryEntry;
                    }

                    //Get the last item
                    var filename = directories[directories.Length - 1];
                    var entry = storage.GetFile(filename, currPath);

                    // Files under 2,000,000 bytes are buffered in memory, and larger ones go to a
                    // fixed isolated storage file.
                    if (entry.Length < 2000000)
                    {
                        //If the file is less than 2 MB, stick it in memory
                        s = new MemoryStream();
                    } else
                    {
                        //Else put it into isolated storage
                        IsolatedStorageFile aStore = IsolatedStorageFile.GetUserStoreForApplication();
                        s = aStore.CreateFile("temp.bin");
                    }

                    storage.DownloadFile(directories[directories.Length - 1], currPath, s);
                });

            // ToArray copies the whole buffer whatever its position, so the memory case needs no
            // rewind.
            if (s is MemoryStream)
            {
                return ((MemoryStream)s).ToArray();
            } else
            {
                // The download left the file position at the end, so it is rewound before copying
                // into memory.
                s.Position = 0;
                var data = new MemoryStream();
                await s.CopyToAsync(data);
                // Closed so temp.bin can be opened again, by the next large download too.
                s.Close();
                return data.ToArray();
            }

            
        }

        public async System.Threading.Tasks.Task<string> GetPathForDownloadAsync(string path)
        {
            // Returns a URL string for the given path instead of downloading its contents.
            var uri = await storage.GetFileSystemObjectUrlAsync(path, null);
            return uri.ToString();
        }

        public bool UploadFile(string path, string filename, byte[] content)
        {
            // Paths are resolved from the root with GetChild, so they must be relative, like
            // "docs" and not "/docs".
            if (path.StartsWith("/"))
            {
                throw new ArgumentException("Path must be relative to the root");
            }

            // Uses the synchronous GetRoot rather than the Root property, so it does not depend on
            // Root being set.
            var entry = storage.GetRoot();
            var child = entry.GetChild(path);
            var dir = child as ICloudDirectoryEntry;

            var data = new MemoryStream(content);

            storage.UploadFile(data, filename, dir);

            // The result is true whenever no exception was thrown.
            return true;
        }
    }
}
