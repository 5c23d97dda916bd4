/*
 * Runs queued downloads one at a time from the settings' queue, driving one FileDownloader per
 * item and reporting results through events. A single instance is created once with a UI element
 * whose dispatcher is used to change the queue, and Start must be called before anything
 * downloads. Adding items, the end of the current download and Resume each try to start the first
 * queue item not marked as errored, but only while active, not paused and with no downloader
 * present. A completion with a stream removes its item, and AbortBook removes every item whose
 * destination lies under the book's folder.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
namespace WelbeNex.WP7.Downloads
{
    /// <summary>
    /// Carries a text message from the downloader; this manager subscribes to it with a handler
    /// that does nothing.
    /// </summary>
    public class DownloadMessageEventArgs : EventArgs
    {
        public string Message
        {
            get;
            set;
        }

        public DownloadMessageEventArgs(string Message)
        {
            this.Message = Message;
        }

    }

    public class DownloadManager
    {

        #region events

        public event EventHandler DownloadAborted;
        /// <summary>
        /// Handlers receive the book name string as the sender, not this manager, so they must cast
        /// the sender to read it.
        /// </summary>
        protected void OnDownloadAborted(string name)
        {
            var handler = DownloadAborted;
            if (handler != null)
            {
                handler(name, EventArgs.Empty);
            }
        }

        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
        protected void OnDownloadCompleted(DownloadQueueItem dqi, Uri Source, string Path, string Name, Stream Stream)
        {
            var handler = DownloadCompleted;
            if (handler != null)
            {
                // The sender is the queue item, which is null when no queued item has the
                // completed source; the tag is then null too.
                handler(dqi, new DownloadCompletedEventArgs(Source, Path, Name, Stream, dqi == null ? null : dqi.Tag));
            }
        }
        #endregion



        #region private fields and props

        /// <summary>
        /// Single instance, null until CreateDownloadManager runs.
        /// </summary>
        private static DownloadManager _manager;
        private System.Windows.UIElement _element;
        private FileDownloader _downloader;
        /// <summary>
        /// Same collection as DownloadSettings.Instance.QueueItems, so removals here change the
        /// settings' queue and raise the CollectionChanged handler below.
        /// </summary>
        private ObservableCollection<DownloadQueueItem> _items;
        #endregion

        public static DownloadManager Manager
        {
            get { return _manager; }
        }

        /// <summary>
        /// Only the first call builds the manager; later calls are ignored whatever element they
        /// pass.
        /// </summary>
        public static void CreateDownloadManager(UIElement Element)
        {
            if (_manager == null)
            {
                _manager = new DownloadManager(Element);
            }
        }

        #region public fields and props
        /// <summary>
        /// While false no new download starts, though one already running continues.
        /// </summary>
        public bool Active
        {
            get;
            private set;
        }

        /// <summary>
        /// Checked only when a download would start; pausing leaves the running download going.
        /// </summary>
        private bool _paused
        {
            get;
            set;
        }

        #endregion

        #region Constructors and initialization

        private DownloadManager(UIElement Element)
        {
            _element = Element; //Used for BeginInvoke on dispatcher
            _items = DownloadSettings.Instance.QueueItems;
            _items.CollectionChanged += new NotifyCollectionChangedEventHandler(_items_CollectionChanged);
        }
        #endregion

        #region Public Methods


        public void Start()
        {
            lock (this)
            {
                Active = true;
                if (_items.Count > 0)
                {
                    startFirstAvailableDownload();
                }
            }
        }

        /// <summary>
        /// Does not abort the running download; it only keeps the next one from starting after the
        /// current one ends.
        /// </summary>
        public void Stop()
        {

            Active = false;
        }

        public void Pause()
        {
            _paused = true;
        }

        /// <summary>
        /// Clears the pause and tries to start at once; nothing starts if Stop was called or a
        /// downloader still exists.
        /// </summary>
        public void Resume()
        {
            _paused = false;
            startFirstAvailableDownload();
        }

        #endregion

        #region Event Handlers

        void _items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (this)
            {

                // Only additions start work, and only when idle; removals and resets never start a
                // download.
                if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems.Count > 0 && _downloader == null)
                {
                    startFirstAvailableDownload();
                }
            }
        }

        void _downloader_DownloadMessage(object sender, DownloadMessageEventArgs e)
        {
        }

        /// <summary>
        /// Compares the Uri text with each item's Source by ordinal comparison and returns the
        /// first match, or null when none matches.
        /// </summary>
        private DownloadQueueItem findItem(Uri source)
        {
            string sourceFind = source.ToString();
            for (int ix = 0; ix < _items.Count; ix++)
            {
                var dqi = _items[ix];

                if (String.CompareOrdinal(sourceFind, dqi.Source) == 0)
                {
                    return dqi;
                }
            }
            return null;
        }

        /// <summary>
        /// The event is raised before the queue is touched, so listeners can still read the stream,
        /// which is closed afterwards on the dispatcher.
        /// </summary>
        void _downloader_DownloadCompleted(object sender, DownloadCompletedEventArgs e)
        {
            //We know which DQI just completed
            var dqi = findItem(e.Source);

            OnDownloadCompleted(dqi, e.Source, e.Path, e.Name, e.Stream);
            _element.Dispatcher.BeginInvoke(() =>
            {
                lock (this)
                {
                    //If I'm not downloading existing or resuming, and there are no available items, then don't start.
                    //If I'm already downloading existing or resuming, do nothing
                    if (e.Stream != null)
                    {
                        e.Stream.Close();
                        _items.Remove(dqi);
                    }
                    // Must be cleared first, because startFirstAvailableDownload only starts when
                    // no downloader exists.
                    _downloader = null;

                    if (_items.Count > 0)
                    {
                        startFirstAvailableDownload();
                    }
                    else
                    {
                        _downloader = null;
                    }
                }
            });
        }

        #endregion

        #region Private Methods

        private void startFirstAvailableDownload()
        {
            lock (this)
            {
                // Monitor locks are reentrant, so callers such as Start and the CollectionChanged
                // handler that already hold the lock do not block here.
                if (Active && _downloader == null && !_paused) //Only run the downloader if there is no current downloader.
                {
                    foreach (var item in _items)
                    {
                        // Items flagged with Error are skipped; if every item has Error set,
                        // nothing starts.
                        if (!item.Error)
                        {
                            setupDownloader(item);
                            break;
                        }
                    }
                }
            }
        }

        private void setupDownloader(DownloadQueueItem item)
        {
            lock (this)
            {
                // Handlers are attached before startDownload so a completion raised during that
                // call still reaches this manager.
                _downloader = new FileDownloader(item, _element);
                _downloader.DownloadCompleted += new EventHandler<DownloadCompletedEventArgs>(_downloader_DownloadCompleted);
                _downloader.DownloadMessage += new EventHandler<DownloadMessageEventArgs>(_downloader_DownloadMessage);
                _downloader.startDownload();
                item.Status = "Downloading";
            }
        }
        #endregion

        public void AbortCurrent()
        {
            if (_downloader != null)
            {
                _downloader.Abort();
                // Cleared here, so its end report must not clear the download started after it.
                _downloader.DownloadCompleted -= new EventHandler<DownloadCompletedEventArgs>(_downloader_DownloadCompleted);
                _downloader = null;
            }
        }

        public void AbortBook(DownloadQueueItem dqi)
        {
            // A destination such as "/Book/file" splits on '/' into "", "Book", "file", so index 1
            // is the book name; a destination without '/' throws IndexOutOfRangeException.
            var segments = dqi.Destination.Split('/');
            var bookName = segments[1];

            // This overload only raises DownloadAborted; it neither stops a download nor removes
            // the item.
            OnDownloadAborted(bookName);


        }

        public bool AbortBook(string BookName)
        {
            bool result = false;
            List<DownloadQueueItem> toRemove = new List<DownloadQueueItem>();

            //Abort the current (or try to)
            lock (this)
            {
                // Wrapping in slashes makes "Book" match "/Book/x" but not "/Books/x".
                string find = String.Format("/{0}/", BookName);

                if (_downloader != null && _downloader.Item.Destination.StartsWith(find))
                {
                    result = true;
                    // Unlike AbortCurrent, the downloader is left assigned and subscribed, so its
                    // end report goes through the normal completed handler.
                    _downloader.Abort();
                }

                //Find all the queued items and remove them
                foreach (var item in _items)
                {
                    if (item.Destination.StartsWith(find))
                    {
                        toRemove.Add(item);
                    }
                }
            }

            //Remove out of lock.  Modifying list in lock
            _element.Dispatcher.BeginInvoke(() =>
            {
                foreach (var item in toRemove)
                {
                    _items.Remove(item);
                }
            });

            // True only when the running download belonged to the book; matches that are only
            // queued return false.
            return result;
        }

    }
}
