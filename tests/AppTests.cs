/*
 * UI-level tests that drive the shared app through PhoneHost and User, checking both what the
 * pages show and what the database and storage then hold. Each test starts with every book removed
 * and the library shown anew. Tests that change settings, close the app or switch trial mode
 * restore the setting or restart the app before they end. Later tests depend on this, because they
 * run against the same storage root and app instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PhoneStandIn;
using WelbeNex.WP7.Downloads;
using Xunit;

namespace WP7Audiobook.Tests
{
    [Collection("app")]
    public class AppTests
    {
        /// <summary>
        /// The shared fixture; used here for Root, SavedUrl and the values recorded at the first
        /// start.
        /// </summary>
        readonly AppFixture app;

        public AppTests(AppFixture app)
        {
            this.app = app;
            // Books are removed before the library is shown, so the list it loads is empty.
            AppFixture.RemoveAll();
            AppFixture.Library();
        }

        /// <summary>
        /// Each call opens a new context, so it sees rows as now committed rather than an entity
        /// cached earlier. It gives null once a book is deleted.
        /// </summary>
        static BookInfo Stored(int bookId)
        {
            using (var db = new BookDataContext())
                return db.GetBook(bookId);
        }

        static MenuItem MenuOf(BookInfo book, string header)
        {
            // Single fails the test unless exactly one button is bound to this book's id. Holding
            // the button opens its context menu, whose item is then matched by exact header text.
            var button = User.Find<Button>(PhoneHost.CurrentPage, b => b.DataContext is BookInfo && ((BookInfo)b.DataContext).BookId == book.BookId).Single();
            var menu = User.Hold(button);
            return Dispatcher.UIThread.Invoke(() => menu.Items.OfType<MenuItem>().Single(m => (string)m.Header == header));
        }

        [Fact]
        public void StartCleansUpRestoresSettingsAndLifecycleKeepsThem()
        {
            // Leftover checks made by the fixture: temporary files and a marked folder's contents
            // are gone, the rest is kept.
            Assert.False(File.Exists(Path.Combine(app.Root, "temp.bin")));
            Assert.False(File.Exists(Path.Combine(app.Root, "temp.queue1")));
            Assert.True(File.Exists(Path.Combine(app.Root, "notes.txt")));
            Assert.False(File.Exists(Path.Combine(app.Root, "Gone", "part1.mp3")));
            Assert.True(File.Exists(Path.Combine(app.Root, "Kept", "part1.mp3")));
            // Restored from the settings XML that the fixture stored before the start.
            Assert.Equal(AppFixture.SavedUrl, DownloadSettings.Current.LastUrl);
            Assert.False(DownloadManager.Manager.Active);
            Assert.NotEqual("0", AppBase.Instance.phoneId);
            // the older version's database: its settings and queued download read with the columns added since
            Assert.Equal(5, app.UpgradedSettings.SkipLength);
            // 7 and false come from the upgrade for columns the old row lacked; SkipLength 5 and
            // the destination come from the old row.
            Assert.Equal(7, app.UpgradedSettings.SkipBackDuration);
            Assert.False(app.UpgradedSettings.HideMediaPageTitle);
            Assert.Equal(("Old/part1.mp3", 0L), (app.UpgradedDownloads.Single().Destination, app.UpgradedDownloads.Single().Size));

            // Deactivating is expected to record the screen as locked, and activating to clear it
            // again, while staying on the library.
            PhoneHost.Deactivate();
            Assert.True(BookDataContext.ActiveSettings.ScreenLocked);
            PhoneHost.Activate();
            Assert.False(BookDataContext.ActiveSettings.ScreenLocked);
            Assert.Equal("MainPage", AppFixture.PageName);

            DownloadSettings.Current.LastUrl = "http://books.test/closing";
            // A track and a new URL are set just before closing, so the close must clear the track
            // and save the URL along with the paused flag.
            BackgroundAudioPlayer.Instance.Track = new AudioTrack(new Uri("Kept/part1.mp3", UriKind.Relative), "part1", null, null, null, null, EnabledPlayerControls.Pause);
            PhoneHost.Close();
            Assert.Null(BackgroundAudioPlayer.Instance.Track);
            using (var db = new BookDataContext())
            {
                var row = db.Settings.Single();
                Assert.True(row.DownloadsPaused);
                Assert.Contains("http://books.test/closing", row.DownloadSettingsXml);
            }
            // A non-trial start shows no AdControl and a trial start shows exactly one. The trial
            // start comes last, so later tests run in trial.
            PhoneHost.SetTrial(false);
            PhoneHost.Start(app.Root);
            Assert.Equal("MainPage", AppFixture.PageName);
            Assert.Empty(User.Find<AdControl>(PhoneHost.CurrentPage));
            PhoneHost.SetTrial(true);
            PhoneHost.Start(app.Root);
            Assert.Single(User.Find<AdControl>(PhoneHost.CurrentPage));
        }

        [Fact]
        public void WebErrorReachingTheAppIsShownAndHandled()
        {
            // stderr is captured to read what the host reports, and restored in finally so later
            // output is not lost if the wait fails.
            var errors = new StringWriter();
            var stderr = Console.Error;
            Console.SetError(errors);
            try
            {
                // Throws on the UI thread with a WebException inside. The message expected is the
                // inner exception's type and text, not the outer one's.
                Dispatcher.UIThread.BeginInvoke(() => throw new InvalidOperationException("Download failed", new System.Net.WebException("No network")));
                Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.LastOrDefault() == "WebException: No network"));
            }
            finally
            {
                Console.SetError(stderr);
            }
            // the host reports an exception the app left unhandled, which ends the app on the phone
            Assert.DoesNotContain("Unhandled exception", errors.ToString());
            Assert.Equal("MainPage", AppFixture.PageName);
        }

        [Fact]
        public void LibraryListsNewestPlayedFirstWithUpgradeInfoOnceAndAdsInTrial()
        {
            // FirstPage and NoBooksShown were recorded by the fixture at the first start; 1.7
            // replaced the stored 1.6.
            Assert.Equal("UpgradeInfo", app.FirstPage);
            Assert.True(app.NoBooksShown);
            Assert.Equal(1.7, BookDataContext.ActiveSettings.LastVersion);

            // Played two days and one day ago. The library, shown anew because AddBook bypasses
            // the UI, must list Newer before Older.
            AppFixture.AddBook("Older", DateTime.Now.AddDays(-2));
            AppFixture.AddBook("Newer", DateTime.Now.AddDays(-1));
            AppFixture.Library();

            var list = AppFixture.Named<ListBox>("MainListBox");
            Assert.Equal(new[] { "Newer", "Older" }, Dispatcher.UIThread.Invoke(() => list.Items.Cast<BookInfo>().Select(b => b.Name).ToArray()));
            Assert.Equal(Visibility.Collapsed, AppFixture.Named<UIElement>("tbNoFiles").Visibility);
            Assert.Equal("MainPage", AppFixture.PageName);
            Assert.Single(User.Find<AdControl>(PhoneHost.CurrentPage));
        }

        [Fact]
        public void OpeningABookStampsLastPlayedAndShowsItOnTheMediaPage()
        {
            // Played five days ago. Opening the book must move LastPlayed into the last minute and
            // set BookToPlay to its id.
            var book = AppFixture.AddBook("Opened", DateTime.Now.AddDays(-5));
            AppFixture.Library();
            var list = AppFixture.Named<ListBox>("MainListBox");
            User.Select(list, Dispatcher.UIThread.Invoke(() => list.Items.Cast<BookInfo>().Single()));

            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "MediaPage"));
            Assert.Equal(book.BookId.ToString(), Dispatcher.UIThread.Invoke(() => PhoneHost.CurrentPage.NavigationContext.QueryString["selectedItem"]));
            Assert.Equal("Opened title", AppFixture.Named<TextBlock>("tbTitle").Text);
            Assert.True(Stored(book.BookId).LastPlayed > DateTime.Now.AddMinutes(-1));
            Assert.Equal(book.BookId, BookDataContext.ActiveSettings.BookToPlay);
        }

        [Fact]
        public void EditInfoShowsAndSavesTitleAndAuthor()
        {
            var book = AppFixture.AddBook("Edited", DateTime.Now);
            AppFixture.Library();
            User.Click(MenuOf(book, "edit info"));

            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "EditInfo"));
            var title = AppFixture.Named<TextBox>("tbTitle");
            Assert.Equal("Edited title", title.Text);
            Assert.Equal("Edited author", AppFixture.Named<TextBox>("tbAuthor").Text);
            // The new title is expected in the database once back is pressed, with no other save
            // step.
            User.Type(title, "A new title");
            User.BackKey();

            Assert.Equal("A new title", Stored(book.BookId).Title);
        }

        [Fact]
        public void PinCopiesTheCoverAndMakesOneTile()
        {
            var book = AppFixture.AddBook("Pinned", DateTime.Now);
            AppFixture.Library();
            User.Click(MenuOf(book, "pin to start"));

            // The tile's target is the media page with the book id and autostart.
            string uri = "/pages/MediaPage.xaml?selectedItem=" + book.BookId + "&autostart=true";
            Assert.Contains(ShellTile.ActiveTiles, t => t.NavigationUri.OriginalString == uri);
            Assert.True(File.Exists(Path.Combine(app.Root, "shared", "ShellContent", "Pinned.jpg")));

            // Pinning again shows "Already linked" and leaves exactly one tile for that target.
            User.Click(MenuOf(book, "pin to start"));
            Assert.Equal("Already linked", PhoneHost.Messages.Last());
            Assert.Single(ShellTile.ActiveTiles, t => t.NavigationUri.OriginalString == uri);
        }

        [Fact]
        public void DeleteRemovesBookFilesDownloadsFolderAndTile()
        {
            // Two files plus an in-progress download, and a tile pinned first, so the delete has
            // rows, files and a tile to remove.
            var book = AppFixture.AddBook("Deleted", DateTime.Now, 2);
            using (var db = new BookDataContext())
            {
                db.Downloads.InsertOnSubmit(new Download { BookId = book.BookId, Uri = "http://books.test/Deleted/part9.mp3", Destination = "Deleted/part9.mp3", Status = DownloadStatus.InProgress });
                db.SubmitChanges();
            }
            AppFixture.Library();
            User.Click(MenuOf(book, "pin to start"));
            // The message count is taken before deleting, so the wait ends on a new message rather
            // than on the earlier pin message.
            int messages = PhoneHost.Messages.Count;
            User.Click(MenuOf(book, "delete"));

            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.Count > messages));
            Assert.Equal("Removed!", PhoneHost.Messages.Last());
            Assert.Null(Stored(book.BookId));
            using (var db = new BookDataContext())
            {
                Assert.Empty(db.BookFiles.Where(f => f.BookId == book.BookId));
                Assert.Empty(db.Downloads.Where(d => d.BookId == book.BookId));
            }
            Assert.False(File.Exists(Path.Combine(app.Root, "Deleted", "part0.mp3")));
            // The trailing "&" keeps a book id of 1 from matching a tile for id 12.
            Assert.DoesNotContain(ShellTile.ActiveTiles, t => t.NavigationUri.OriginalString.Contains("selectedItem=" + book.BookId + "&"));
            Assert.Equal(Visibility.Visible, AppFixture.Named<UIElement>("tbNoFiles").Visibility);
        }

        [Fact]
        public void BackKeyWithQueuedDownloadsAsksBeforeQuitting()
        {
            var book = AppFixture.AddBook("Queued", DateTime.Now);
            using (var db = new BookDataContext())
            {
                // An in-progress download is what triggers the exit question on back.
                db.Downloads.InsertOnSubmit(new Download { BookId = book.BookId, Uri = "http://books.test/Queued/part9.mp3", Destination = "Queued/part9.mp3", Status = DownloadStatus.InProgress });
                db.SubmitChanges();
            }
            // The next message box answers Cancel, so the app must ask and then stay open on the
            // library.
            PhoneHost.AnswerNext(MessageBoxResult.Cancel);
            User.BackKey();

            Assert.StartsWith("Confirm Exit: There are active downloads.", PhoneHost.Messages.Last());
            Assert.False(PhoneHost.IsClosed);
            Assert.Equal("MainPage", AppFixture.PageName);

            // With the prompt disabled, back closes the app without a message. The flag is reset
            // before the assertions so a failure cannot leave it set, and the app is restarted for
            // later tests.
            BookDataContext.ActiveSettings.DisableExitPrompt = true;
            int messages = PhoneHost.Messages.Count;
            User.BackKey();
            BookDataContext.ActiveSettings.DisableExitPrompt = false;
            Assert.Equal(messages, PhoneHost.Messages.Count);
            Assert.True(PhoneHost.IsClosed, AppFixture.PageName + string.Join("|", PhoneHost.Messages));
            PhoneHost.Start(app.Root);
        }

        [Fact]
        public void SettingsAreShownFromAndSavedToTheSettingsRow()
        {
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[1]);
            User.Tap(AppFixture.Named<Button>("btnSettings"));
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "SettingsPage"));
            var exitPrompt = AppFixture.Named<ToggleSwitch>("tsDisableExitConfirmation");
            Assert.Equal(BookDataContext.ActiveSettings.DisableExitPrompt, exitPrompt.IsChecked);

            // Picker item 2 and the "15" item are expected to save SkipLength 60 and
            // SkipBackDuration 15.
            User.Select(AppFixture.Named<ListPicker>("lpMarkers"), 2);
            User.Select(AppFixture.Named<ListPicker>("lpSkipBack"), "15");
            User.Check(exitPrompt, true);
            User.Check(AppFixture.Named<ToggleSwitch>("tsHideMediaPageTitle"), true);
            User.BackKey();

            using (var db = new BookDataContext())
            {
                var row = db.Settings.Single();
                Assert.Equal(60, row.SkipLength);
                Assert.Equal(15, row.SkipBackDuration);
                Assert.True(row.DisableExitPrompt);
                Assert.True(row.HideMediaPageTitle);
            }

            // a stored bookmark spacing that the picker does not list leaves it unselected: kept, and the rest saved
            BookDataContext.ActiveSettings.SkipLength = 90;
            User.Tap(AppFixture.Named<Button>("btnSettings"));
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "SettingsPage"));
            User.Check(AppFixture.Named<ToggleSwitch>("tsDisableExitConfirmation"), false);
            User.BackKey();
            using (var db = new BookDataContext())
                Assert.Equal("90 False", db.Settings.Single().SkipLength + " " + db.Settings.Single().DisableExitPrompt);
            // Resets the stored settings this test changed and saves them, since later tests read
            // the same row.
            BookDataContext.ActiveSettings.SkipLength = 0;
            BookDataContext.ActiveSettings.DisableExitPrompt = false;
            BookDataContext.UpdateSettings();
        }

        [Fact]
        public void HelpAndOptionsOpensPagesMailAndPurchaseInTrial()
        {
            // Button 1 of the library opens HelpAndOptions, whose purchase button is shown in
            // trial.
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[1]);
            Assert.Equal(Visibility.Visible, AppFixture.Named<Button>("btnPurchase").Visibility);
            foreach (var (button, page) in new[] { ("btnHelp", "Help"), ("btnAbout", "About") })
            {
                User.Tap(AppFixture.Named<Button>(button));
                Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == page));
                User.BackKey();
            }
            // Feedback and purchase each add one launched task, and the purchase task names
            // Marketplace.
            int tasks = PhoneHost.Tasks.Count;
            User.Tap(AppFixture.Named<Button>("btnFeedback"));
            User.Tap(AppFixture.Named<Button>("btnPurchase"));
            Assert.Equal(2, PhoneHost.Tasks.Count - tasks);
            Assert.Contains("Marketplace", PhoneHost.Tasks.Last());
        }

        [Fact]
        public void EveryPageAndControlOpens()
        {
            var book = AppFixture.AddBook("Opened", DateTime.Now);
            var parts = new[] { typeof(App).Assembly, typeof(WelbeNex.WP7.Helpers).Assembly };
            // Every type with an InitializeComponent method in the app and helper assemblies,
            // except App itself.
            foreach (var type in parts.SelectMany(a => a.GetTypes()).Where(t => t.GetMethod("InitializeComponent") != null && t != typeof(App)))
            {
                if (typeof(PhoneApplicationPage).IsAssignableFrom(type))
                {
                    string assembly = type.Assembly.GetName().Name;
                    // The page's namespace path under its assembly becomes its XAML path. For
                    // example, type A.pages.MediaPage in assembly A becomes
                    // /A;component/pages/MediaPage.xaml?selectedItem=12 for book 12.
                    string path = type.FullName.Replace(assembly + ".", "").Replace('.', '/');
                    var uri = new Uri("/" + assembly + ";component/" + path + ".xaml?selectedItem=" + book.BookId, UriKind.Relative);
                    Dispatcher.UIThread.Invoke(() => PhoneHost.CurrentPage.NavigationService.Navigate(uri));
                    Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType() == type), type.Name);
                }
                else
                    Assert.NotNull(Dispatcher.UIThread.Invoke(() => Activator.CreateInstance(type)));
            }
            // Any page or control that failed while opening would leave an Unhandled Exception
            // message in the host.
            Assert.DoesNotContain(PhoneHost.Messages, m => m.StartsWith("Unhandled Exception"));
        }
    }
}
