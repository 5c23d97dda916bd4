/*
 * Exercises the download page's Librivox search pivot and Web pivot against a Librivox-style book
 * folder and a small web site set up on the test server. The constructor writes three books, each
 * with a one-byte cover and part_N.mp3 files. It also writes pages of links to a feed, several
 * manifests, a non-book xml file and a zip, then opens the download page from the library. Helpers
 * type into named controls on the UI thread, wait for message boxes and read the browser's page
 * text. The tests check listed results, "Adding N files to queue." messages and the Book, BookFile
 * and Download rows. Two private parsing methods of LibrivoxBrowser are also called by reflection
 * on hand-written HTML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using PhoneStandIn;
using WelbeNex.WP7.Controls;
using WelbeNex.WP7.Downloads;
using WP7Audiobook.Controls;
using Xunit;

namespace WP7Audiobook.Tests
{
    [Collection("app")]
    public class LibrivoxWebTests
    {
        public LibrivoxWebTests(AppFixture app)
        {
            AppFixture.RemoveAll();
            // Folder names have the form "Title by Author". Searches show title and author apart,
            // and the file count becomes the "Number of Audio Files" detail.
            Book(app, "Emma by Jane Austen", 3);
            Book(app, "Persuasion by Jane Austen", 2);
            Book(app, "The Time Machine by Herbert Wells", 1);
            string web = Path.Combine(app.Server.Folder, "web");
            Directory.CreateDirectory(Path.Combine(web, "emma"));
            // The feed link is absolute, while the other links are relative to this page. The
            // tests tap each link by its text.
            File.WriteAllText(Path.Combine(web, "index.html"), "<html><body>\n"
                + "<a href=\"http://librivox.org/bookfeeds/the-time-machine-by-herbert-wells.xml\">Feed</a><br />\n"
                + "<a href=\"emma.xml\">Manifest</a><br />\n<a href=\"empty.xml\">Empty</a><br />\n<a href=\"half.xml\">Half</a><br />\n"
                + "<a href=\"other.xml\">Other</a><br />\n<a href=\"emma.zip\">Zip</a><br />\n<a href=\"two.html\">Page two</a>\n</body></html>");
            File.WriteAllText(Path.Combine(web, "two.html"), "<html><body><a href=\"index.html\">Index</a> <a href=\"emma.zip\">Zip</a></body></html>");
            // The title has a colon; the cover path asserted later is "/Emma  A Novel/cover.jpg",
            // with two spaces where the colon and space were.
            File.WriteAllText(Path.Combine(web, "emma.xml"), "<?xml version=\"1.0\"?><book><Title>Emma: A Novel</Title><Author>Jane Austen</Author>"
                + "<CoverImage><Source>emma/cover.jpg</Source></CoverImage><Files><File><Name>one</Name><Source>emma/one.mp3</Source><Size>4</Size></File>"
                + "<File><Name>two</Name><Source>emma/two.mp3</Source><Size>4</Size></File></Files></book>");
            // Each of these four targets is refused with its own message in
            // WebPivotRefusesManifestsWithoutFilesOrSizesOtherXmlAndZip.
            File.WriteAllText(Path.Combine(web, "empty.xml"), "<book><Title>Empty</Title><Files></Files></book>");
            File.WriteAllText(Path.Combine(web, "half.xml"), "<book><Title>Half</Title><Files><File><Source>emma/one.mp3</Source><Size>0</Size></File></Files></book>");
            File.WriteAllText(Path.Combine(web, "other.xml"), "<catalog><entry>Emma</entry></catalog>");
            File.WriteAllText(Path.Combine(web, "emma.zip"), "zip");
            AppFixture.Library();
            // The first application-bar button on the library page opens the download page.
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "DownloadPage"));
        }

        static void Book(AppFixture app, string name, int files)
        {
            string folder = Path.Combine(app.Server.Folder, "librivox", name);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "cover.jpg"), new byte[] { 1 });
            // Part i is 100 * i bytes long, for example part_3.mp3 is 300 bytes.
            for (int i = 1; i <= files; i++)
                File.WriteAllBytes(Path.Combine(folder, "part_" + i + ".mp3"), new byte[100 * i]);
        }

        /// <summary>What the message boxes said after the action, once one has shown.</summary>
        static string[] Says(Action action)
        {
            // Only messages shown after the action are returned. Callers using Single also check
            // that exactly one was shown by the time the wait ended.
            int before = PhoneHost.Messages.Count;
            action();
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.Count > before));
            return PhoneHost.Messages.Skip(before).ToArray();
        }

        static List<LibrivoxBook> Search(LibrivoxBrowser librivox, string title, string author, int expected)
        {
            User.Type(Dispatcher.UIThread.Invoke(() => (TextBox)librivox.FindName("tbTitle")), title);
            User.Type(Dispatcher.UIThread.Invoke(() => (TextBox)librivox.FindName("tbAuthor")), author);
            User.Click(Dispatcher.UIThread.Invoke(() => librivox.FindName("btnSearch")));
            // The wait's result is not checked; with an expected count of 0 it can end at once,
            // before anything is listed.
            PhoneHost.WaitUntil(() => User.Find<LibrivoxControl>(librivox).Count == expected);
            // DataContext is read on the UI thread for each result control.
            return User.Find<LibrivoxControl>(librivox).Select(c => Dispatcher.UIThread.Invoke(() => (LibrivoxBook)c.DataContext)).ToList();
        }

        static void Go(BrowserDownload web, string url)
        {
            User.Type(Dispatcher.UIThread.Invoke(() => (TextBox)web.FindName("tbUri")), url);
            User.Click(Dispatcher.UIThread.Invoke(() => web.FindName("btnGo")));
        }

        static WebBrowser Browser(BrowserDownload web)
        {
            return Dispatcher.UIThread.Invoke(() => (WebBrowser)web.FindName("wbDownload"));
        }

        /// <summary>The Web pivot once its home page shows (with the text given).</summary>
        static BrowserDownload Home(string shows)
        {
            var web = User.Find<BrowserDownload>(PhoneHost.CurrentPage).Single();
            // Page text is taken with SaveToString and searched for the given text.
            Assert.True(PhoneHost.WaitUntil(() => Browser(web).SaveToString().Contains(shows)));
            return web;
        }

        static WebBrowser ServedPage(BrowserDownload web)
        {
            // The address has no scheme, and the Web pivot still loads it.
            Go(web, "books.test/web/index.html");
            Assert.True(PhoneHost.WaitUntil(() => Browser(web).SaveToString().Contains("Manifest")));
            return Browser(web);
        }

        [Fact]
        public void LibrivoxSearchByTitleAndAuthorListsBooksAndTappingOneQueuesItsFeed()
        {
            var librivox = User.Find<LibrivoxBrowser>(PhoneHost.CurrentPage).Single();
            var byTitle = Search(librivox, "time", "", 1);
            Assert.Equal("The Time Machine", byTitle[0].Title);
            Assert.Equal("Number of Audio Files: 1", byTitle[0].Details);
            // a search started while the one before is still fetching shows only its own books
            Dispatcher.UIThread.Invoke(() =>
            {
                User.Type((TextBox)librivox.FindName("tbTitle"), "");
                User.Type((TextBox)librivox.FindName("tbAuthor"), "austen");
                User.Click(librivox.FindName("btnSearch"));
                User.Type((TextBox)librivox.FindName("tbTitle"), "time");
                User.Type((TextBox)librivox.FindName("tbAuthor"), "");
                User.Click(librivox.FindName("btnSearch"));
            });
            Assert.True(PhoneHost.WaitUntil(() => User.Find<LibrivoxControl>(librivox).Count > 0));
            // Two seconds with no second result show that the earlier "austen" search never added
            // its books.
            Assert.False(PhoneHost.WaitUntil(() => User.Find<LibrivoxControl>(librivox).Count > 1, 2000));
            Assert.Equal("The Time Machine", Dispatcher.UIThread.Invoke(() => ((LibrivoxBook)User.Find<LibrivoxControl>(librivox)[0].DataContext).Title));
            var byAuthor = Search(librivox, "", "austen", 2);
            Assert.Equal(new[] { "Emma|Jane Austen|Number of Audio Files: 3", "Persuasion|Jane Austen|Number of Audio Files: 2" },
                byAuthor.Select(b => b.Title + "|" + b.Author + "|" + b.Details));

            // Tapping Persuasion shows one message; its BookFile rows are checked in the block
            // below.
            Assert.Equal(new[] { "Queued Files: Adding 3 files to queue." }, Says(() => User.Tap(User.Find<LibrivoxControl>(librivox)[1])));
            using (var db = new BookDataContext())
            {
                var book = db.Books.Single();
                Assert.Equal("Persuasion|Jane Austen|/Persuasion/cover.jpg", book.Title + "|" + book.Author + "|" + book.Cover);
                var files = db.BookFiles.Where(f => f.BookId == book.BookId).OrderBy(f => f.Index).ToList();
                Assert.Equal(new[] { "part_1.mp3", "part_2.mp3" }, files.Select(f => f.FileName));
                // a Download row per file (the background queue removes it once the file is in)
                var downloads = db.Downloads.ToList();
                // A file counts if it is already downloaded or still has a Download row with the
                // feed-based Uri and a destination in the book's folder.
                Assert.All(files, f => Assert.True(f.Downloaded || downloads.Any(d => d.BookFileId == f.BookFileId
                    && d.Uri == "http://librivox.org/persuasion-by-jane-austen/" + f.FileName && d.Destination == "/Persuasion/" + f.FileName)));
            }
        }

        [Fact]
        public void LibrivoxSearchWithoutConnectionSaysIssueConnecting()
        {
            var librivox = User.Find<LibrivoxBrowser>(PhoneHost.CurrentPage).Single();
            // Run before the connection is cut, so there is a result to tap.
            Search(librivox, "time", "", 1);
            // Starting and stopping a listener leaves a loopback port with nothing listening.
            // Setting the default web proxy to it makes requests through that proxy fail, and the
            // finally block puts the proxy back.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/");
            closed.Stop();
            try
            {
                // so does tapping a result whose feed cannot be fetched
                Assert.Contains("issue connecting to Librivox", Says(() => User.Tap(User.Find<LibrivoxControl>(librivox)[0])).Single());
                Assert.Contains("issue connecting to Librivox", Says(() => Search(librivox, "emma", "", 0)).Single());
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void LibrivoxListKeepsFirstListsAbsoluteLinksAndDetailsCountMp3At64Links()
        {
            var librivox = Dispatcher.UIThread.Invoke(() => new LibrivoxBrowser());
            var findBooks = typeof(LibrivoxBrowser).GetMethod("findBooks", BindingFlags.NonPublic | BindingFlags.Instance);
            // Only the first list with a class attribute is read, so the paragraph link and
            // "Second. List" are skipped. The relative link and the paging link are left out as
            // well. "Poems", which has no ". " split, gets the author "Unknown", and the quotes
            // around "Emma" are removed.
            var books = (List<LibrivoxBook>)findBooks.Invoke(librivox, new object[] { "<p><a href=\"http://l.test/x/\">Not. Listed</a></p><ol class=\"r\">"
                + "<li><a href=\"http://l.test/emma/\">Austen, Jane. \"Emma\"</a></li><li><a href=\"/rel/\">Rel. Ative</a></li>"
                + "<li><a href=\"http://l.test/search.php?page=2\">Next. Page</a></li><li><a href=\"http://l.test/poems/\">Poems</a></li></ol>"
                + "<ol><li><a href=\"http://l.test/second/\">Second. List</a></li></ol>" });
            Assert.Equal(new[] { "Austen, Jane|Emma|http://l.test/emma/", "Unknown|Poems|http://l.test/poems/" }, books.Select(b => b.Author + "|" + b.Title + "|" + b.Url));

            var findFeedAndImage = typeof(LibrivoxBrowser).GetMethod("findFeedAndImage", BindingFlags.NonPublic | BindingFlags.Instance);
            // Of the two feed links the second is taken. Only the two links with "mp3@64kbps" in
            // their text, in either case, go into Files_64K, and Details counts them.
            var args = new object[] { books[0], "<a href=\"http://l.test/old.xml\">RSS Feed</a>\n<a class=\"f\" href=\"http://l.test/emma.xml\">rss feed</a>\n"
                + "<a href=\"http://l.test/art.jpg\">Download Album Art</a>\n<a href=\"http://l.test/1.mp3\">MP3@64kbps</a>\n"
                + "<a href=\"http://l.test/1_128.mp3\">mp3@128kbps</a>\n<a href=\"http://l.test/2.mp3\">mp3@64kbps zip</a>\n" };
            findFeedAndImage.Invoke(librivox, args);
            // The book goes in through the argument array and is read back from it after the call.
            var book = (LibrivoxBook)args[0];
            Assert.Equal("http://l.test/emma.xml|http://l.test/art.jpg|Number of Audio Files: 2", book.RSSUrl + "|" + book.ImageUrl + "|" + book.Details);
            Assert.Equal(new[] { "http://l.test/1.mp3", "http://l.test/2.mp3" }, book.Files_64K);
        }

        [Fact]
        public void WebPivotQueuesTheBookOfALinkedFeedAndManifest()
        {
            var web = Home("Enter a url");
            // The "Snark as RSS" link appears only in debug mode, as the last test shows.
            Assert.DoesNotContain("Snark as RSS", Browser(web).SaveToString());
            // An address with a space is refused with an "Invalid URI" message.
            Assert.StartsWith("Invalid URI", Says(() => Go(web, "books test")).Single());
            var browser = ServedPage(web);
            Assert.Equal(new[] { "Queued Files: Adding 2 files to queue." }, Says(() => User.TapLink(browser, "Feed")));
            Assert.Equal(new[] { "Queued Files: Adding 3 files to queue." }, Says(() => User.TapLink(browser, "Manifest")));
            using (var db = new BookDataContext())
            {
                Assert.Equal(new[] { "Emma: A Novel|Jane Austen|/Emma  A Novel/cover.jpg", "The Time Machine|Herbert Wells|/The Time Machine/cover.jpg" },
                    db.Books.ToList().Select(b => b.Title + "|" + b.Author + "|" + b.Cover).OrderBy(s => s));
                // Three files: one from The Time Machine and two from the Emma manifest.
                Assert.Equal(3, db.BookFiles.Count());
            }
        }

        [Fact]
        public void WebPivotRefusesManifestsWithoutFilesOrSizesOtherXmlAndZip()
        {
            var browser = ServedPage(Home("Enter a url"));
            Assert.Equal(new[] { "No files found!" }, Says(() => User.TapLink(browser, "Empty")));
            Assert.StartsWith("This manifest file is incomplete.", Says(() => User.TapLink(browser, "Half")).Single());
            Assert.Equal(new[] { "The downloaded file was not a valid book file" }, Says(() => User.TapLink(browser, "Other")));
            Assert.Equal(new[] { "Zip downloads disabled" }, Says(() => User.TapLink(browser, "Zip")));
            using (var db = new BookDataContext())
                Assert.Empty(db.Books);
        }

        [Fact]
        public void DownloadPageComingBackShowsEachPivotPageOnce()
        {
            var pivot = AppFixture.Named<DownloadPivotControl>("dldPivot");
            Func<string[]> headers = () => Dispatcher.UIThread.Invoke(() => pivot.Items.Cast<PivotItem>().Select(i => (string)i.Header).ToArray());
            // Flush lets pending UI work finish before the pivot headers are read.
            PhoneHost.Flush();
            var shown = headers();
            Assert.Contains("Web", shown);
            Dispatcher.UIThread.Invoke(() => PhoneHost.CurrentPage.NavigationService.Navigate(new Uri("/Pages/About.xaml", UriKind.Relative)));
            Assert.True(PhoneHost.WaitUntil(() => AppFixture.PageName == "About"));
            User.BackKey();
            Assert.True(PhoneHost.WaitUntil(() => AppFixture.PageName == "DownloadPage"));
            PhoneHost.Flush();
            // Coming back from About must not add the pivot items again: same headers, one
            // Librivox browser, and the Web pivot still loads pages.
            Assert.Equal(shown, headers());
            Assert.Single(User.Find<LibrivoxBrowser>(PhoneHost.CurrentPage));
            ServedPage(Home("Enter a url"));
        }

        [Fact]
        public void DownloadPivotShowsTheHomePageItsHostSetBeforeItLoaded()
        {
            // HTML is set before the control is in the visual tree, and the browser must still
            // show it once the control has loaded.
            var pivot = Dispatcher.UIThread.Invoke(() => new DownloadPivotControl { HTML = "<html><body>Set by the host</body></html>" });
            var root = AppFixture.Named<Grid>("LayoutRoot");
            Dispatcher.UIThread.Invoke(() => root.Children.Add(pivot));
            try
            {
                var web = User.Find<BrowserDownload>(pivot).Single();
                Assert.True(PhoneHost.WaitUntil(() => Browser(web).SaveToString().Contains("Set by the host")));
            }
            finally
            {
                // Removing the control leaves the page's layout root as it was for later tests.
                Dispatcher.UIThread.Invoke(() => root.Children.Remove(pivot));
            }
        }

        [Fact]
        public void AboutDebugShowsDebugLinksAndQuickLinksWhoseBackSkipsDownloads()
        {
            try
            {
                // Visiting about:debug turns debug mode on and says so. The finally block turns it
                // off again, so other tests see the normal home page.
                Assert.Equal(new[] { "Debug Setting:True" }, Says(() => Go(Home("Enter a url"), "about:debug")));
                User.BackKey();
                User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
                Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "DownloadPage"));
                var web = Home("Snark as RSS");
                var browser = ServedPage(web);
                // In debug mode the quick-link picker shows, listing the links of the current page
                // together with a "Back" entry.
                var picker = Dispatcher.UIThread.Invoke(() => (ListPicker)web.FindName("lpQuickLinks"));
                Assert.Equal(System.Windows.Visibility.Visible, Dispatcher.UIThread.Invoke(() => picker.Visibility));
                Action<string> pick = text => User.Select(picker, Dispatcher.UIThread.Invoke(() => picker.Items.Cast<QuickLink>().Single(l => l.Display == text)));
                pick("Page two");
                Assert.True(PhoneHost.WaitUntil(() => browser.SaveToString().Contains("Index")));
                // Picking the zip link is refused and leaves the browser on page two, so "Back"
                // then returns to index.html.
                Assert.Equal(new[] { "Zip downloads disabled" }, Says(() => pick("Zip")));
                pick("Back");
                Assert.True(PhoneHost.WaitUntil(() => browser.Source != null && browser.Source.AbsolutePath == "/web/index.html"));
            }
            finally
            {
                DownloadSettings.Current.DebugMode = false;
            }
        }
    }
}
