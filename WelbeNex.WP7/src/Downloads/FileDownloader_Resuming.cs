namespace WelbeNex.WP7.Downloads
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Net;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using Microsoft.Phone.Net.NetworkInformation;
    using System.Threading;
    using System.Diagnostics;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Shared paths and helpers for the download temp files in isolated storage.
    /// </summary>
    public class FileDownloaderHelper
    {
        static IsolatedStorageFile iso;
        internal static string TempFileName { get; set; }
        internal static string TempDir { get; set; }
        internal static int ChunkSize { get; set; }

        static FileDownloaderHelper()
        {
            iso = IsolatedStorageFile.GetUserStoreForApplication();
            TempFileName = "/temp.queue";
            TempDir = "/temp.download";
            ChunkSize = 1000000; //1Mb
        }
        internal static string GetFullPath(string name)
        {
            return Path.Combine(TempDir, name);
        }

        internal static string ReadFile(string filename)
        {
            // A missing file yields null rather than an exception.
            if (!iso.FileExists(filename))
            {
                return null;
            }
            var sf = iso.OpenFile(filename, FileMode.Open);
            var sr = new StreamReader(sf);
            var retFull = sr.ReadToEnd();
            sr.Close();
            sf.Close();
            return retFull;
        }

    }

    /// <summary>
    /// Downloads one queue item into a single temp file, resuming from what the file already holds,
    /// then copies it to the item's destination.
    /// </summary>
    public class FileDownloader_Resuming : NotifySettingsBase
    {
        /// <summary>
        /// Matches a Content-Range value such as "bytes 1024-4095/4096".
        /// </summary>
        static Regex contentRangeRegex = new Regex(
            "bytes (?<start>\\d+)-(?<end>\\d+)/(?<total>\\d+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        static IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

        #region Events
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
        protected void OnDownloadCompleted(Uri Source, string Path, string Name, Stream Stream)
        {
            if (DownloadCompleted != null)
            {
                DownloadCompleted(this, new DownloadCompletedEventArgs(Source, Path, Name, Stream, null));
            }
        }
        public event EventHandler<DownloadMessageEventArgs> DownloadMessage;
        protected void OnDownloadMessage(string Message)
        {
            if (DownloadMessage != null)
            {
                DownloadMessage(this, new DownloadMessageEventArgs(Message));
            }
        }
        #endregion Events

        #region Published Properties
        public DownloadQueueItem Item { get; private set; }

        #endregion Published Properties

        #region Methods
        public bool IsAborted { get; private set; }
        public void Abort()
        {
            IsAborted = true;
        }
        #endregion Methods

        Stream _stream;
        UIElement _element;
        string _url;
        string partialFile;
        /// <summary>
        /// -1 means the total is not known yet; it is then taken from the first full response.
        /// </summary>
        long totalSize = -1;
        String name;
        AutoResetEvent _monitorEvent = new AutoResetEvent(false);

        public FileDownloader_Resuming(DownloadQueueItem item, UIElement Element)
        {
            _element = Element;
            Item = item;
            _url = item.Source;

            if (!iso.DirectoryExists(FileDownloaderHelper.TempDir)) iso.CreateDirectory(FileDownloaderHelper.TempDir);
            // Holds the expected total size as one Int64 and the source it belongs to, written only
            // by a full download.
            partialFile = Path.Combine(FileDownloaderHelper.TempDir, "partialinfo.txt");
        }

        public void startDownload()
        {
            NetworkInterface.GetInternetInterface();
            startFullDownload();
        }

        async private void startFullDownload()
        {
            var startIndex = Item.Source.LastIndexOf("/");
            if (startIndex != -1)
            {
                name = Item.Source.Substring(startIndex + 1);
            }
            else
            {
                name = Item.Source;
            }

            // A saved total for this source means the temp file is a partial download of a file of
            // that size; a record of another source, or a cut-off one, is not used.
            if (iso.FileExists(partialFile))
            {
                var filestream = iso.OpenFile(partialFile, FileMode.OpenOrCreate);
                BinaryReader br = new BinaryReader(filestream);
                try
                {
                    totalSize = br.ReadInt64();
                    if (br.ReadString() != _url) totalSize = -1;
                }
                catch (EndOfStreamException)
                {
                    totalSize = -1;
                }
                filestream.Close();
            }

            try
            {
                var actualUrl = await getActualUri(Item.Source);
                var webReq = HttpWebRequest.CreateHttp(actualUrl);
                webReq.AllowReadStreamBuffering = false;

                if (totalSize > 0 && iso.FileExists(FileDownloaderHelper.TempFileName))
                {
                    _stream = iso.OpenFile(FileDownloaderHelper.TempFileName, FileMode.Open, FileAccess.ReadWrite);
                }
                else
                {
                    _stream = iso.OpenFile(FileDownloaderHelper.TempFileName, FileMode.Create, FileAccess.ReadWrite);
                }
                // Resume needs both existing bytes and a known total; otherwise the file was
                // created empty above and the whole file is fetched.
                if (_stream.Length > 0 && totalSize > 0)
                {
                    //I ran into the imfamous "end of message corrupted" issue. After a bit of searching, it ended up being
                    //related to the fact that continuing downloads MUST be aligned to boundaries of 1024. So, we need to cut off
                    //stuff and reaquire it.
                    if (_stream.Length < 1024) //just need to start the file over
                    {
                        // Under 1024 bytes the file is cleared and no Range header is sent, so the
                        // whole file is fetched again.
                        _stream.SetLength(0);
                    }
                    else  //just cut off the extra stuff
                    {
                        // 3000 bytes held keeps 2048 and asks for "bytes=2048-".
                        long remaining = _stream.Length % 1024;
                        _stream.SetLength(_stream.Length - remaining);
                        _stream.Position = _stream.Length;
                        webReq.Headers["Range"] = String.Format("bytes={0}-", _stream.Length);
                    }
                }

                webReq.BeginGetResponse(DownloadCallback, webReq);

            }
            catch (Exception e)
            {
                updateStatus("Error:" + e.Message, 0, true);
            }
        }


        void DownloadCallback(IAsyncResult asyncRes)
        {
            try
            {
                var _watch = new Stopwatch();
                _watch.Start();

                var req = asyncRes.AsyncState as HttpWebRequest;
                HttpWebResponse resp = null;
                resp = req.EndGetResponse(asyncRes) as HttpWebResponse;
                var rangedHeader = resp.Headers["content-range"];
                // Counts bytes already on disk so progress and the final size check cover the
                // whole file.
                long iTotalRead = _stream.Length; //count what we have already

                //we only set this if not partial.  If we are partial, we should already have the total.
                if (totalSize == -1)
                {
                    // On a ranged response ContentLength is only the remaining part, so it is used
                    // only when no saved total exists.
                    totalSize = resp.ContentLength;
                }

                // Only a response without Content-Range records the total, so a resume never
                // overwrites it.
                if (rangedHeader == null)
                {
                    //full download
                    var filestream = iso.CreateFile(partialFile);
                    var bw = new BinaryWriter(filestream);
                    bw.Write(totalSize);
                    bw.Write(_url);
                    bw.Close();
                }


                using (Stream responseStream = resp.GetResponseStream())
                {
                    var buffer = new byte[1024];
                    // Non-zero so the loop is entered at least once.
                    int read = 1; //just needs to be not zero
                    downloadInProgress = true;
                    var monitorBW = new BackgroundWorker();
                    monitorBW.WorkerSupportsCancellation = true;
                    monitorBW.DoWork += new DoWorkEventHandler(monitorBW_DoWork);
                    monitorBW.RunWorkerAsync();
                    while (!IsAborted && read > 0)
                    {
                        // Each chunk resets and then signals the event so the monitor sees
                        // progress within its 5 second wait.
                        _monitorEvent.Reset();
                        if ((read = responseStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            _stream.Write(buffer, 0, read);
                            // Flushing each chunk keeps the temp file length equal to what
                            // arrived, which the resume step relies on.
                            _stream.Flush();
                            iTotalRead += read;
                            updateStatus("Downloading", (double)iTotalRead / (double)totalSize);
                        }
                        _monitorEvent.Set();
                    }
                    downloadInProgress = false;
                    if (!IsAborted)
                    {
                        //check size of download equals Content-Length header's value (server gave us the size the file should be)
                        if (iTotalRead == totalSize)
                        {
                            //Can't open our temp file a second time while it is still in use,
                            //so copy its contents into the destination file instead.
                            updateStatus("Preparing", 0);
                            string dir;
                            var path = getPathForItem(out dir);

                            var fsSave = iso.CreateFile(path);
                            // Rewound so the copy starts at the first byte.
                            _stream.Position = 0;
                            buffer = new byte[1000];
                            read = 0;
                            iTotalRead = 0;
                            while ((read = _stream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                fsSave.Write(buffer, 0, read);
                                iTotalRead += read;
                                updateStatus("Preparing", (double)iTotalRead / (double)totalSize);
                            }

                            updateStatus("Finalizing", 0);

                            //release the file
                            _stream.Dispose(); _stream = null;
                            // Rewound so handlers read the saved file from the start; the handler
                            // receives this open stream.
                            fsSave.Position = 0;
                            OnDownloadCompleted(new Uri(Item.Source), dir, name, fsSave);
                            updateStatus("Done finalizing", 0);
                        }
                        else
                        {
                            updateStatus("File was the wrong size after download", 0, true);

                            _stream.Dispose(); _stream = null;
                        }
                        // Both temp files are removed on success or size mismatch, so the next
                        // download starts fresh; on abort they stay for resume.
                        iso.DeleteFile(partialFile);
                        iso.DeleteFile(FileDownloaderHelper.TempFileName);
                    }
                    else
                    {
                        updateStatus("Stopped", 0);
                        _stream.Dispose(); _stream = null;
                    }
                }
            }
            catch (Exception e)
            {
                updateStatus("Error", 0, true);
                // Completion is raised with a null stream and the item's folder so listeners can
                // tell failure from success; a file already at the destination stays.
                string dir = Item.Destination.Substring(0, Item.Destination.LastIndexOf('/'));
                OnDownloadCompleted(new Uri(Item.Source), dir, name, null);
                OnDownloadMessage("Web Exception:" + e.Message);
                if (_stream != null)
                {
                    _stream.Dispose();
                    _stream = null;
                }
            }
        }

        private void updateStatus(string status, double progress)
        {
            updateStatus(status, progress, false);
        }
        private void updateStatus(string status, double progress, bool error)
        {
            _element.Dispatcher.BeginInvoke(() =>
                {
                    Item.Progress = progress;
                    // Zero progress shows the bare status with no percentage.
                    if (progress > 0)
                    {
                        Item.Status = String.Format("{0}: {1:f1}%", status, progress * 100);
                    }
                    else
                    {
                        Item.Status = status;
                    }
                    if (error)
                    {
                        Item.Error = true;
                    }
                }
                );
        }

        async private Task<string> getActualUri(string source)
        {
            //first check for the dropbox protocol
            var realsource = source;
            if (realsource.StartsWith("dropbox://"))
            {
                //convert this into a request to http://www.dropbox.com/media/[filename]
                //get filename out first!
                var filename = realsource.Substring("dropbox://".Length);
                //however, the url may have extra stuff too, so grab it here
                var otherstuffindex = filename.IndexOf("?");
                // Anything after "?" is dropped before the path lookup.
                if (otherstuffindex != -1)
                {
                    filename = filename.Substring(0, otherstuffindex);
                }

                var dropboxy = new MyDropBoxClient_DropBoxy();

                realsource = dropboxy.GetPathForDownload(filename);
            }

            return realsource;
        }

        private string getPathForItem(out string dir)
        {
            string path = Item.Destination;
            // The destination must contain '/', or Substring gets -1 and throws.
            int slashIndex = Item.Destination.LastIndexOf('/');
            dir = Item.Destination.Substring(0, slashIndex);
            // An existing file at the destination is deleted so CreateFile starts empty.
            if (!iso.DirectoryExists(dir))
                iso.CreateDirectory(dir);
            else if (iso.FileExists(path))
                iso.DeleteFile(path);
            return path;
        }
        bool downloadInProgress = false;
        void monitorBW_DoWork(object sender, DoWorkEventArgs e)
        {
            while (downloadInProgress && !IsAborted)
            {
                // Five seconds without a signalled chunk, while the download still runs, marks it
                // aborted and reports a timeout.
                bool signalled = _monitorEvent.WaitOne(5000);
                if (!signalled && downloadInProgress)
                {
                    IsAborted = true;
                    updateStatus("Error", 0, true);
                    _element.Dispatcher.BeginInvoke(() => MessageBox.Show("Timeout occured"));
                }
            }
        }
    }
}
