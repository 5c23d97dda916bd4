/*
 * Runs audiobook downloads through the phone's background transfer service, using the Downloads
 * table as the queue. The static constructor goes through the requests already in the service:
 * completed ones are finished at once, and the rest get a status handler. Start launches one
 * endless worker loop. Each pass of that loop waits on an AutoResetEvent and then adds requests
 * for New downloads until five exist. Each request is tagged with its DownloadId. When a request
 * completes, the file moves to the download's Destination, the linked book file gets a title and
 * is marked Downloaded, the row is deleted, and the event is set again so a free slot is refilled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO.IsolatedStorage;
using Microsoft.Phone.BackgroundTransfer;
using System.IO;
using WelbeNex.WP7.Downloads;
using Mueller.Utils.ID3;
using System.Xml.Linq;
using Mueller.Utils.WMA;

namespace WP7Audiobook
{
    public class NewDownloadQueue
    {
        /// <summary>
        /// Guards queueInitialized so that concurrent calls to Start cannot launch two worker
        /// loops.
        /// </summary>
        private static Object lockObject = new Object();
        /// <summary>
        /// Created signalled, so the worker's first WaitOne returns at once and the first pass
        /// needs no Set. Several Sets made while the worker is busy collapse into a single extra
        /// pass.
        /// </summary>
        private static AutoResetEvent _resetEvent = new AutoResetEvent(true);
        private static bool queueInitialized = false;
        public static System.Windows.Threading.Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// Runs once, before the class is first used, for example by Start.
        /// </summary>
        static NewDownloadQueue()
        {
            foreach (var request in BackgroundTransferService.Requests)
            {
                if (request.TransferStatus == TransferStatus.Completed)
                {
                    // A request already in the Completed state may never raise a status change, so
                    // it is finished here instead of waiting for the handler.
                    handleCompletedRequest(request);
                }
                else
                {
                    //hook the transfer status handler
                    request.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(request_TransferStatusChanged);
                }
            }
            QueueNextAvailableDownload();
            BookDataContext.TableChanged += new EventHandler<ChangedTableEventArgs>(BookDataContext_TableChanged);
        }

        /// <summary>
        /// Only changes to the Download table can add queue work, and when five requests already
        /// exist there is no free slot to fill. The worker checks the count again either way.
        /// </summary>
        private static void BookDataContext_TableChanged(object sender, ChangedTableEventArgs e)
        {
            if (e.TableName == "Download")
            {
                //we want to limit to 5 concurrent downloads
                if (BackgroundTransferService.Requests.Count() < 5)
                {
                    QueueNextAvailableDownload();
                }
            }
        }

        /// <summary>
        /// Setting the event while the worker is mid-pass makes its next WaitOne return at once, so
        /// the new work is picked up on the following pass.
        /// </summary>
        public static void QueueNextAvailableDownload()
        {
            _resetEvent.Set();
        }

        /// <summary>
        /// Started only from Start and never ends. Each pass handles whatever is New at that
        /// moment, so one signal can cover several changes.
        /// </summary>
        private static async void DownloadQueueAsync()
        {
            bool transfersBlocked = true;
            while (true)
            {
                // The blocking wait runs on a pool thread, so the thread that called Start is not
                // held while the queue is idle.
                await TaskEx.Run(() =>
                               {
                                   _resetEvent.WaitOne();
                               });
                // A new context on each pass reads the current rows, not entities cached from an
                // earlier pass.
                using (BookDataContext dc = new BookDataContext())
                {
                    var downloads = dc.Downloads;
                    foreach (var d in downloads)
                    {
                        if (!transfersBlocked && d.Uri.StartsWith("dropbox"))
                        {
                            int startIndex = d.Destination.LastIndexOf("/");
                            string name = d.Destination.Substring(startIndex + 1);
                            d.Status = DownloadStatus.InProgress;
                            var dqi = new DownloadQueueItem(d.Uri)
                            {
                                Destination = d.Destination,
                                Name = name,
                                OriginalSource = "",
                                Size = d.Size,
                                Started = false,
                                Progress = 0,
                                Status = d.Status.ToString(),
                                Error = false,
                                Tag = d.DownloadId.ToString()
                            };
                            await NewDownloadQueue.Dispatcher.InvokeAsync(() =>
                            {
                                var downloadItem = DownloadSettings.Instance.QueueItems.Where((qi) => { return qi.Tag == d.DownloadId.ToString(); }).FirstOrDefault();
                                if (downloadItem == null)
                                {
                                    //This is a change we're making to allow the download to continue when the device goes to sleep
                                    Microsoft.Phone.Shell.PhoneApplicationService.Current.ApplicationIdleDetectionMode = Microsoft.Phone.Shell.IdleDetectionMode.Disabled;
                                    DownloadSettings.Instance.QueueItems.Add(dqi);
                                }
                            });
                        }
                    }
                    //we want to limit to 5 concurrent downloads
                    while (BackgroundTransferService.Requests.Count() < 5)
                    {
                        var next = downloads.Where(down => down.Status == DownloadStatus.New).FirstOrDefault();
                        if (next == null)
                        {
                            break;
                        }
                        await createDownloadRequest(next);
                        dc.SubmitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the real address of the download before queuing it. Files of unknown (zero) or
        /// large size keep TransferPreferences.None, which limits the transfer to Wi-Fi and
        /// external power.
        /// </summary>
        private static async Task createDownloadRequest(Download d)
        {
            var actualUri = await FileDownloader.getActualUriAsync(d.Uri.ToString());
            TransferPreferences prefs = TransferPreferences.None;
            if (d.Size > 0 && d.Size < 102760448)
            {
                //we are allowed to use cellular for files less than 100megs
                prefs = TransferPreferences.AllowCellularAndBattery;
            }
            // The DownloadId travels as the request tag, and addRequest also uses it as the
            // temporary file name.
            NewDownloadQueue.addRequest(new Uri(actualUri), d.DownloadId.ToString(), prefs);
            d.Status = DownloadStatus.InProgress;
        }
        /// <summary>
        /// Called for every status change, but only completed transfers are acted on. Requests in
        /// any other state are left alone until a later event.
        /// </summary>
        private static void handleCompletedRequest(BackgroundTransferRequest request)
        {
            if (request.TransferStatus == TransferStatus.Completed)
            {
                if (request.TransferError == null)
                {
                    var storage = IsolatedStorageFile.GetUserStoreForApplication();
                    int downloadId = Convert.ToInt32(request.Tag); //The tag is used when downloads are restarted after running out of storage.  The new request takes
                    //the tag and passes it in order to update the correct object
                    using (BookDataContext dc = new BookDataContext())
                    {
                        var download = dc.Downloads.Where(d => d.DownloadId == downloadId).FirstOrDefault();
                        if (download == null)
                        {
                            // No row matches the tag, so the transferred file has no destination
                            // and is discarded.
                            storage.DeleteFile(request.DownloadLocation.ToString());
                        }
                        else
                        {
                            // MoveFile needs the target directory to exist, so it is created
                            // first.
                            var bookDir = Helpers.GetDirectory(download.Destination);
                            if (!storage.DirectoryExists(bookDir))
                            {
                                storage.CreateDirectory(bookDir);
                            }
                            try
                            {
                                // MoveFile fails when the target already exists, so an earlier
                                // copy is deleted first and the new file replaces it.
                                if (storage.FileExists(download.Destination))
                                {
                                    storage.DeleteFile(download.Destination);
                                }
                                storage.MoveFile(request.DownloadLocation.ToString(), download.Destination);
                                // The moved source is normally gone, and deleting a missing file throws.
                                if (storage.FileExists(request.DownloadLocation.ToString()))
                                {
                                    storage.DeleteFile(request.DownloadLocation.ToString()); //Occassionally seem to get an extra file
                                }
                                // A BookFileId of 0 skips the metadata update, but the download
                                // row is still deleted below.
                                if (download.BookFileId != 0)
                                {
                                    BookFileInfo fileInfo = dc.BookFiles.Where(f => f.BookFileId == download.BookFileId).FirstOrDefault();
                                    if (fileInfo != null)
                                    {
                                        string id3Title = null;
                                        //update the meta data for our downloads
                                        using (var stream = storage.OpenFile(download.Destination, FileMode.Open))
                                        {
                                            try
                                            {
                                                //tag extraction is flakey for the purposes of this program so we'll just wrap it in a try block and dumnpy any failures
                                                if (request.RequestUri.ToString().ToLower().EndsWith("wma"))
                                                {
                                                    var wtag = new WMAID3Tag(stream);
                                                    id3Title = wtag.title;
                                                }
                                                else if (request.RequestUri.ToString().ToLower().EndsWith("mp3"))
                                                {
                                                    var tag = ID3Reader.GetFileInfo(stream);
                                                    if (tag.SongTitle != null)
                                                    {
                                                        id3Title = tag.SongTitle;
                                                        //Some of my files seem to contain some junk in the name
                                                        id3Title = id3Title.Replace("\0", ""); //remove null
                                                    }
                                                }
                                            }
                                            catch (Exception) { } //various tag reading failures can occur, just default to no tags or all tag
                                            // The stream is closed before the database is changed,
                                            // and before the outer using would dispose it.
                                            stream.Close();
                                            if (id3Title != null)
                                            {
                                                fileInfo.Description = id3Title;
                                            }
                                            // Set even when reading the tag failed, because the
                                            // file itself is in place.
                                            fileInfo.Downloaded = true;
                                        }
                                    }
                                }


                                // One SubmitChanges saves both the book file changes and the
                                // removal of the download row.
                                dc.Downloads.DeleteOnSubmit(download);
                                dc.SubmitChanges();
                            }
                            catch (Exception ex)
                            {
                                //If the book has been deleted we can't find the destination for the download so we need to 
                                //get rid of the file, and remove from the download queue
                                if (storage.FileExists(request.DownloadLocation.ToString()))
                                {
                                    storage.DeleteFile(request.DownloadLocation.ToString());
                                }
                                // The row is removed even when the move fails, so this download is
                                // not queued again.
                                dc.Downloads.DeleteOnSubmit(download);
                                dc.SubmitChanges();
                                MessageBox.Show("Failed to move downloaded file to destination:" + download.Destination);
                            }
                        }
                    }
                    //and get rid of the download request
                    BackgroundTransferService.Remove(request);
                    // The removed request frees a slot, and this lets the worker fill it.
                    NewDownloadQueue.QueueNextAvailableDownload();

                }
                else
                {
                    //Delete the service request, but keep the file so we can resume
                    BackgroundTransferService.Remove(request);

                    // A transfer rejected for size is queued again under the same tag, so it
                    // reuses the same file path. It now uses TransferPreferences.None, which waits
                    // for Wi-Fi and external power.
                    if (request.TransferError.Message == "The transfer file size is bigger than the allowed limit")
                    {
                        int DownloadId = Convert.ToInt32(request.Tag);

                        NewDownloadQueue.addRequest(request.RequestUri,
                                            request.Tag,
                                            TransferPreferences.None);
                    }

                }
            }
        }

        /// <summary>
        /// Hooked on requests found at startup and on each request made by addRequest.
        /// </summary>
        private static void request_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            handleCompletedRequest(e.Request);
        }

        private static void addRequest(Uri uri, string downloadId, TransferPreferences prefs)
        {
            // The temporary file sits under shared/transfers, named after the download id.
            // handleCompletedRequest moves it out of there once the transfer finishes.
            BackgroundTransferRequest request = new BackgroundTransferRequest(
                                                                    uri,
                                                                    new Uri("shared/transfers/" + downloadId, UriKind.Relative)
                                                                );
            // The handler is attached before the request is handed to the service, so no status
            // change is missed.
            request.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(request_TransferStatusChanged);
            //hook the transfer status handler
            request.Tag = downloadId;
            request.TransferPreferences = prefs;
            BackgroundTransferService.Add(request);

        }

        /// <summary>
        /// lockTaken makes the finally block release the monitor only if Enter actually acquired
        /// it. DownloadQueueAsync returns at its first await, so queueInitialized is set while the
        /// lock is still held.
        /// </summary>
        public static void Start()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                if (!queueInitialized)
                {
                    DownloadQueueAsync();
                    queueInitialized = true;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

    }
}
