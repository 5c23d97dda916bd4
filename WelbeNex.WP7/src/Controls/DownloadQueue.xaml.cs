/*
 * Shows the shared download queue held by DownloadSettings.Instance and toggles the empty-queue
 * text as items come and go. The constructor binds to the instance settings and creates the queue
 * collection if it is null. The collection-change handler is attached on Loaded and removed on
 * Unloaded. A context-menu item aborts the download for the entry it belongs to.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using WelbeNex.WP7.Downloads;

namespace WelbeNex.WP7.Controls
{
    public partial class DownloadQueue : UserControl
    {
        /// <summary>
        /// Captured once in the constructor; if QueueItems is replaced later, this control keeps
        /// watching the collection it captured.
        /// </summary>
        ObservableCollection<DownloadQueueItem> _items;

        public DownloadQueue()
        {
            InitializeComponent();

            this.DataContext = DownloadSettings.Instance;

            if (DownloadSettings.Instance.QueueItems == null)
            {
                DownloadSettings.Instance.QueueItems = new ObservableCollection<DownloadQueueItem>();
            }
            // The handler is on the shared collection only while the control is shown; shown
            // again, it catches up with the changes it missed.
            Loaded += (s, e) => { _items.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(QueueItems_CollectionChanged); showHideNoDownloads(); };
            Unloaded += (s, e) => _items.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(QueueItems_CollectionChanged);
            _items = WelbeNex.WP7.Downloads.DownloadSettings.Instance.QueueItems;
            // Sets the text state before the control is shown; Loaded repeats the check to catch
            // up on changes.
            showHideNoDownloads();
        }

        void QueueItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            showHideNoDownloads();
        }

        private void showHideNoDownloads()
        {
            lock (this)
            {
                if (_items.Count > 0)
                {
                    tbNoDownloads.Visibility = Visibility.Collapsed;
                }
                else
                {
                    tbNoDownloads.Visibility = Visibility.Visible;
                }
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Phone.Controls.MenuItem mi = sender as Microsoft.Phone.Controls.MenuItem;
            // Relies on the menu item's DataContext being the queue entry, which is passed to
            // AbortBook as-is.
            DownloadQueueItem item = mi.DataContext as DownloadQueueItem;
            DownloadManager.Manager.AbortBook(item);
        }
    }
}
