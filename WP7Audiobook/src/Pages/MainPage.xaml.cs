/*
 * Shows the audiobook library and routes the user from it to playback, editing, downloads and
 * settings. On each navigation to the page it rebuilds the bound Books collection from
 * BookDataContext, toggles the empty-list text, starts the download queue on a background task,
 * and shows UpgradeInfo if the stored LastVersion is missing or below 1.7. Context-menu handlers
 * remove a book, together with its rows, files, Start tile and tile image, or pin it as a Start
 * tile whose URI opens MediaPage. An ad control and a one-shot location lookup are set up only
 * when Helpers.AddAdControl returns a control.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;
using WP7Audiobook;
using System.ComponentModel;
using System.Windows.Navigation;
using System.Data.Linq;
using System.Collections.ObjectModel;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone.Shell;
using System.Device.Location;
using WelbeNex.WP7;
using WelbeNex.WP7.Downloads;
using System.Threading.Tasks;

namespace WP7Audiobook.Pages
{
    public partial class MainPage : PhoneApplicationPage
    {
        // Constructor
        public MainPage()
        {
            InitializeComponent();
            WelbeNex.WP7.Helpers.SetTransition(this);
            DataContext = this; 
            // Everything in the following block, including the GeoCoordinateWatcher, exists only
            // when an ad control is returned, so gcw stays null otherwise.
            _ads = Helpers.AddAdControl();
            if (_ads != null)
            {
                // The ad sits in grid row 2, and the -12 side margins widen it by 12 pixels on
                // each side.
                _ads.SetValue(Grid.RowProperty, 2);
                _ads.SetValue(MarginProperty, new Thickness(-12, 0, -12, 0));
                LayoutRoot.Children.Add(_ads);
                _ads.IsEngagedChanged += new EventHandler(_ads_IsEngagedChanged);
                _ads.Keywords = "book,audio,fiction,non-fiction";
                gcw = new GeoCoordinateWatcher();
                gcw.Start();
                gcw.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(gcw_PositionChanged);
            }
        }

        private AdControl _ads = null;
        /// <summary>
        /// Mirrors the ad's IsEngaged state so that BackKeyPress can skip the exit prompt while the
        /// user is interacting with an ad.
        /// </summary>
        private bool adShown = false;
        void _ads_IsEngagedChanged(object sender, EventArgs e)
        {
            adShown = _ads.IsEngaged;
        }
        GeoCoordinateWatcher gcw;
        void gcw_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            // The watcher stops on its first position report, so the ad receives one location and
            // the GPS does not keep running.
            gcw.Stop();
            _ads.Latitude = e.Position.Location.Latitude;
            _ads.Longitude = e.Position.Location.Longitude;
        }


        private void btnDownload_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/DownloadPage.xaml",UriKind.Relative));
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/HelpAndOptions.xaml",UriKind.Relative));
        }

        private void StartNewDownloadQueue()
        {
            // The queue is handed the page's Dispatcher before Start is called.
            WP7Audiobook.NewDownloadQueue.Dispatcher = this.Dispatcher;
            WP7Audiobook.NewDownloadQueue.Start();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            populateBooks();
            setNoFilesVisibility();
            Helpers.SetAdVisibility(_ads);
            // Awaiting here means the upgrade check runs only after StartNewDownloadQueue has
            // returned on the background task.
            await TaskEx.Run(() => StartNewDownloadQueue());
            // LastVersion is nullable. It is written as 1.7 before navigating, so a later visit to
            // this page no longer matches the condition.
            if (BookDataContext.ActiveSettings.LastVersion == null || BookDataContext.ActiveSettings.LastVersion < 1.7)
            {
                BookDataContext.ActiveSettings.LastVersion = 1.7;
                NavigationService.Navigate(new Uri("/Pages/UpgradeInfo.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Exposed for XAML binding; the constructor sets DataContext to the page itself.
        /// </summary>
        public ObservableCollection<BookInfo> Books { get { return _books; } }
        private ObservableCollection<BookInfo> _books = new ObservableCollection<BookInfo>();

        /// <summary>
        /// Reads MainListBox.Items.Count, so it must run after populateBooks has refreshed Books.
        /// </summary>
        private void setNoFilesVisibility()
        {
            if (MainListBox.Items.Count == 0)
            {
                tbNoFiles.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                tbNoFiles.Visibility = System.Windows.Visibility.Collapsed;
            }
        }



        private void MainListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedIndex back to -1 raises SelectionChanged again. This check makes
            // that second call do nothing and allows the same book to be tapped again.
            if (MainListBox.SelectedIndex != -1)
            {
                BookInfo Book = MainListBox.SelectedItem as BookInfo;
                // Tapping a row opens the book without autostart, while the play button passes
                // true.
                showMediaPage(Book, false);
                MainListBox.SelectedIndex = -1;
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var _book = menuItem.Tag as BookInfo;
            // The progress indicator stays visible while the removal runs off the UI thread.
            pi.IsVisible = true;
            await TaskEx.Run(() =>
            {
                // RemoveBook sits outside the try, so only the cleanup of the tile and the tile
                // image has its exceptions swallowed.
                RemoveBook(_book.Name);
                try
                {
                    // This URI must match the one PinToStart_Click builds, because the tile is
                    // found by comparing NavigationUri for equality.
                    var uri = new Uri(string.Format("/pages/MediaPage.xaml?selectedItem={0}&autostart=true", _book.BookId), UriKind.Relative);
                    foreach (var tile in ShellTile.ActiveTiles)
                    {
                        if (tile.NavigationUri == uri)
                        {
                            tile.Delete();
                            break;
                        }
                    }
                    var ShelledFile = string.Format("/shared/ShellContent/{0}.jpg", _book.Name);
                    {
                        var store = IsolatedStorageFile.GetUserStoreForApplication();
                        if (store.FileExists(ShelledFile))
                        {
                            store.DeleteFile(ShelledFile);
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            pi.IsVisible = false;
            // After the await, execution is back on the page's thread, so the list and the message
            // box can be updated safely.
            populateBooks();
            setNoFilesVisibility();
            MessageBox.Show("Removed!");
        }

        private void EditInfo_Click(object sender, RoutedEventArgs e)
        {
            //Book requested to edit its info
            MenuItem mi = sender as MenuItem;
            var _book = mi.Tag as BookInfo;
            NavigationService.Navigate(new Uri(string.Format("/pages/editinfo.xaml?selectedItem={0}", _book.BookId), UriKind.Relative));
            return;
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            BookInfo Book = (sender as Button).DataContext as BookInfo;
            showMediaPage(Book, true);
        }

        /// <summary>
        /// The book's LastPlayed is stamped first, so the next populateBooks, which sorts by
        /// LastPlayed in descending order, moves it to the top.
        /// </summary>
        private void showMediaPage(BookInfo Book, bool autostart)
        {
            MediaPage.FirstStartup = true;
            using (BookDataContext db = new BookDataContext())
            {
                var res = (from b in db.Books where b.BookId == Book.BookId select b).FirstOrDefault();
                if (res != null)
                {
                    res.LastPlayed = DateTime.Now;
                    db.SubmitChanges();
                }
            }
            MainListBox.ScrollIntoView(Book);
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!Book.Downloaded)
            {
                int i = 0;
                using (BookDataContext db = new BookDataContext())
                {
                    var Files = db.GetFilesForBook(Book.BookId);
                    foreach (var file in Files)
                    {
                        if (store.FileExists(System.IO.Path.Combine(Book.Name, file.FileName)))
                        {
                            i++;
                        }
                    }
                }
            }
            // Autostart reaches MediaPage through CurrentInstanceSettings; the query string always
            // carries autostart=false.
            CurrentInstanceSettings.Current.AutostartPlayback = autostart;
            string uri = string.Format("/pages/MediaPage.xaml?selectedItem={0}&autostart=false", Book.BookId);
            NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        /// <summary>
        /// Dims the button's content to half opacity while it is pressed, and ManipulationCompleted
        /// restores it. Both handlers expect the button's Content to be a Grid.
        /// </summary>
        private void btnPlay_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            var btn = sender as Button;
            var grid = btn.Content as Grid;
            grid.Opacity = 0.5;
        }

        private void btnPlay_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            var btn = sender as Button;
            var grid = btn.Content as Grid;
            grid.Opacity = 1.0;
        }

        /// <summary>
        /// Finds the first book whose Name matches, then deletes its queued downloads and aborts
        /// active ones, clears the directory named after the book, and removes its BookFiles rows
        /// and the book row.
        /// </summary>
        private void RemoveBook(string Name)
        {
            using (BookDataContext db = new BookDataContext())
            {
                BookInfo _book = null;
                foreach (var book in db.Books)
                {
                    if (book.Name == Name)
                    {
                        _book = book;
                        break;
                    }
                }
                if (_book != null)
                {
                    var dls = from d in db.Downloads where d.BookId == _book.BookId select d;
                    db.Downloads.DeleteAllOnSubmit(dls);
                }
                // Downloads for the book are aborted before its directory is cleared.
                DownloadManager.Manager.AbortBook(_book.Name);
                string targetPath = _book.Name;
                var fs = IsolatedStorageFile.GetUserStoreForApplication();
                Helpers.ClearDirectory(targetPath);
                var qry = (from bf in db.BookFiles where bf.BookId == _book.BookId select bf).ToList();
                db.BookFiles.DeleteAllOnSubmit(qry);
                db.Books.DeleteOnSubmit(_book);
                // A single SubmitChanges commits the download, file and book deletions together.
                db.SubmitChanges();
            }
        }

        /// <summary>
        /// The prompt appears only when no ad is engaged, the setting does not disable it, and the
        /// Downloads table has at least one row. Choosing Cancel cancels the back navigation and
        /// keeps the app open.
        /// </summary>
        private void PhoneApplicationPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            if (!adShown && !BookDataContext.ActiveSettings.DisableExitPrompt)
            {
                using (BookDataContext db = new BookDataContext())
                {
                    if (db.Downloads.Count() > 0)
                    {
                        var res = MessageBox.Show("There are active downloads. If you exit, they will stop until the next time the application is restarted. Do you wish to quit? You can disable this prompt under settings.", "Confirm Exit", MessageBoxButton.OKCancel);
                        e.Cancel = res == MessageBoxResult.Cancel;
                    }
                }
            }
        }

        private void PinToStart_Click(object sender, RoutedEventArgs e)
        {
            //Allow the ability to pin a book to start for quick play
            MenuItem mi = sender as MenuItem;
            var _book = mi.Tag as BookInfo;
            var uri = new Uri(string.Format("/pages/MediaPage.xaml?selectedItem={0}&autostart=true", _book.BookId), UriKind.Relative);

            // If a tile with the same URI already exists, the method reports it and returns
            // without creating a duplicate.
            foreach (var tile in ShellTile.ActiveTiles)
            {
                if (tile.NavigationUri == uri)
                {
                    MessageBox.Show("Already linked");
                    return;
                }
            }
            var ShelledFile = string.Format("/shared/ShellContent/{0}.jpg", _book.Name);
            {
                var store = IsolatedStorageFile.GetUserStoreForApplication();
                // The cover is copied into /shared/ShellContent because isolated-storage images
                // used for Start tiles must live in that folder. The copy overwrites any earlier
                // image for a book with the same name.
                store.CopyFile(_book.Cover, ShelledFile, true);
                var tileData = new StandardTileData
                {
                    BackgroundImage = new Uri("isostore:" + ShelledFile, UriKind.Absolute),
                    Title = _book.Title
                };
                var _uri = string.Format("/pages/MediaPage.xaml?selectedItem={0}&autostart=true", _book.BookId);
                ShellTile.Create(new Uri(_uri, UriKind.Relative), tileData);
            }
        }

        /// <summary>
        /// Clears the collection and refills it, most recently played first, with new BookInfo
        /// objects copied field by field. These copies stay usable after the data context is
        /// disposed at the end of the using block.
        /// </summary>
        private void populateBooks()
        {
            Books.Clear();
            using (BookDataContext src = new BookDataContext())
            {
                foreach (var _book in (from b in src.Books orderby b.LastPlayed descending select b))
                {
                    var _entry = new BookInfo()
                    {
                        Author = _book.Author,
                        BookId = _book.BookId,
                        Cover = _book.Cover,
                        CurrentFile = _book.CurrentFile,
                        Downloaded = _book.Downloaded,
                        LastPlayed = _book.LastPlayed,
                        Name = _book.Name,
                        Position = _book.Position,
                        Source = _book.Source,
                        Title = _book.Title,
                    };
                    Books.Add(_entry);
                }
            }
        }
    }
}
