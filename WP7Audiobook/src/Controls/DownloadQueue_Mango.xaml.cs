/*
 * Shows the phone's background transfer queue as a live list with a count line. Loading the
 * control subscribes to database table changes, rebuilds the list and starts a 300 ms timer;
 * unloading undoes each of these. ResetItemsList takes a snapshot of
 * BackgroundTransferService.Requests, wraps each new unfinished request in a NewTransferRequest
 * keyed by its Tag, and hooks the request's progress and status events. Those handlers copy byte
 * counts and status onto the wrapper and remove it once the transfer completes. The timer keeps
 * calling ResetItemsList while any request in the last snapshot is transferring or waiting, and
 * stops itself otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using System.Linq;
using WelbeNex.WP7;
using System.Windows.Threading;

namespace WP7Audiobook.Controls
{
    public partial class DownloadQueue_Mango : UserControl
    {

        /// <summary>
        /// Snapshot from the last ResetItemsList. The timer walks it, and it is null before the
        /// first reset.
        /// </summary>
        IEnumerable<BackgroundTransferRequest> transferRequests;
        DispatcherTimer timer;

        public int DownloadCount { get; set; }
        /// <summary>
        /// QueuedCount is the number of background requests and DownloadCount the number of rows in
        /// the Download table; updateCount shows both.
        /// </summary>
        public int QueuedCount { get; set; }

        /// <summary>
        /// Bound to the list box and also used as the lock for changes. Items are matched to
        /// requests by Tag, with at most one item per Tag.
        /// </summary>
        public ObservableCollection<NewTransferRequest> _requests = new ObservableCollection<NewTransferRequest>();


        public DownloadQueue_Mango()
        {
            this.InitializeComponent();
            timer = new DispatcherTimer();
            // At 300 ms, an active transfer causes about three list rebuilds per second.
            timer.Interval = TimeSpan.FromMilliseconds(300);
            timer.Tick += new EventHandler(timer_Tick);

            this.Loaded += new RoutedEventHandler(DownloadQueue_Mango_Loaded);
            this.Unloaded += new RoutedEventHandler(DownloadQueue_Mango_Unloaded);

            TransferListBox.ItemsSource = _requests;

        }

        /// <summary>
        /// The static event and the frame's navigation service would keep this control alive, so
        /// both handlers are removed here; Loaded adds them again.
        /// </summary>
        void DownloadQueue_Mango_Unloaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            BookDataContext.TableChanged -= Context_TableChanged;
            var page = Helpers.FindPage(this);
            if (page != null)
            {
                page.NavigationService.Navigating -= NavigationService_Navigating;
            }
        }

        void NavigationService_Navigating(object sender, NavigatingCancelEventArgs e)
        {
        }


        /// <summary>
        /// Rebuilds only when the Download table changed; changes to other tables are ignored.
        /// </summary>
        void Context_TableChanged(object sender, ChangedTableEventArgs e)
        {
            if (e.TableName == "Download")
            {
                ResetItemsList();
            }
        }

        /// <summary>
        /// Each subscription made here is removed by the Unloaded handler, so repeated load and
        /// unload cycles don't stack handlers.
        /// </summary>
        void DownloadQueue_Mango_Loaded(object sender, RoutedEventArgs e)
        {
            BookDataContext.TableChanged += new EventHandler<ChangedTableEventArgs>(Context_TableChanged);
            ResetItemsList();
            timer.Start();

            TransferListBox.DataContext = _requests;

            var page = Helpers.FindPage(this);
            if (page != null)
            {
                page.NavigationService.Navigating += new NavigatingCancelEventHandler(NavigationService_Navigating);
            }
        }

        /// <summary>
        /// Only requests that are not listed yet and not Completed get wrapped. Listed items are
        /// never removed here, only by the status handler.
        /// </summary>
        void ResetItemsList()
        {


            using (BookDataContext context = new BookDataContext())
            {
                lock (_requests)
                {
                    transferRequests = BackgroundTransferService.Requests;

                    DownloadCount = context.Downloads.Count();

                    QueuedCount = transferRequests.Count();


                    List<NewTransferRequest> sendToAdd = new List<NewTransferRequest>();

                    foreach (var tr in transferRequests)
                    {
                        // The match is looked up by Tag against the items already in the bound
                        // list.
                        var match = (_requests.Where((ntr) => ntr.Tag == tr.Tag)).FirstOrDefault();

                        if (match == null && tr.TransferStatus != TransferStatus.Completed)
                        {
                            sendToAdd.Add(new NewTransferRequest(tr));


                            // A request queued for adding by an earlier reset is not listed yet,
                            // so its handlers are removed first to subscribe them only once.
                            tr.TransferProgressChanged -= tr_TransferProgressChanged;
                            tr.TransferStatusChanged -= tr_TransferStatusChanged;
                            tr.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(tr_TransferProgressChanged);
                            tr.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(tr_TransferStatusChanged);
                        }
                    }


                    updateCount();




                    // The items are added on the dispatcher, after the lock has been released. Two
                    // quick resets can therefore both queue the same new request before either add
                    // runs, so each add skips a request that is listed by then.
                    Dispatcher.BeginInvoke(() =>
                        {
                            foreach (var request in sendToAdd)
                            {
                                if (!_requests.Any((ntr) => ntr.Tag == request.Tag))
                                {
                                    _requests.Add(request);
                                }
                            }
                        });

                }
            }
        }

        /// <summary>
        /// Formats, for example, "Downloads: 2 Queued: 3" and sets the text through the control's
        /// dispatcher, so it is updated on the UI thread.
        /// </summary>
        void updateCount()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tbInfo.Text = string.Format("Downloads: {0} Queued: {1}", DownloadCount, QueuedCount);
                }));
        }

        /// <summary>
        /// On completion, both handlers are unhooked under the lock, even for a request with no
        /// listed item, and any listed item is removed. Any other status is copied onto the listed
        /// item.
        /// </summary>
        void tr_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            var match = (_requests.Where((ntr) => ntr.Tag == e.Request.Tag)).FirstOrDefault();



            if (e.Request.TransferStatus == TransferStatus.Completed)
            {

                lock (_requests)
                {

                    e.Request.TransferStatusChanged -= tr_TransferStatusChanged;
                    e.Request.TransferProgressChanged -= tr_TransferProgressChanged;

                    if (match != null)
                    {
                        _requests.Remove(match);
                        // The count comes from the service, not the snapshot taken at the last
                        // reset, which may still include the request that just completed.
                        QueuedCount = BackgroundTransferService.Requests.Count();
                        updateCount();
                    }


                }

            }
            else if (match != null)
            {

                match.TransferStatus = e.Request.TransferStatus;

            }
        }

        /// <summary>
        /// Copies both byte counts onto the listed item. Events for a request that isn't listed are
        /// ignored.
        /// </summary>
        void tr_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
            var match = (_requests.Where((ntr) => ntr.Tag == e.Request.Tag)).FirstOrDefault();

            if (match != null)
            {
                match.TotalBytesToReceive = e.Request.TotalBytesToReceive;
                match.BytesReceived = e.Request.BytesReceived;

            }
        }

        /// <summary>
        /// Example: if every request in the snapshot has a status other than Transferring or
        /// Waiting, the timer stops, and it starts again only on the next Loaded.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {

            if (transferRequests == null)
            {
                timer.Stop();
                return;
            }

            foreach (BackgroundTransferRequest request in transferRequests)
            {
                if (request.TransferStatus == TransferStatus.Transferring ||
                     request.TransferStatus == TransferStatus.Waiting)
                {
                    ResetItemsList();
                    return;
                }
            }

            timer.Stop();
        }
    }

    /// <summary>
    /// Bindable copy of a BackgroundTransferRequest's state, taken when it is built. Afterwards
    /// only the control's event handlers update TransferStatus and the byte counts.
    /// </summary>
    public class NewTransferRequest : NotifySettingsBase
    {

        #region Attributes

        #region Tag

        private string _tag;

        public string Tag
        {
            get { return _tag; }
            set { setValue("Tag", value, ref _tag); }
        }

        #endregion

        #region DownloadLocation

        private string _downloadLocation;

        public string DownloadLocation
        {
            get { return _downloadLocation; }
            set { setValue("DownloadLocation", value, ref _downloadLocation); }
        }



        #endregion


        #region TransferStatus

        private TransferStatus _transferStatus;

        public TransferStatus TransferStatus
        {
            get { return _transferStatus; }
            set { setValue("TransferStatus", value, ref _transferStatus); }
        }

        #endregion

        #region BytesReceived

        private long _bytesReceived;

        public long BytesReceived
        {
            get { return _bytesReceived; }
            set { setValue("BytesReceived", value, ref _bytesReceived); }
        }

        #endregion

        #region TotalBytesToReceive

        private long _totalBytesToReceive;

        public long TotalBytesToReceive
        {
            get { return _totalBytesToReceive; }
            set { setValue("TotalBytesToReceive", value, ref _totalBytesToReceive); }
        }

        #endregion

        #region StatusCode

        private long _statusCode;

        public long StatusCode
        {
            get { return _statusCode; }
            set { setValue("StatusCode", value, ref _statusCode); }
        }

        #endregion

        #region FileName

        private string _fileName;

        public string FileName
        {
            get { return _fileName; }
            set { setValue("FileName", value, ref _fileName); }
        }

        #endregion

        #endregion

        public NewTransferRequest(BackgroundTransferRequest btr)
        {
                DownloadLocation = btr.DownloadLocation.ToString();

                BytesReceived = btr.BytesReceived;
                TotalBytesToReceive = btr.TotalBytesToReceive;
                StatusCode = btr.StatusCode;
                TransferStatus = btr.TransferStatus;
                Tag = btr.Tag;


            // The path "/books/My%20Book/part%201.mp3" decodes to "/books/My Book/part 1.mp3", and
            // the text after the last "/" gives "part 1.mp3". An encoded "%3F" decodes to "?" and
            // everything from it on is cut, so "part.mp3%3Fdl=1" yields "part.mp3".
            var uri = System.Net.HttpUtility.UrlDecode(btr.RequestUri.AbsolutePath);

                int index = uri.LastIndexOf("/");
                FileName = uri.Substring(index+1);

                index = FileName.IndexOf("?");
                if (index != -1)
                {
                    FileName = FileName.Substring(0,index);
                }

        }
    }
}
