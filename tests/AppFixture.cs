/*
 * Builds the one app run shared by the "app" test collection. It sends all web traffic to the
 * local replacement server, then writes an older version's database and leftover files into a
 * fresh storage root. It also stores download settings the start is expected to restore. Finally
 * it starts the app through PhoneHost and records what that first start showed. The static helpers
 * read the UI on the dispatcher thread and write books straight into the database. Because every
 * test shares this storage and app, a test must undo the state it changes.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Phone.BackgroundTransfer;
using PhoneStandIn;
using Servers;
using WelbeNex.WP7.Downloads;
using Xunit;

namespace WP7Audiobook.Tests
{
    /// <summary>
    /// The app started once for the test run, as the phone starts it, on a storage folder that an
    /// earlier run of an older version left behind (the database, its book state, leftovers).
    /// </summary>
    public class AppFixture
    {
        public const string SavedUrl = "http://books.test/saved";
        /// <summary>
        /// The app's storage folder for the whole run; tests look under it for files the app kept,
        /// deleted or wrote.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("wp7-app-").FullName;
        public readonly string FirstPage;
        /// <summary>
        /// Whether the library showed its no-books text right after the first start, while no book
        /// rows existed.
        /// </summary>
        public readonly bool NoBooksShown;
        /// <summary>The replacement server, on a folder of its own, that every request of the run goes to.</summary>
        public readonly Server Server = Server.Start(Directory.CreateTempSubdirectory("wp7-served-").FullName);
        /// <summary>The settings row and the download rows of the older version's database as the start upgraded them.</summary>
        public readonly AppSettings_New UpgradedSettings;
        public readonly Download[] UpgradedDownloads;

        public AppFixture()
        {
            // Both the environment variable and the default WebRequest proxy are set before
            // anything else runs, so every request of the run, whatever its host, reaches the
            // local server.
            Environment.SetEnvironmentVariable("http_proxy", Server.Url.ToString());
            WebRequest.DefaultWebProxy = new WebProxy(Server.Url);
            // Set before the old database is written so that it, the leftover files and the app
            // all use this run's folder.
            Storage.Root = Root;
            using (var old = new Version15.OldBooks())
            {
                // Creates the schema from the Version15 mapping: one settings row with SkipLength
                // 5 and one download row. The test later expects these rows back through the newer
                // columns.
                old.CreateDatabase();
                old.Settings.InsertOnSubmit(new Version15.AppSettings_New { SkipLength = 5 });
                old.Downloads.InsertOnSubmit(new Version15.Download { Uri = "http://books.test/Old/part1.mp3", Destination = "Old/part1.mp3", BookId = 1, BookFileId = 1 });
                old.SubmitChanges();
            }
            // Leftovers of an earlier run. The test expects temp.bin, temp.queue1 and
            // Gone/part1.mp3 to be removed at start, while notes.txt and Kept/part1.mp3 survive.
            File.WriteAllText(Path.Combine(Root, "temp.bin"), "x");
            File.WriteAllText(Path.Combine(Root, "temp.queue1"), "x");
            File.WriteAllText(Path.Combine(Root, "notes.txt"), "x");
            Directory.CreateDirectory(Path.Combine(Root, "Gone"));
            // An empty delete.txt marks Gone as a folder to clear; Kept has no such marker.
            File.WriteAllText(Path.Combine(Root, "Gone", "delete.txt"), "");
            File.WriteAllText(Path.Combine(Root, "Gone", "part1.mp3"), "x");
            Directory.CreateDirectory(Path.Combine(Root, "Kept"));
            File.WriteAllText(Path.Combine(Root, "Kept", "part1.mp3"), "x");

            // Saved into DownloadSettingsXml below and then cleared in memory, so the test can
            // only find SavedUrl again if the start reads it back from the stored XML.
            DownloadSettings.Current.LastUrl = SavedUrl;
            var settings = BookDataContext.ActiveSettings;
            using (var db = new BookDataContext())
            {
                // Captured before the download rows are deleted, so the test can still check the
                // upgraded values.
                UpgradedSettings = db.Settings.Single();
                UpgradedDownloads = db.Downloads.ToArray();
                // The old queued download is removed so no test begins with a transfer it did not
                // ask for.
                db.Downloads.DeleteAllOnSubmit(UpgradedDownloads);
                db.SubmitChanges();
            }
            settings.DownloadSettingsXml = DownloadSettings.Current.GetXmlString();
            DownloadSettings.Current.LastUrl = null;
            // Stored paused so the queue does not start on its own, and stored as version 1.6 so
            // the start treats the storage as an older version's: the test expects UpgradeInfo
            // first and LastVersion 1.7 afterwards.
            settings.DownloadsPaused = true;
            settings.LastVersion = 1.6;
            BookDataContext.UpdateSettings();

            PhoneHost.Start(Root);
            // Gives the start up to 3000 ms to reach UpgradeInfo; the page name is read on the UI
            // thread either way.
            PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "UpgradeInfo", 3000);
            FirstPage = Dispatcher.UIThread.Invoke(() => PhoneHost.CurrentPage.GetType().Name);
            // Back from UpgradeInfo lands on the library, which has no books yet.
            User.BackKey();
            NoBooksShown = Named<UIElement>("tbNoFiles").Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Looks up a named element of the current page on the UI thread; gives null when no
        /// element has that name or it is not a T.
        /// </summary>
        public static T Named<T>(string name) where T : class
        {
            return Dispatcher.UIThread.Invoke(() => PhoneHost.CurrentPage.FindName(name) as T);
        }

        public static string PageName
        {
            get { return Dispatcher.UIThread.Invoke(() => PhoneHost.CurrentPage.GetType().Name); }
        }

        /// <summary>Back to the library, shown anew (as after returning to it).</summary>
        public static void Library()
        {
            // Backs out until there is no page left to go back to. Button 1 then opens
            // HelpAndOptions, and the final back reloads the library. On failure the assertion
            // message carries the page reached and every host message.
            while (Dispatcher.UIThread.Invoke(() => PhoneHost.CurrentPage.NavigationService.CanGoBack))
                User.BackKey();
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[1]);
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "HelpAndOptions"), PageName + " " + string.Join("|", PhoneHost.Messages));
            User.BackKey();
        }

        /// <summary>
        /// Writes a one-byte cover and one-byte part files into isolated storage, then the rows.
        /// The book is submitted first so its generated BookId exists for the file rows. With files
        /// = 2 it makes part0.mp3 and part1.mp3 with Index 0 and 1, all marked downloaded.
        /// </summary>
        public static BookInfo AddBook(string name, DateTime lastPlayed, int files = 1)
        {
            var store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication();
            store.CreateDirectory(name);
            using (var cover = store.CreateFile(name + "/cover.jpg"))
                cover.WriteByte(1);
            using (var db = new BookDataContext())
            {
                var book = new BookInfo { Name = name, Title = name + " title", Author = name + " author", Source = "http://books.test/" + name, Cover = name + "/cover.jpg", LastPlayed = lastPlayed };
                db.Books.InsertOnSubmit(book);
                db.SubmitChanges();
                for (int i = 0; i < files; i++)
                {
                    using (var part = store.CreateFile(name + "/part" + i + ".mp3"))
                        part.WriteByte(1);
                    db.BookFiles.InsertOnSubmit(new BookFileInfo { BookId = book.BookId, FileName = "part" + i + ".mp3", Source = "http://books.test/" + name + "/part" + i + ".mp3", OriginalSource = "http://books.test/" + name + "/part" + i + ".mp3", Description = "Part " + i, Index = i, Downloaded = true });
                }
                db.SubmitChanges();
                return book;
            }
        }

        /// <summary>
        /// Removes every book, once the download queue has taken what an earlier test queued (so it
        /// is not saving rows removed under it); a row the queue changed meanwhile is read again.
        /// </summary>
        public static void RemoveAll()
        {
            // Waits up to 5000 ms until no download is still New or the transfer service holds
            // five requests, whichever comes first.
            PhoneHost.WaitUntil(() =>
            {
                using (var db = new BookDataContext())
                    return !db.Downloads.Any(d => d.Status == DownloadStatus.New) || BackgroundTransferService.Requests.Count() >= 5;
            }, 5000);
            // Each attempt uses a new context, so rows changed by the queue are read afresh. An
            // InvalidOperationException is retried on attempts 0 to 4, and a sixth failure is
            // thrown to the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var db = new BookDataContext())
                    {
                        db.Downloads.DeleteAllOnSubmit(db.Downloads.ToList());
                        db.BookFiles.DeleteAllOnSubmit(db.BookFiles.ToList());
                        db.Books.DeleteAllOnSubmit(db.Books.ToList());
                        db.SubmitChanges();
                    }
                    return;
                }
                catch (InvalidOperationException) when (attempt < 5)
                {
                }
            }
        }
    }

    /// <summary>
    /// xUnit creates one AppFixture for all classes in the "app" collection and runs their tests
    /// one after another, which the shared app needs.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    namespace Version15
    {
        /// <summary>The database of version 1.5 (schema version 0): settings and downloads without the columns added since.</summary>
        class OldBooks : DataContext
        {
            /// <summary>
            /// Opens the same isostore:/Books.sdf file that BookDataContext uses later.
            /// </summary>
            public OldBooks() : base("Data Source=isostore:/Books.sdf") { }
            public Table<AppSettings_New> Settings;
            public Table<BookInfo> Books;
            public Table<BookFileInfo> BookFiles;
            public Table<Download> Downloads;
        }

        /// <summary>
        /// The settings columns as the older schema has them; columns added since are absent, so
        /// the upgrade must fill them.
        /// </summary>
        class AppSettings_New
        {
            [Column(IsDbGenerated = true, CanBeNull = false, IsPrimaryKey = true)] public int SettingsId { get; set; }
            [Column(IsPrimaryKey = true, CanBeNull = false)] public int LocalDownloadSettingsId { get; set; }
            [Column(CanBeNull = false)] public int SkipLength { get; set; }
            [Column(CanBeNull = false)] public int BookToPlay { get; set; }
            [Column(CanBeNull = false)] public bool DownloadsPaused { get; set; }
            [Column(CanBeNull = false)] public bool HideMediaControls { get; set; }
            [Column(CanBeNull = false)] public bool DisableExitPrompt { get; set; }
            [Column(CanBeNull = false)] public bool DebugIsTrial { get; set; }
            [Column(CanBeNull = false)] public bool DebugMode { get; set; }
            [Column(CanBeNull = false)] public bool ScreenLocked { get; set; }
            [Column] public string DownloadSettingsXml { get; set; }
        }

        /// <summary>
        /// The older download row has no Size column; the test expects 0 once upgraded.
        /// </summary>
        class Download
        {
            [Column(IsDbGenerated = true, CanBeNull = false, IsPrimaryKey = true)] public int DownloadId { get; set; }
            [Column(CanBeNull = false)] public string Uri { get; set; }
            [Column(CanBeNull = false)] public string Destination { get; set; }
            [Column(CanBeNull = false)] public DownloadStatus Status { get; set; }
            [Column(CanBeNull = false)] public int BookFileId { get; set; }
            [Column(CanBeNull = false)] public int BookId { get; set; }
        }
    }
}
