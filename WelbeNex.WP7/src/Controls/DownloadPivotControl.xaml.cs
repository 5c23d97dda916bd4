/*
 * Hosts a pivot whose pages are built once, on the first Loaded, from caller-supplied controls
 * plus optional Dropbox, SkyDrive and Queue pages chosen by the Use flags, with a Web page always
 * between the two caller groups. Every page added that is a BaseDownloadControl has its
 * DownloadCompleted and ZipFileRequested events wired to handlers here. Those handlers re-raise
 * the events as this control's own, so the hosting page subscribes in one place. A completed
 * download marked Handled is not passed on, and its stream is closed here instead. InfoPage and
 * the before-web and after-web dictionaries must be filled before the first Loaded to land in
 * their usual places.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using WelbeNex.WP7.Downloads;

namespace WelbeNex.WP7.Controls
{
    public partial class DownloadPivotControl : UserControl
    {
        public static readonly DependencyProperty UseDownloadQueueProperty =
            DependencyProperty.Register("UseDownloadQueue", typeof(bool), typeof(DownloadPivotControl), new PropertyMetadata(false));

        /// <summary>
        /// Pages inserted ahead of the Web page, keyed by header text. They are read only on the
        /// first Loaded, so entries added afterwards never appear. Their relative order is the
        /// dictionary's enumeration order, which Dictionary does not guarantee to be insertion
        /// order.
        /// </summary>
        private Dictionary<string, UserControl> _pivotItemsBeforeWeb = new Dictionary<string, UserControl>();
        public Dictionary<string, UserControl> PivotItemsBeforeWeb
        {
            get { return _pivotItemsBeforeWeb; }
        }

        /// <summary>
        /// Read the same way as the before-web pages, but inserted after Web and ahead of the Queue
        /// page.
        /// </summary>
        private Dictionary<string, UserControl> _pivotItemsAfterWeb = new Dictionary<string, UserControl>();
        public Dictionary<string, UserControl> PivotItemsAfterWeb
        {
            get { return _pivotItemsAfterWeb; }
        }

        /// <summary>
        /// Items and Title pass straight through to the pivot named pvt in the XAML.
        /// </summary>
        public ItemCollection Items { get { return pvt.Items; } }
        public Object Title { get { return pvt.Title; } set { pvt.Title = value; } }

        /// <summary>
        /// Keeps the Info page from being added more than once, even though every Loaded checks for
        /// it.
        /// </summary>
        private bool infoPageSet = false;
        private ScrollViewer _infoPage;
        /// <summary>
        /// Set before the first Loaded, the page comes first. Set later, it is appended at the end
        /// of the pivot on the next Loaded.
        /// </summary>
        public ScrollViewer InfoPage
        {
            get { return _infoPage; }
            set { _infoPage = value; }
        }

        public static readonly DependencyProperty UseDropBoxProperty =
            DependencyProperty.Register("UseDropBox", typeof(bool), typeof(DownloadPivotControl), new PropertyMetadata(false));

        public static readonly DependencyProperty UseSkydriveProperty =
            DependencyProperty.Register("UseSkydrive", typeof(bool), typeof(DownloadPivotControl), new PropertyMetadata(false));

        public static readonly DependencyProperty UseLibrivoxProperty =
            DependencyProperty.Register("UseLibriviox", typeof(bool), typeof(DownloadPivotControl), new PropertyMetadata(false));

        public static readonly DependencyProperty ValidExtensionsProperty =
            DependencyProperty.Register("ValidExtensions", typeof(string), typeof(DownloadPivotControl), new PropertyMetadata("", validExtensionsChanged));

        /// <summary>
        /// Filled only by the ValidExtensions CLR setter, one entry per comma-separated piece:
        /// ".mp3,.zip" gives { ".mp3", ".zip" }. Pieces are not trimmed, so ".mp3, .zip" keeps the
        /// leading space on its second entry.
        /// </summary>
        protected string[] validExtensions = new string[]{};


        public bool UseDownloadQueue
        {
            get { return (bool)GetValue(DownloadPivotControl.UseDownloadQueueProperty); }
            set { SetValue(UseDownloadQueueProperty, value); }
        }

        public bool UseDropBox
        {
            get { return (bool)GetValue(DownloadPivotControl.UseDropBoxProperty); }
            set { SetValue(UseDropBoxProperty, value); }
        }

        public bool UseSkydrive
        {
            get { return (bool)GetValue(DownloadPivotControl.UseSkydriveProperty); }
            set { SetValue(UseSkydriveProperty, value); }
        }

        public bool UseLibrivox
        {
            get { return (bool)GetValue(DownloadPivotControl.UseLibrivoxProperty); }
            set { SetValue(UseLibrivoxProperty, value); }
        }

        public String ValidExtensions
        {
            get { return (string)GetValue(DownloadPivotControl.ValidExtensionsProperty); }
            set { 
                SetValue(ValidExtensionsProperty, value);
                // A null value leaves the previous array in place.
                if (value != null)
                {
                    string[] split = value.Split(',');
                    this.validExtensions = new string[split.Length];
                    Array.Copy(split, validExtensions, split.Length);
                }
            }
        }

        public static void validExtensionsChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
        /// <summary>
        /// The stream is handed to subscribers as-is; this method does not close it, and nothing is
        /// raised when no one is subscribed.
        /// </summary>
        protected void OnDownloadCompleted(Uri Source, string Path, string Name, System.IO.Stream Stream)
        {
            if (DownloadCompleted != null)
            {
                DownloadCompleted(this, new DownloadCompletedEventArgs(Source,Path,Name,Stream, null));
            }
        }

        public static readonly DependencyProperty HTMLProperty =
            DependencyProperty.Register("HTML", typeof(string), typeof(DownloadPivotControl), new PropertyMetadata("", null));
        public string HTML
        {
            get { return (string)GetValue(DownloadPivotControl.HTMLProperty); }
            // The browser page exists only after Loaded; HTML set earlier is stored in the
            // property and handed to it when Loaded builds it.
            set
            {
                SetValue(HTMLProperty, value);
                if (_browser != null)
                {
                    _browser.HTML = value;
                }
            }
        }

        public event EventHandler<DownloadCompletedEventArgs> ZipFileRequested;
        /// <summary>
        /// Reuses DownloadCompletedEventArgs for a zip request with an empty Path and no stream, so
        /// only Source and Name carry data.
        /// </summary>
        protected void OnZipFileRequested(Uri Source, string Name)
        {
            if (ZipFileRequested != null)
            {
                ZipFileRequested(this, new DownloadCompletedEventArgs(Source, "", Name, null, null));
            }
        }

        /// <summary>
        /// _browser doubles as the built-once flag, because Loaded returns early as soon as it is
        /// non-null.
        /// </summary>
        private DownloadQueue _queue;
        private BrowserDownload _browser;

        /// <summary>
        /// Pages are not built here; Loaded builds them, so flags and dictionaries set after
        /// construction still count.
        /// </summary>
        public DownloadPivotControl()
        {      
            InitializeComponent();
            Loaded += new RoutedEventHandler(DownloadPivotControl_Loaded);
            
        }

        /// <summary>
        /// Page order is Info, before-web pages, Dropbox, SkyDrive, Web, after-web pages, then
        /// Queue. The pages are built on the first Loaded only; a later Loaded (e.g. after the page
        /// is navigated back to) adds no more than an Info page set since.
        /// </summary>
        private void DownloadPivotControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_infoPage != null && !infoPageSet)
            {
                AddPivotItem(_infoPage, "Info");
                infoPageSet = true;
            }

            // Without this early return, a second Loaded would append a duplicate of every page.
            if (_browser != null)
                return;

            if (PivotItemsBeforeWeb.Count > 0)
            {
                foreach (KeyValuePair<string, UserControl> kvp in PivotItemsBeforeWeb)
                {
                    AddPivotItem(kvp.Value, kvp.Key);
                }
            }

            if (UseDropBox)
            {
                // A DropBoxControl whose XAML fails to parse is left out without error; any other
                // exception still propagates.
                try
                {
                    AddPivotItem(new DropBoxControl(), "Dropbox");
                }
                catch (XamlParseException)
                {
                }
            }

            if (UseSkydrive)
            {
                AddPivotItem(new SkydriveControl(), "SkyDrive");
            }
            
            _browser = new BrowserDownload();
            _browser.HTML = HTML;
            AddPivotItem(_browser, "Web");

            if (PivotItemsAfterWeb.Count > 0)
            {
                foreach (KeyValuePair<string, UserControl> kvp in PivotItemsAfterWeb)
                {
                    AddPivotItem(kvp.Value, kvp.Key);
                }
            }

            // _queue stays null when the queue page is turned off.
            if (UseDownloadQueue)
            {
                _queue = new DownloadQueue();
                AddPivotItem(_queue, "Queue");
            }
            
        }

        /// <summary>
        /// Only BaseDownloadControl pages get event wiring. The Info ScrollViewer or a plain
        /// UserControl is wrapped in a PivotItem without it.
        /// </summary>
        private void AddPivotItem(Control c, string header)
        {
            BaseDownloadControl bdc = c as BaseDownloadControl;
            if (bdc != null)
            {
                bdc.DownloadCompleted += new EventHandler<DownloadCompletedEventArgs>(downloadCompleted);
                bdc.ZipFileRequested += new EventHandler<DownloadCompletedEventArgs>(bc_ZipFileRequested);
            }

            PivotItem pi = new PivotItem();
            pi.Header = header;
            pi.Content = c;
            this.Items.Add(pi);
        }

        /// <summary>
        /// Forwards only Source and Name, so any Path or Stream in the page's args is dropped.
        /// </summary>
        void bc_ZipFileRequested(object sender, DownloadCompletedEventArgs e)
        {
            OnZipFileRequested(e.Source, e.Name);
        }
    

        /// <summary>
        /// When Handled is set, the event goes no further and the stream is closed here, because no
        /// subscriber will receive it. Otherwise the values are copied into new event args rather
        /// than forwarding e itself.
        /// </summary>
        void downloadCompleted(object sender, DownloadCompletedEventArgs e)
        {
            if (!e.Handled)
            {
                OnDownloadCompleted(e.Source, e.Path, e.Name, e.Stream);
            }
            else
            {
                e.Stream.Close();
            }
        }
    }
}
