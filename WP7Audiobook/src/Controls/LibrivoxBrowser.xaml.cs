/*
 * Searches the Librivox catalog by title and author and fills the page with one control per book
 * found. The search results page is scraped for book links. Each book's details page is then
 * fetched in turn for its feed, album art and 64k file links. _books drives the page: adding a
 * book builds its control, and clearing the collection removes all of them. detailsToGet marks the
 * current search, so a details loop stops once a newer search replaces it. Tapping a book's
 * control downloads its feed and passes a book built from it to DownloadHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

using WelbeNex.WP7.Controls;
using WelbeNex.WP7.Downloads;
using AudiobookHelper.BookSchema;

namespace WP7Audiobook.Controls
{
    public partial class LibrivoxBrowser : BaseDownloadControl
    {
        LibrivoxBook bookToDownload;
        /// <summary>
        /// This is the single source for the controls in spMain; change it only through Add or
        /// Clear so the handler below stays in step.
        /// </summary>
        ObservableCollection<LibrivoxBook> _books = new ObservableCollection<LibrivoxBook>();
        Queue<LibrivoxBook> detailsToGet = new Queue<LibrivoxBook>();
       
        public LibrivoxBrowser()
        {
            InitializeComponent();
            this.DownloadCompleted += new EventHandler<DownloadCompletedEventArgs>(LibrivoxBrowser_DownloadCompleted);
            _books.CollectionChanged += new NotifyCollectionChangedEventHandler(_books_CollectionChanged);
        }

        /// <summary>
        /// Add builds a tappable control per new item. Reset, raised by Clear, removes only
        /// LibrivoxControl children, so other elements in spMain stay.
        /// </summary>
        void _books_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (LibrivoxBook newItem in e.NewItems)
                {
                    LibrivoxControl lc = new LibrivoxControl();
                    lc.DataContext = newItem;
                    lc.MouseLeftButtonUp += new MouseButtonEventHandler(lc_MouseLeftButtonUp);
                    spMain.Children.Add(lc);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                for (int i = 0; i < spMain.Children.Count; i++)
                {
                    UIElement child = spMain.Children[i];
                    if (child is LibrivoxControl)
                    {
                        spMain.Children.RemoveAt(i);
                        // RemoveAt shifts the later children down by one, so the same index must
                        // be checked again.
                        i--;
                    }
                }
            }
        }

        async void lc_MouseLeftButtonUp(object sender, MouseButtonEventArgs args)
        {
            LibrivoxControl lc = sender as LibrivoxControl;
            LibrivoxBook book = lc.DataContext as LibrivoxBook;
            try
            {
                // The search pass sets RSSUrl only when the details page has an "rss feed" link, so a
                // book without one reaches this call with a null feed address, reported below as a
                // failed fetch.
                DownloadCompletedEventArgs e = await startDownloadWithResult(book.RSSUrl, eta, book);

                StreamReader reader = new StreamReader(e.Stream);
                string rssContent = reader.ReadToEnd();
                // The stream is rewound so the second reader reads the whole feed again. A stream
                // that cannot seek throws here, and the catch below handles it.
                e.Stream.Position = 0L;
                StreamReader feedReader = new StreamReader(e.Stream);
                string content = feedReader.ReadToEnd();

                e.Stream.Close();
                e.Handled = true;
                // Title and author come from the scraped catalog name and replace the feed's own
                // values. The details-page cover is used only when one was found.
                var bookCopy = getBook(book);
                var fromRSS = DownloadHelper.populateBookFromRss(e.Source, content);

                if (bookCopy.CoverImage != null) { fromRSS.CoverImage = bookCopy.CoverImage; }
                fromRSS.Title = bookCopy.Title;
                fromRSS.Author = bookCopy.Author;
                // The feed's address is used as the download source.
                downloadBook(fromRSS, e.Source.ToString());
            }
            catch (Exception)
            {
                // Any failure, including a null feed address or a bad feed, ends up here with the
                // same network message.
                MessageBox.Show("There was an issue connecting to Librivox. Ensure you are connected to a wi-fi or cellular network.", "Web Error", MessageBoxButton.OK);
                eta.Visibility = Visibility.Collapsed;
            }
        }

        void LibrivoxBrowser_DownloadCompleted(object sender, DownloadCompletedEventArgs e)
        {
        }
 
        /// <summary>
        /// Builds the schema book from scraped data. Each file's Name is the text after its last
        /// '/', so ".../a/b.mp3" gives "b.mp3". With no '/', LastIndexOf returns -1 and the whole
        /// string is kept.
        /// </summary>
        book getBook(LibrivoxBook book)
        {
            // create the book from data
            AudiobookHelper.BookSchema.book bk = new AudiobookHelper.BookSchema.book();
            bk.Author = book.Author;
            bk.Title = book.Title;
            List<bookFilesFile> files = new List<bookFilesFile>();
            foreach (var file in book.Files_64K)
            {
                string fileName = file;
                int pos = fileName.LastIndexOf("/");
                fileName = fileName.Substring(pos + 1);
                files.Add(new bookFilesFile() { Name = fileName, Source = file });
            }
            bk.Files = files.ToArray();
            if (book.ImageUrl != null) { bk.CoverImage = new bookCoverImage() { Source = book.ImageUrl }; }
            return bk;
        }

        void downloadBook(book b, string source)
        {
            // The Uri constructor throws if the source is null or not an absolute address.
            DownloadHelper.downloadBook(this.Dispatcher, b, new Uri(source), null);
        }

        /// <summary>
        /// Scans every anchor on a details page and matches on the exact link text, ignoring case.
        /// If a link text repeats, the last URL wins. Files whose text starts with "mp3@64" are
        /// appended in page order. Because '.' does not match line breaks, an anchor split across
        /// lines is missed.
        /// </summary>
        void findFeedAndImage(ref LibrivoxBook book, string lines)
        {
            Regex regex = new Regex(@"<a.*?href=""(.*?)"".*?>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            MatchCollection Matches = regex.Matches(lines);
            System.Console.WriteLine("Lines:" + Matches.Count);
            foreach (Match match in Matches)
            {
                string url = match.Groups[1].Value;
                string anchorText = match.Groups[2].Value;
                if (string.Compare("rss feed",anchorText,StringComparison.OrdinalIgnoreCase) == 0)
                {
                    book.Details = url;
                    book.RSSUrl = url;
                }
                if (string.Compare("download album art", anchorText, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    book.ImageUrl = url;
                }
                if (anchorText.StartsWith("mp3@64", StringComparison.OrdinalIgnoreCase))
                {
                    System.Console.WriteLine("64K:" + url);
                    book.Files_64K.Add(url);
                }
            }
            // Details is overwritten last; only argument {1} appears, so 12 files give "Number of
            // Audio Files: 12".
            book.Details = String.Format("Number of Audio Files: {1}", book.ImageUrl, book.Files_64K.Count);
        }


        List<LibrivoxBook> findBooks(string lines)
        {
            List<LibrivoxBook> books = new List<LibrivoxBook>();

            // get the books section
            Regex regex = new Regex(@"<ol.*?>(.*?)</ol>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match listMatch = regex.Match(lines);
            string content = "";
            if (listMatch.Success) { content = listMatch.Groups[1].Value; }

            // get the list item elements
            regex = new Regex(@"<a href=""(?<url>.*?)"">(?<desc>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            MatchCollection Matches = regex.Matches(content);

            foreach (Match match in Matches)
            {
                string url = match.Groups["url"].Value;
                if (url.StartsWith("http://") && !url.Contains(".php"))
                    books.Add(new LibrivoxBook(match.Groups["desc"].Value, url));
            }

            return books;
        }

        private void lbBooks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a LibrivoxBook selection starts a download, using the book's catalog URL as the
            // source.
            if (e.AddedItems.Count > 0)
            {
                if (!(e.AddedItems[0] is LibrivoxBook))
                {
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show("Go Back!");
                    });
                    return;
                }
                var book = (e.AddedItems[0] as LibrivoxBook);
                var b = getBook(book);
                downloadBook(b, book.Url);
            }
        }

        async private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clear raises Reset, which removes the previous result controls.
            _books.Clear();
            // Each search gets a queue of its own, so books of an earlier or failed search are not
            // fetched for this one.
            var queue = detailsToGet = new Queue<LibrivoxBook>();
            btnSearch.Focus();
            // Both fields are URL-encoded so spaces and symbols survive in the query string.
            string title = System.Net.HttpUtility.UrlEncode(tbTitle.Text);
            string author = System.Net.HttpUtility.UrlEncode(tbAuthor.Text);
            string url = String.Format("http://librivox.org/newcatalog/search.php?title={0}&author={1}&status=complete&action=Search", title, author);

            try
            {
                DownloadCompletedEventArgs searchResult = await startDownloadWithResult(url, eta, null);
                
                StreamReader reader = new StreamReader(searchResult.Stream);
                string content = reader.ReadToEnd();
                List<LibrivoxBook> books = findBooks(content);
                
                // put all books in the queue of books to get the info on
               foreach (LibrivoxBook book in books)
                {
                    queue.Enqueue(book);
                }
                

                searchResult.Stream.Close();

                // Details are fetched one book at a time, and each book appears as soon as its
                // page is parsed. An exception stops the remaining books, but those already added
                // stay.
                while (queue.Count > 0)
                {
                    var book = queue.Dequeue();
                    DownloadCompletedEventArgs detailsResult = await startDownloadWithResult(book.Url, eta, null);
                    // A newer search has started meanwhile: its own list is shown, not this one's.
                    if (queue != detailsToGet) { break; }

                    StreamReader detailsReader = new StreamReader(detailsResult.Stream);
                    content = detailsReader.ReadToEnd();
                    findFeedAndImage(ref book, content);
                    _books.Add(book);

                    detailsResult.Stream.Close();
                    detailsResult.Handled = true;
                }
                eta.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was an issue connecting to Librivox. Ensure you are connected to a wi-fi or cellular network.", "Web Error", MessageBoxButton.OK);
            }

            // This also runs after the catch, so the progress indicator is hidden on failure too.
            eta.Visibility = Visibility.Collapsed;
        }

        private void tbTitle_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter, or platform key code 10 reported as Unknown, runs the search. The async
            // handler is started here without being awaited.
            if (e.Key == Key.Enter || (e.Key == Key.Unknown && e.PlatformKeyCode == 10))
            {
                btnSearch_Click(this, new RoutedEventArgs());
            }
        }
    }
}
