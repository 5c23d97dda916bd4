/*
 * Downloads one queue item into isolated storage, either by streaming the whole reply into a
 * temporary file or, when the server honours byte ranges, as numbered chunk files in a temp folder
 * that are joined once the last one arrives. A fresh start requests the first chunk's byte range,
 * and DownloadCallback passes the reply to handlePartialResponse. That method either carries on
 * chunk by chunk through GetPartial or, when no Content-Range comes back, leaves DownloadCallback
 * to stream the whole body while a background worker aborts it if a read stalls for five seconds.
 * A partialinfo.txt record of source, size and chunk count lets a new instance for the same source
 * resume after the highest chunk on disk. Status reaches the item through the element's
 * dispatcher, and finished or aborted downloads raise DownloadCompleted, with a stream only on
 * success.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Text.RegularExpressions;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using AppLimit.CloudComputing.SharpBox.WP7;
using Microsoft.Live.Controls;
using Microsoft.Live;
using System.Net.NetworkInformation;

namespace WelbeNex.WP7.Downloads
{
    /// <summary>
    /// Derives from NotifySettingsBase; DownloadSize and CurrentProgress are set through its
    /// setValue.
    /// </summary>
    public class FileDownloader : NotifySettingsBase
    {

        /// <summary>
        /// Makes sure TempDir exists, then reads the resume record if there is one: its first line
        /// is the source and its third the chunk count. A matching source marks the download as
        /// already started, so checkForChunkedDownload will resume it; with no record,
        /// alreadyStarted keeps its false default.
        /// </summary>
        public FileDownloader(DownloadQueueItem item, UIElement Element)
        {
            _element = Element;
            this.Item = item;
            _url = item.Source;
            if (!iso.DirectoryExists(FileDownloaderHelper.TempDir))
            {
                iso.CreateDirectory(FileDownloaderHelper.TempDir);
            }
            partialFile = Path.Combine(FileDownloaderHelper.TempDir, "partialinfo.txt");
            //Find out if downloader has been started before. 
            if (iso.FileExists(partialFile))
            {

                IsolatedStorageFileStream fstream = iso.OpenFile(partialFile, FileMode.Open);
                StreamReader sreader = new StreamReader(fstream);
                string url = sreader.ReadLine();
                string size = sreader.ReadLine();
                string chunkCount = sreader.ReadLine();
                sreader.Close();
                fstream.Close();
                if (url == _url)
                {

                    alreadyStarted = true;
                    alreadyStartedChunkCount = Convert.ToInt32(chunkCount);
                }
                else
                {
                    alreadyStarted = false;
                    alreadyStartedChunkCount = -1;
                    // Removes every file in TempDir, the old record included, so chunks left by a
                    // different source are not picked up as this one's.
                    clearChunkDir();
                }

            }

        }

        #region PrivateVariables
        /// <summary>
        /// Temporary file that a whole-body download writes into; opened in startFullDownload and
        /// disposed when the download ends or is aborted.
        /// </summary>
        Stream _stream;
        /// <summary>
        /// Stays -1 until the first ranged reply reports the total size; later replies leave it
        /// unchanged.
        /// </summary>
        long _downloadSize = -1;
        double _currentProgress = 0;

        string partialFile;
        string _url;
        bool alreadyStarted;
        int alreadyStartedChunkCount = -1;


        /// <summary>
        /// Parses a Content-Range value such as "bytes 1000-1999/2500" into start, end and total.
        /// </summary>
        private static Regex contentRangeRegex = new Regex(@"bytes (?<start>\d+)-(?<end>\d+)/(?<total>\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// One user store for the application, shared by all instances.
        /// </summary>
        private static IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();
        private string name;
        /// <summary>
        /// True only while DownloadCallback is reading a whole body; the monitor worker's loop runs
        /// while it stays true.
        /// </summary>
        private bool downloadInProgress;
        /// <summary>
        /// Set after each read of a whole-body download; the monitor waits on it to detect a
        /// stalled read.
        /// </summary>
        private AutoResetEvent _monitorEvent = new AutoResetEvent(false);
        /// <summary>
        /// Supplies the dispatcher used to reach the UI thread for status updates and the timeout
        /// message.
        /// </summary>
        private UIElement _element;

        #endregion
        #region Publics

        public long DownloadSize { get { return _downloadSize; } set { setValue("DownloadSize",value,ref _downloadSize); } }
        public double CurrentProgress { get { return _currentProgress; } set { setValue("CurrentProgress", value, ref _currentProgress); } }
        public DownloadQueueItem Item { get; private set; }
        public event EventHandler<DownloadMessageEventArgs> DownloadMessage;
        protected void OnDownloadMessage(String Message)
        {
            if (DownloadMessage != null)
            {
                DownloadMessage(this, new DownloadMessageEventArgs(Message));
            }
        }
        public bool IsAborted { get; private set; }
        /// <summary>
        /// Only sets a flag; the read loops check it between reads, so a read already under way
        /// finishes first.
        /// </summary>
        public void Abort()
        {
            IsAborted = true;
        }

        
        #endregion
        #region Partials
        private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            Microsoft.Phone.Net.NetworkInformation.NetworkInterface.GetInternetInterface();
        }
        /// <summary>
        /// Runs once for the type, so the address-change handler is attached once however many
        /// downloaders exist; the handler queries the internet interface and keeps no result.
        /// </summary>
        static FileDownloader()
        {
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }
        private void clearChunkDir()
        {
            // GetFileNames returns bare names, so each one is joined with TempDir before deletion.
            String[] fileNames = iso.GetFileNames(FileDownloaderHelper.TempDir + "/*");
            foreach (String fileName in fileNames)
            {
                String path = Path.Combine(FileDownloaderHelper.TempDir, fileName);
                iso.DeleteFile(path);
            }
        }

        /// <summary>
        /// Asks for one chunk by an inclusive byte range: with a chunk size of 1000, chunk 2 asks
        /// for bytes=2000-2999. The reply goes to GetPartialCallback, and handlePartialResponse
        /// requests the next chunk only after saving this one, so the chunks of a file arrive one
        /// after another.
        /// </summary>
        public async void GetPartial(long chunkId)
        {
            string url = await getActualUriAsync(_url);
            HttpWebRequest req = HttpWebRequest.CreateHttp(url);
            long startByte = chunkId * FileDownloaderHelper.ChunkSize;
            req.Headers["Range"] = string.Format("bytes={0}-{1}", startByte, startByte + FileDownloaderHelper.ChunkSize - 1);
            req.BeginGetResponse(GetPartialCallback, req);
        }
        private void GetPartialCallback(IAsyncResult asyncRes)
        {
            try
            {
                HttpWebRequest req = asyncRes.AsyncState as HttpWebRequest;
                HttpWebResponse res = req.EndGetResponse(asyncRes) as HttpWebResponse;
                // Only a reply without Content-Range is turned into an error here; an Error result
                // from an unreadable range returns without one.
                if (handlePartialResponse(res) == PartialCallbackResults.NotPartial)
                {
                    throw new WebException("The server sent the whole file for a chunk");
                }
            }
            catch (Exception ex)
            {
                WebException webEx = ex as WebException;
                if (webEx != null && webEx.Response != null)
                {
                    // Reads the error body to its end; the text is not kept.
                    Stream stream = webEx.Response.GetResponseStream();
                    StreamReader reader = new StreamReader(stream);
                    reader.ReadToEnd();
                    

                }
                this.OnDownloadMessage("EX:" + ex);
                clearChunkDir();
                // The chunks are gone, so the download starts over rather than resuming.
                alreadyStarted = false;
                startFullDownload();
            }
        }
        private string getChunkFileName(long chunkId)
        {
            // Chunk numbers are zero-padded to six digits, so chunk 7 is "chunk.000007.bin";
            // checkForChunkedDownload parses the number back out of this name.
            return Path.Combine(FileDownloaderHelper.TempDir, string.Format("chunk.{0,5:d6}.bin", chunkId));
        }

        #region GetSize
        /// <summary>
        /// No Content-Range means the server sent the whole file, and NotPartial tells the caller
        /// to stream it; a value the regex cannot parse gives Error. Otherwise the reply is one
        /// chunk: it is buffered in memory, saved under its chunk number, and either the next chunk
        /// is requested or, after the last one, all chunks are joined into the destination file.
        /// </summary>
        private PartialCallbackResults handlePartialResponse(HttpWebResponse res)
        {
            string respStart;
            respStart = res.Headers["content-range"];
            if (respStart == null)
            {
                return PartialCallbackResults.NotPartial;
                    
            }
            Match m = contentRangeRegex.Match(respStart);

            if (!m.Success)
            {
                return PartialCallbackResults.Error;
            }

            int start = Convert.ToInt32(m.Groups["start"].Value);
            Convert.ToInt32(m.Groups["end"].Value);
            long actualSize = Convert.ToInt64(m.Groups["total"].Value);

            // The total is divided by the chunk size and rounded up by the remainder check: 2500
            // bytes in 1000-byte chunks gives 2, and the remainder of 500 makes it 3.
            int chunkCount = (int)Math.Floor((double)(actualSize/FileDownloaderHelper.ChunkSize))   ;

            if(actualSize % FileDownloaderHelper.ChunkSize >0 )
                chunkCount++;

            // The resume record is rewritten on every chunk with source, total size and chunk
            // count, in the line order the constructor reads back.
            IsolatedStorageFileStream partialFileStream = iso.CreateFile(partialFile);
            StreamWriter partialFileWriter = new StreamWriter(partialFileStream);
            partialFileWriter.WriteLine(this.Item.Source);
            partialFileWriter.WriteLine(actualSize);
            partialFileWriter.WriteLine(chunkCount);
            partialFileWriter.Close();


           
            if (this.DownloadSize == -1)
            {
              this.DownloadSize = actualSize;
            }

            Stream responseStream = res.GetResponseStream();


            MemoryStream stream = new MemoryStream();

            byte[] data = new byte[1000];

           
            int bytesRead;
            // The chunk number comes from the reply's start byte: a start of 1000 with 1000-byte
            // chunks is chunk 1.
            long chunkNum = (long)((double)start /(double)FileDownloaderHelper.ChunkSize);
            // Bytes before this chunk count as done: for chunk 1 of a 2500-byte file, 500 bytes
            // read give 1500/2500, shown as "Reading: 60.0%".
            double prog = (chunkNum * FileDownloaderHelper.ChunkSize);
            
            while (!IsAborted &&(bytesRead = responseStream.Read(data, 0, data.Length)) > 0)
            {
                prog += bytesRead;
                updateStatus("Reading", prog / actualSize);
                stream.Write(data, 0, bytesRead);
                
            }
            if (!IsAborted)
            {
                responseStream.Close();

                data = stream.ToArray();

                IsolatedStorageFileStream dstream = iso.CreateFile(getChunkFileName(chunkNum));
                dstream.Write(data, 0, data.Length);
                dstream.Close();

                // Chunks before the last chain straight to the next request, so only the reply for
                // the last chunk reaches the merge below.
                if (chunkNum < chunkCount - 1)
                {
                    GetPartial(chunkNum + 1);
                    return PartialCallbackResults.ContinueDownload;
                }
                else
                {
                    string dir;
                    // getPathForItem deletes any file already at the destination, so the merge
                    // writes into a new file.
                    string path = getPathForItem(out dir);
                    IsolatedStorageFileStream destStream = iso.CreateFile(path);
                    // Chunks are appended in index order from 0, which rebuilds the file's byte
                    // order.
                    for (int index = 0; index < chunkCount; index++)
                    {
                        string partialName = getChunkFileName(index);
                        dstream = iso.OpenFile(partialName,FileMode.Open);
                        data = new byte[dstream.Length];
                        dstream.Read(data, 0, data.Length);
                        destStream.Write(data, 0, data.Length);
                        dstream.Close();
                        updateStatus("Merging", (index + 1) / (double)chunkCount);
                    }
                    for (int index = 0; index < chunkCount; index++)
                    {
                        string partialName = getChunkFileName(index);
                        iso.DeleteFile(partialName);
                       
                    }
                    // A size mismatch is only reported as a message; the file is still handed on.
                    if (destStream.Length != actualSize)
                    {
                        OnDownloadMessage("File isn't correct size");
                    }
                    destStream.Flush();
                    destStream.Close();
                    // Reopened after closing so listeners receive an open stream positioned at its
                    // start.
                    destStream = iso.OpenFile(path, FileMode.Open);
                    OnDownloadCompleted(new Uri(Item.Source), dir, name, destStream);
                    // The temporary file opened by startFullDownload stays open when the chunk
                    // path takes over, so it is released here.
                    if (_stream != null)
                    {
                        _stream.Dispose();
                        _stream = null;
                    }
                    return PartialCallbackResults.DownloadCompleted;//Finish, we have processed all files. 
                }
            }
            //Abort the process
            responseStream.Close();
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
            // An aborted download still reports its end, with no stream, so the queue moves on.
            OnDownloadCompleted(new Uri(Item.Source), null, name, null);
            return PartialCallbackResults.Error;
        }
        //Determine the size of the file we are trying to get.
        public void GetSize()
        {
            // The HEAD request uses _url as given; getActualUriAsync is not applied here.
            HttpWebRequest req = HttpWebRequest.CreateHttp(_url);
            req.Method = "HEAD";
            req.BeginGetResponse(GetSizeCallback, req);
            
        }
        /// <summary>
        /// Files larger than one chunk go through checkForChunkedDownload, which resumes them when a
        /// resume record matches. Other files, or replies with no parsable Content-Length, are
        /// fetched with startFullDownload.
        /// </summary>
        private void GetSizeCallback(IAsyncResult asyncRes)
        {
            try
            {
                HttpWebRequest req = asyncRes.AsyncState as HttpWebRequest;
                HttpWebResponse res = req.EndGetResponse(asyncRes) as HttpWebResponse;

                int contentSize = 0;
                // Content-Length is parsed as Int32, so a length beyond its range fails to parse
                // and takes the else branch like a missing header.
                if (Int32.TryParse(res.Headers["Content-Length"], out contentSize))
                {
                    if (contentSize > FileDownloaderHelper.ChunkSize)
                    {
                        //We are better off using chunk Size. 
                        //Try Partial download
                        if (checkForChunkedDownload())
                        {
                            return;
                        }
                    }
                    this.startFullDownload();
                }
                else
                {
                    OnDownloadMessage("Want to download the file");
                    startFullDownload();
                }

            }
            catch (Exception ex)
            {
                // Failures here only raise a message; no download is started and DownloadCompleted
                // is not raised.
                OnDownloadMessage("EX:" + ex);
                
            }

        }
        #endregion

        #region Events
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
        /// <summary>
        /// The fifth argument of the event args is null on every call made through this method.
        /// </summary>
        protected void OnDownloadCompleted(Uri Source, string Path, string Name, Stream Stream)
        {
            if (DownloadCompleted != null)
            {
                DownloadCompleted(this, new DownloadCompletedEventArgs(Source, Path, Name, Stream, null));
            }
        }

        #endregion
        #region attempt2
        public static async Task<string> getActualUriAsync(string source)
        {

            string url = source;

            if (url.StartsWith("dropbox://"))
            {
                string dropBoxPath = url.Substring("dropbox://".Length);
                int indexOfQuestionMark = dropBoxPath.IndexOf("?");
                if (indexOfQuestionMark != -1)
                {
                    dropBoxPath = dropBoxPath.Substring(0, indexOfQuestionMark);
                }
                MyDropBoxClient_DropBoxy dropboxy = new MyDropBoxClient_DropBoxy();
                return dropboxy.GetPathForDownload(dropBoxPath);
            }

            return url;
        }
        #endregion
        #region Download Code




        /// <summary>
        /// Entry point that skips the HEAD request; startFullDownload still resumes a download the
        /// constructor found already started.
        /// </summary>
        public void startDownload()
        {
            startFullDownload();
        }

        /// <summary>
        /// Resumes only when the constructor found a matching resume record, returning true after
        /// requesting the next chunk; otherwise it returns false and does nothing.
        /// </summary>
        private bool checkForChunkedDownload()
        {
            if (alreadyStarted)
            {
                //Obviously, we were partially complete.
                //Check, we have finished. 

                string lastChunkFile = FileDownloaderHelper.GetFullPath("lastchunk.txt");
                FileDownloaderHelper.ReadFile(lastChunkFile);


                //We could've downloaded part of the file. 
                Regex chunkRex = new Regex(@"chunk\.(?<filenum>\d+)\.bin", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // Only the highest chunk number on disk counts: with chunks 0 to 2 present, chunk
                // 3 is requested, and with none, maxNum stays -1 so chunk 0 is requested.
                String[] fileNames = iso.GetFileNames(FileDownloaderHelper.TempDir + "/chunk*");
                int maxNum = -1;
                Match m;
                int num;
                foreach (String fileName in fileNames)
                {
                    //We don't want full path. 
                    m = chunkRex.Match(fileName);
                    if (m.Success)
                    {
                        num = Convert.ToInt32(m.Groups["filenum"].Value);
                        if (num > maxNum)
                            maxNum = num;
                       
                    }
                }
                GetPartial(maxNum+1);
                return true;
                
            }
            return false;
        }
        /// <summary>
        /// Whether the server honours the first chunk's range decides the path: DownloadCallback
        /// passes the reply to handlePartialResponse, which either carries on chunk by chunk or
        /// reports a whole body to stream into the temporary file.
        /// </summary>
        private async void startFullDownload()
        {
            int index = this.Item.Source.LastIndexOf("/");

            if (index != -1)
            {
                this.name = this.Item.Source.Substring(index + 1);
            }
            else
            {
                this.name = this.Item.Source;
            }
            
            if (checkForChunkedDownload())
            {
                return;
            }
            try
            {
                string url = await getActualUriAsync(Item.Source);
                HttpWebRequest req = HttpWebRequest.CreateHttp(url);
                // Turns off buffering of the whole reply, so the read loop in DownloadCallback
                // gets data as it arrives and can report progress.
                req.AllowReadStreamBuffering = false;
                req.Headers["Range"] = string.Format("bytes={0}-{1}", 0, FileDownloaderHelper.ChunkSize - 1);
                if (iso.FileExists(FileDownloaderHelper.TempFileName))
                {
                    iso.DeleteFile(FileDownloaderHelper.TempFileName);
                }

                // Opened before the request is sent, as DownloadCallback writes straight into it;
                // after the delete, FileMode.Create gives an empty file.
                _stream = iso.OpenFile(FileDownloaderHelper.TempFileName, FileMode.Create);
                req.BeginGetResponse(DownloadCallback, req);
                
            }
            catch(Exception ex)
            {
                // Only the status is set; DownloadCompleted is not raised from this failure.
                this.updateStatus("Error:"+ ex.Message,0, true);
            }
            
        }


        private void DownloadCallback(IAsyncResult asyncRes)
        {
            try
            {
                Stopwatch w = new Stopwatch();
                w.Start();
                HttpWebRequest req = asyncRes.AsyncState as HttpWebRequest;
                HttpWebResponse res = null;
                res = req.EndGetResponse(asyncRes) as HttpWebResponse;
                // Any result other than NotPartial means handlePartialResponse has already handled
                // the reply as a chunk, so nothing is left to do here.
                PartialCallbackResults pResults = handlePartialResponse(res);
                if (pResults != PartialCallbackResults.NotPartial)
                    return;
                Stream responseStream = res.GetResponseStream();



                
                

                byte[] data = new byte[1000];

                int bytesRead = 1;
                long totalRead = 0;
                
                this.downloadInProgress = true;
                // The monitor runs on its own thread beside this loop and marks the download
                // aborted when one read blocks for more than five seconds.
                BackgroundWorker monitorBW = new BackgroundWorker();
                monitorBW.WorkerSupportsCancellation = true;
                monitorBW.DoWork += monitorBW_DoWork;
                monitorBW.RunWorkerAsync();
                while (!IsAborted && bytesRead > 0)
                {
                    // Reset before each read and Set after it, so the monitor's wait spans the
                    // read itself.
                    _monitorEvent.Reset();
                    if ((bytesRead = responseStream.Read(data, 0, data.Length)) != 0)
                    {
                        _stream.Write(data, 0, bytesRead);
                        totalRead += bytesRead;
                        // Progress is measured against the reply's Content-Length: 250000 of
                        // 1000000 bytes shows "Downloading: 25.0%".
                        updateStatus("Downloading", (double)totalRead / (double)res.ContentLength);
                        
                    }
                    _monitorEvent.Set();
                }
                this.downloadInProgress = false;
                responseStream.Close();
                if (!IsAborted)
                {
                    // Only a body at least as long as Content-Length is accepted.
                    if (totalRead >= res.ContentLength)
                    {
                        //Downloaded the whole thing.
                        updateStatus("Preparing", 0);
                       
                        string dir;
                        string path=getPathForItem(out dir);
                        IsolatedStorageFileStream destStream = iso.CreateFile(path);


                        // The temporary file is rewound and copied in 1000-byte blocks into the
                        // destination, which getPathForItem has just cleared.
                        _stream.Position = 0;
                        data = new byte[1000];
                        bytesRead = 0;
                        totalRead = 0;
                        while ((bytesRead = _stream.Read(data, 0, data.Length)) != 0)
                        {
                            destStream.Write(data, 0, bytesRead);
                          
                            totalRead += bytesRead;
                            
                            updateStatus("Preparing", (double)totalRead / (double)res.ContentLength);
                        }
                        updateStatus("Finalizing", 0);
                        
                        _stream.Dispose();
                        _stream = null;
                        // Rewound so listeners read the finished file from its start; the stream
                        // is handed over still open.
                        destStream.Position = 0;
                     
                        this.OnDownloadCompleted(new Uri(Item.Source), dir, name, destStream);
                        updateStatus("Done finalizing", 0);
                    }
                    else
                    {
                        // A reply that ended early fails like a broken connection.
                        throw new IOException("File was the wrong size after download");
                    }
                }
                else
                {
                    // Reached after Abort or after a monitor timeout.
                    updateStatus("Stopped",0);


                    _stream.Dispose();
                    _stream = null;
                    OnDownloadCompleted(new Uri(Item.Source), null, name, null);
                 
                }
            }
            catch(Exception wEx)
            {
                updateStatus("Error",0,true);

                // On an error, completion is still raised, with a null stream and the item's
                // folder, so listeners can end the item; a file already at the destination stays.
                string dir = Item.Destination.Substring(0, Item.Destination.LastIndexOf('/'));
                this.OnDownloadCompleted(new Uri(Item.Source), dir, name, null);
                this.OnDownloadMessage("Web Exception:" + wEx.Message);
                if(this._stream!=null)
                {
                    this._stream.Dispose();
                    this._stream=null;
                }
                
            }
        }

        /// <summary>
        /// Returns Item.Destination and, through dir, the part before its last '/': "Music/a.mp3"
        /// gives dir "Music". The folder is created if missing; if it exists, a file already at the
        /// destination is deleted. A destination without '/' makes Substring throw, since
        /// LastIndexOf returns -1.
        /// </summary>
        private string getPathForItem(out string dir)
        {
            string pathForDestination = Item.Destination;
            int lastForwardSlash = Item.Destination.LastIndexOf('/');
            dir = Item.Destination.Substring(0, lastForwardSlash);
            if (!iso.DirectoryExists(dir))
            {
                iso.CreateDirectory(dir);
            }
            else
            {
                if (iso.FileExists(pathForDestination))
                {
                    iso.DeleteFile(pathForDestination);
                }
            }
            return pathForDestination;
        }

        /// <summary>
        /// Runs while downloadInProgress is true and the download is not aborted. A 5-second wait
        /// without a signal, while the download still runs, marks it aborted and flags the item as
        /// an error. The message box is shown through the
        /// element's dispatcher because this code does not run on the UI thread.
        /// </summary>
        void monitorBW_DoWork(object sender, DoWorkEventArgs e)
        {
            new TargetInvocationException(new Exception());
            while (downloadInProgress && !IsAborted)
            {
                // A true result means a read finished within five seconds; a false one counts only
                // while downloadInProgress is still true, since the read loop may have ended
                // during the wait.
                bool signalled = _monitorEvent.WaitOne(5000);
                if (!signalled && downloadInProgress)
                {

                    this.IsAborted = true;
                    this.updateStatus("Error", 0, true);
                    Action act = () =>
                    {
                        MessageBox.Show("Timeout occured");
                        
                    
                    };
                    this._element.Dispatcher.BeginInvoke(act);

                    
                   
                }
            }
        }

        /// <summary>
        /// The two-argument form reports status without marking the item as an error.
        /// </summary>
        private void updateStatus(string status, double progress)
        {
            updateStatus(status, progress, false);
        }
        /// <summary>
        /// Item properties are set through the element's dispatcher, so this can be called from network
        /// callbacks. Progress is a fraction from 0 to 1: 0.4567 displays as "Status: 45.7%", and 0
        /// shows the bare status text.
        /// </summary>
        private void updateStatus(string status, double progress, bool error)
        {
            Action updateUI = () =>
            {
                Item.Progress = progress;
                if (progress > 0)
                {
                    Item.Status = string.Format("{0}: {1:f1}%", status, progress * 100);
                }
                else
                {
                    Item.Status = status;
                }
                
                // This method only sets the error flag and never clears it, so a later status
                // update leaves it in place.
                if (error)
                {
                    Item.Error = true;
                }
            };

            // BeginInvoke returns at once; each lambda captures its own status and progress, so
            // every queued update shows the values of its own call.
            _element.Dispatcher.BeginInvoke(updateUI);
        }
        #endregion
        #endregion


    }
}
