/*
 * Exercises the app's Dropbox features through the Dropbox pivot and settings pages, and directly
 * through the BoxFiles and SharpBox client classes, against one account folder tree on the test
 * server. The constructor builds that folder tree on every run: a password file, a book folder
 * holding a manifest and two audio files, a folder whose name has parentheses, and two loose
 * files. It then clears any stored Dropbox credentials and returns the app to its library page, so
 * each test starts signed out. UI tests open the pivot, type credentials and pick entries by their
 * shown names, then check listings, message-box text, database rows and stored settings. BoxFiles
 * tests send every client event into one blocking queue and take the answers one call at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AppLimit.CloudComputing.SharpBox;
using BoxFiles;
using PhoneStandIn;
using WelbeNex.WP7.Controls;
using WelbeNex.WP7.Downloads;
using Xunit;

namespace WP7Audiobook.Tests
{
    /// <summary>
    /// Dropbox against the replacement server: the app's Dropbox pivot, credentials page and
    /// disconnect (job 10), BoxFiles.DropBoxClient (job 18) and MyDropBoxClient_SharpBox (job 19).
    /// </summary>
    [Collection("app")]
    public class DropboxTests
    {
        /// <summary>
        /// The sign-in tests expect these two values to succeed and any other password, such as
        /// "wrong", to be refused.
        /// </summary>
        const string Email = "reader@books.test", Password = "open sesame";
        /// <summary>
        /// Folder of the signed-in account under the server's dropbox folder; its password file
        /// sits beside it as the folder path plus ".password".
        /// </summary>
        readonly string account;

        public DropboxTests(AppFixture app)
        {
            // Some tests delete subfolders or the whole account folder, so the constructor builds
            // everything again before each test.
            account = Path.Combine(app.Server.Folder, "dropbox", Email);
            Directory.CreateDirectory(Path.Combine(account, "Jane Eyre"));
            Directory.CreateDirectory(Path.Combine(account, "Old (copy)"));
            File.WriteAllText(account + ".password", Password + "\n");
            // The first File has a Name and the second only a Source, so the pivot test expects
            // the descriptions "Part 1" and "part2.mp3".
            File.WriteAllText(Path.Combine(account, "Jane Eyre", "Jane Eyre.xml"), "<book><Title>Jane Eyre</Title><Author>Charlotte Bronte</Author><Files>"
                + "<File><Name>Part 1</Name><Source>part1.mp3</Source><Size>3000</Size></File><File><Source>part2.mp3</Source><Size>4000</Size></File></Files></book>");
            // The byte counts 3000 and 4000 match the Size elements in the manifest, and each file
            // is filled with a different byte so the download check can tell the two apart.
            File.WriteAllBytes(Path.Combine(account, "Jane Eyre", "part1.mp3"), Enumerable.Repeat((byte)1, 3000).ToArray());
            File.WriteAllBytes(Path.Combine(account, "Jane Eyre", "part2.mp3"), Enumerable.Repeat((byte)2, 4000).ToArray());
            // The listings asserted later show about.xml at the root but never notes.txt.
            File.WriteAllText(Path.Combine(account, "about.xml"), "<about/>");
            File.WriteAllText(Path.Combine(account, "notes.txt"), "notes");
            // With no user token, secret or UseDropbox flag, the pivot opens on its login panel.
            DownloadSettings.Current.DropBoxUserToken = DownloadSettings.Current.DropBoxUserSecret = null;
            DownloadSettings.Current.UseDropbox = false;
            // These run before each test, so no book or download from an earlier test is left
            // over, and each test starts on the library page that OpenDropboxPivot works from.
            AppFixture.RemoveAll();
            AppFixture.Library();
        }

        /// <summary>
        /// Waits for exactly one DropBoxControl on the current page, and fails the test if none
        /// appears before WaitUntil gives up.
        /// </summary>
        static DropBoxControl OpenDropboxPivot()
        {
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => User.Find<DropBoxControl>(PhoneHost.CurrentPage).Count == 1));
            return User.Find<DropBoxControl>(PhoneHost.CurrentPage).Single();
        }

        /// <summary>
        /// FindName must run on the UI thread. The "as T" cast gives null when the named element
        /// exists but has another type.
        /// </summary>
        static T In<T>(FrameworkElement control, string name) where T : class
        {
            return Dispatcher.UIThread.Invoke(() => control.FindName(name) as T);
        }

        /// <summary>
        /// Each list item's content is a StackPanel whose second child is the TextBlock holding the
        /// entry's name. The names come back in display order.
        /// </summary>
        static string[] Listed(DropBoxControl dbc)
        {
            return Dispatcher.UIThread.Invoke(() => In<ListBox>(dbc, "lbItems").Items.Cast<ListBoxItem>()
                .Select(i => ((TextBlock)((StackPanel)i.Content).Children[1]).Text).ToArray());
        }

        /// <summary>
        /// Selects by position in the list. A name that is not listed gives index -1, and that -1
        /// is passed on to User.Select unchanged.
        /// </summary>
        static void Pick(DropBoxControl dbc, string name)
        {
            var list = In<ListBox>(dbc, "lbItems");
            User.Select(list, Array.IndexOf(Listed(dbc), name));
        }

        /// <summary>
        /// The retrieve button's name is used exactly as the XAML spells it.
        /// </summary>
        static void SignIn(DropBoxControl dbc, string email, string password)
        {
            User.Type(In<TextBox>(dbc, "tbUsername"), email);
            User.Type(In<PasswordBox>(dbc, "tbPassword"), password);
            User.Tap(In<Button>(dbc, "btnRetreiveToken"));
        }

        /// <summary>
        /// Returns false if the listing never matches the names in exact order, so callers can
        /// print the listing in the assertion message.
        /// </summary>
        static bool Shows(DropBoxControl dbc, params string[] names)
        {
            return PhoneHost.WaitUntil(() => Listed(dbc).SequenceEqual(names));
        }

        /// <summary>What a download link gives, fetched through the proxy as a downloader would.</summary>
        static byte[] Fetch(string link)
        {
            // Only plain http links are accepted here, so that the request goes through
            // Network.Client the way the downloader's requests do.
            Assert.StartsWith("http://", link);
            return Network.Client.GetByteArrayAsync(link).GetAwaiter().GetResult();
        }

        [Fact]
        public async Task DropboxPivotSignsInBrowsesAndQueuesTheManifestsBookFromDropbox()
        {
            // Signs in, walks into the book folder and back out through "..", and then picks the
            // manifest so that its book is queued.
            var dbc = OpenDropboxPivot();
            Assert.Equal(Visibility.Visible, In<UIElement>(dbc, "pnlLogin").Visibility);
            SignIn(dbc, Email, Password);
            Assert.True(Shows(dbc, "Jane Eyre", "Old (copy)", "about.xml"), string.Join("|", Listed(dbc)));
            Assert.Equal(Visibility.Collapsed, In<UIElement>(dbc, "pnlLogin").Visibility);

            Pick(dbc, "Jane Eyre");
            // Inside a folder a ".." entry leads back up. The mp3 files are not listed, only the
            // xml manifest.
            Assert.True(Shows(dbc, "..", "Jane Eyre.xml"));
            Pick(dbc, "..");
            Assert.True(Shows(dbc, "Jane Eyre", "Old (copy)", "about.xml"));
            Pick(dbc, "Jane Eyre");
            Assert.True(Shows(dbc, "..", "Jane Eyre.xml"));

            var queued = new List<string>();
            // Rows are captured only at the first change to the Download table, because the
            // background queue later removes each row once its file has arrived. The lock guards
            // the list, since the event may be raised off the test thread.
            EventHandler<ChangedTableEventArgs> snapshot = (s, e) =>
            {
                using (var db = new BookDataContext())
                    lock (queued)
                        if (e.TableName == "Download" && queued.Count == 0)
                            queued.AddRange(db.Downloads.Select(d => d.Uri).OrderBy(u => u));
            };
            BookDataContext.TableChanged += snapshot;
            // Counting messages first means only the messages raised by this pick are searched.
            int before = PhoneHost.Messages.Count;
            Pick(dbc, "Jane Eyre.xml");
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.Skip(before).Any(m => m.Contains("Adding 2 files to queue."))), string.Join("|", PhoneHost.Messages));
            // Unhooking the handler keeps later database changes from touching this list.
            BookDataContext.TableChanged -= snapshot;

            using (var db = new BookDataContext())
            {
                int bookId = db.Books.Single(b => b.Title == "Jane Eyre").BookId;
                Assert.Equal(new[] { "Part 1", "part2.mp3" }, db.BookFiles.Where(f => f.BookId == bookId).OrderBy(f => f.Index).Select(f => f.Description));
            }
            Assert.Equal(new[] { "dropbox:///Jane Eyre/part1.mp3", "dropbox:///Jane Eyre/part2.mp3" }, queued);
            Assert.Equal(File.ReadAllBytes(Path.Combine(account, "Jane Eyre", "part2.mp3")), Fetch(await FileDownloader.getActualUriAsync(queued[1])));
        }

        [Fact]
        public void SignInNeedsBothFieldsRefusesAWrongPasswordAndPathsWithParentheses()
        {
            var dbc = OpenDropboxPivot();
            int messages = PhoneHost.Messages.Count;
            User.Type(In<TextBox>(dbc, "tbUsername"), Email);
            // With the password left empty, tapping the button does nothing: the status text stays
            // empty and no message is shown.
            User.Tap(In<Button>(dbc, "btnRetreiveToken"));
            Assert.Equal("", In<TextBlock>(dbc, "tbTokenStatus").Text);
            Assert.Equal(messages, PhoneHost.Messages.Count);

            // With a wrong password, the pivot shows a message that starts with that text, clears
            // the username box and stores no token.
            SignIn(dbc, Email, "wrong");
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.Count > messages));
            Assert.StartsWith("Can't retrieve token.\r\n", PhoneHost.Messages.Last());
            Assert.Equal("", In<TextBox>(dbc, "tbUsername").Text);
            Assert.Null(DownloadSettings.Current.DropBoxUserToken);

            SignIn(dbc, Email, Password);
            Assert.True(Shows(dbc, "Jane Eyre", "Old (copy)", "about.xml"));
            // A folder with parentheses in its name is refused with a message, and the listing
            // stays at the root.
            Pick(dbc, "Old (copy)");
            Assert.Equal("Cannot currently access Dropbox paths with Parentheses. Please rename and try again", PhoneHost.Messages.Last());
            Assert.Equal(new[] { "Jane Eyre", "Old (copy)", "about.xml" }, Listed(dbc));
        }

        [Fact]
        public void DropboxPivotWithSharpBoxChosenSignsInAndBrowsesThroughSharpBox()
        {
            // Switches the pivot to the SharpBox client, which keeps its own DropBoxToken apart
            // from the user token and secret. The finally block puts back the Dropboxy client and
            // clears the token, so later tests start with the default.
            DownloadSettings.Instance.WhichDropbox = DropboxClient.Sharpbox;
            DownloadSettings.Current.DropBoxToken = null;
            try
            {
                var dbc = OpenDropboxPivot();
                SignIn(dbc, Email, Password);
                Assert.True(Shows(dbc, "Jane Eyre", "Old (copy)", "about.xml"), string.Join("|", Listed(dbc)));
                // Signing in through SharpBox stores a DropBoxToken.
                Assert.NotNull(DownloadSettings.Current.DropBoxToken);
                Pick(dbc, "Jane Eyre");
                Assert.True(Shows(dbc, "..", "Jane Eyre.xml"));
                Pick(dbc, "..");
                Assert.True(Shows(dbc, "Jane Eyre", "Old (copy)", "about.xml"));

                // shown again with the token kept: the root is listed at once
                AppFixture.Library();
                // The pivot shown again with the token kept lists the root without a new sign-in.
                dbc = OpenDropboxPivot();
                Assert.True(Shows(dbc, "Jane Eyre", "Old (copy)", "about.xml"));

                // a folder removed on the server since it was listed cannot be listed, and that is said
                int messages = PhoneHost.Messages.Count;
                // The folder is deleted after it was listed, so picking it asks for a path that no
                // longer exists.
                Directory.Delete(Path.Combine(account, "Jane Eyre"), true);
                Pick(dbc, "Jane Eyre");
                Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.Count > messages));
                Assert.Equal("Can't retrieve Dropbox Info", PhoneHost.Messages.Last());

                // signing in without a connection says so and clears the status
                DownloadSettings.Current.DropBoxToken = null;
                AppFixture.Library();
                dbc = OpenDropboxPivot();
                // A listener on a free loopback port is started and then stopped, so nothing
                // accepts connections on that port. Setting http_proxy to it makes connections
                // through that proxy fail, and the finally block restores the old value.
                var closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                string proxy = Environment.GetEnvironmentVariable("http_proxy");
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/");
                closed.Stop();
                messages = PhoneHost.Messages.Count;
                try
                {
                    SignIn(dbc, Email, Password);
                    Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.Count > messages));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("http_proxy", proxy);
                }
                Assert.Equal("Can't retrieve token. Ensure you have a valid connection.", PhoneHost.Messages.Last());
                // A failed sign-in leaves the status text empty again.
                Assert.Equal("", In<TextBlock>(dbc, "tbTokenStatus").Text);

                // the account gone once the token is given: the listing after sign-in fails, and that is said
                dbc.TokenRetrieved += (s, e) => Directory.Delete(account, true);
                messages = PhoneHost.Messages.Count;
                SignIn(dbc, Email, Password);
                Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.Count > messages));
                Assert.Equal("Can't retrieve token. Ensure you have a valid connection.", PhoneHost.Messages.Last());
            }
            finally
            {
                DownloadSettings.Instance.WhichDropbox = DropboxClient.Dropboxy;
                DownloadSettings.Current.DropBoxToken = null;
            }
        }

        [Fact]
        public void CredentialsPageKeepsTheTokenAndSettingsDisconnectClearsIt()
        {
            // Opens settings from the second application-bar button and returns the cbDropbox
            // button. That button is disabled until Dropbox credentials exist.
            Func<Button> openSettings = () =>
            {
                User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[1]);
                User.Tap(AppFixture.Named<Button>("btnSettings"));
                Assert.True(PhoneHost.WaitUntil(() => AppFixture.PageName == "SettingsPage"));
                return AppFixture.Named<Button>("cbDropbox");
            };
            Assert.False(openSettings().IsEnabled);
            // Tapping the "cdc" control leads to the credentials page. Signing in there returns to
            // settings and sets UseDropbox.
            User.Tap(AppFixture.Named<SettingsControl>("cdc"));
            Assert.True(PhoneHost.WaitUntil(() => AppFixture.PageName == "DropBoxCredentials"));
            SignIn(User.Find<DropBoxControl>(PhoneHost.CurrentPage).Single(), Email, Password);
            Assert.True(PhoneHost.WaitUntil(() => AppFixture.PageName == "SettingsPage"));
            Assert.True(DownloadSettings.Current.UseDropbox);

            AppFixture.Library();
            // With the stored token, the pivot lists the root right away and keeps the login panel
            // collapsed.
            var dbc = OpenDropboxPivot();
            Assert.True(Shows(dbc, "Jane Eyre", "Old (copy)", "about.xml"));
            Assert.Equal(Visibility.Collapsed, In<UIElement>(dbc, "pnlLogin").Visibility);

            AppFixture.Library();
            var disconnect = openSettings();
            Assert.True(disconnect.IsEnabled);
            // The disconnect button clears the user token and the UseDropbox flag, and a message
            // says so.
            User.Tap(disconnect);
            Assert.Equal("Cleared Dropbox credentials. Please restart for this to take effect.", PhoneHost.Messages.Last());
            Assert.Null(DownloadSettings.Current.DropBoxUserToken);
            Assert.False(DownloadSettings.Current.UseDropbox);
        }

        /// <summary>A BoxFiles client whose every event answer lands in one queue, in order.</summary>
        static DropBoxClient BoxFilesClient(BlockingCollection<object> answers)
        {
            // Every handler adds to the same queue, so answers arrive in the order they are
            // raised. String events get a prefix so the tests can tell them apart, and object
            // events are queued as they are.
            var client = new DropBoxClient("test-app-key", "test-app-secret");
            client.DropBoxError += m => answers.Add("error: " + m);
            client.TokenReceived += () => answers.Add("token");
            client.AccountCreated += () => answers.Add("account created");
            client.FolderMetadata += answers.Add;
            client.FolderCreated += answers.Add;
            client.ItemCopied += answers.Add;
            client.ItemMoved += answers.Add;
            client.ItemDeleted += answers.Add;
            client.GotUrl += answers.Add;
            client.GotStream += answers.Add;
            client.FileDownloaded += f => answers.Add("downloaded " + f);
            client.FileUploaded += f => answers.Add("uploaded " + f);
            client.AccountInfo += answers.Add;
            client.FileThumbnail += answers.Add;
            return client;
        }

        /// <summary>
        /// Runs the call, then waits up to ten seconds for one answer and checks its type. Each
        /// call's answer must be taken before the next call, or it will be read as the next call's
        /// answer. An empty action collects the answer of a call that was already started.
        /// </summary>
        static T Answer<T>(BlockingCollection<object> answers, Action call)
        {
            call();
            object answer;
            Assert.True(answers.TryTake(out answer, 10000), "no answer");
            return Assert.IsType<T>(answer);
        }

        [Fact]
        public void BoxFilesClientCallsDoWhatTheySayOnTheServer()
        {
            var answers = new BlockingCollection<object>();
            var client = BoxFilesClient(answers);
            // Starts from no stored token. The test resets it again at its end so later tests also
            // start without one.
            client.ResetToken();
            // Folder of a second account, created by CreateAccount next to the main account's
            // folder.
            string own = Path.Combine(Path.GetDirectoryName(account), "ann@books.test");
            Assert.Equal("account created", Answer<string>(answers, () => client.CreateAccount("ann@books.test", "Ann", "Reader", "pw2")));
            Assert.Equal("token", Answer<string>(answers, () => client.getToken("ann@books.test", "pw2")));
            // A new client built with the same key and secret holds the same token, so a token
            // obtained once is kept for later clients.
            Assert.Equal(client.login.Token, new DropBoxClient("test-app-key", "test-app-secret").login.Token);

            // Folder paths come back with a leading slash even when the request had none.
            Assert.Equal("/Books", Answer<DropBoxItem>(answers, () => client.CreateFolder("Books")).Path);
            Assert.True(Directory.Exists(Path.Combine(own, "Books")));
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            store.CreateDirectory("up");
            using (var writer = new StreamWriter(store.CreateFile("up/a.txt")))
                writer.Write("chapter one");
            // putFile takes the file name, the isolated-storage folder it is read from, and the
            // server folder it is uploaded to.
            Assert.Equal("uploaded /Books/a.txt", Answer<string>(answers, () => client.putFile("a.txt", "up", "Books")));
            Assert.Equal("chapter one", File.ReadAllText(Path.Combine(own, "Books", "a.txt")));
            var listing = Answer<MetaData>(answers, () => client.getFolderFiles("Books"));
            Assert.True(listing.IsDir);
            Assert.Equal(new[] { "/Books/a.txt" }, listing.Contents.Select(c => c.Path));
            // 11 is the length of "chapter one".
            Assert.Equal(11, listing.Contents[0].Bytes);
            // getFolderMetaData gives the folder's metadata without its Contents, unlike
            // getFolderFiles.
            Assert.Null(Answer<MetaData>(answers, () => client.getFolderMetaData("Books")).Contents);

            // Copy and Move take source paths without a leading slash and targets with or without
            // one.
            Assert.Equal("/Books/b.txt", Answer<DropBoxItem>(answers, () => client.Copy("Books/a.txt", "/Books/b.txt")).Path);
            Assert.Equal("/c.txt", Answer<DropBoxItem>(answers, () => client.Move("Books/b.txt", "c.txt")).Path);
            Assert.False(File.Exists(Path.Combine(own, "Books", "b.txt")));
            store.CreateDirectory("down");
            // getFile takes the name, the server folder ("" for the root) and the isolated-storage
            // folder to write to.
            Assert.Equal("downloaded down/c.txt", Answer<string>(answers, () => client.getFile("c.txt", "", "down")));
            using (var reader = new StreamReader(store.OpenFile("down/c.txt", FileMode.Open)))
                Assert.Equal("chapter one", reader.ReadToEnd());
            // an upload and two downloads started before the first answer: each keeps its own path
            File.WriteAllText(Path.Combine(own, "Books", "b.txt"), "chapter two");
            // Three transfers are in flight before any answer is taken, so their arrival order is
            // unknown and the answers are sorted before comparing. The two empty actions only
            // collect answers from calls already started.
            client.putFile("a.txt", "up", "Books");
            client.getFile("b.txt", "Books", "up");
            Assert.Equal(new[] { "downloaded down/c.txt", "downloaded up/b.txt", "uploaded /Books/a.txt" },
                new[] { Answer<string>(answers, () => client.getFile("c.txt", "", "down")), Answer<string>(answers, () => { }), Answer<string>(answers, () => { }) }.OrderBy(a => a));
            // up/b.txt holds the server's "chapter two", so the download did not mix its path with
            // the upload's.
            using (var reader = new StreamReader(store.OpenFile("up/b.txt", FileMode.Open)))
                Assert.Equal("chapter two", reader.ReadToEnd());
            File.Delete(Path.Combine(own, "Books", "b.txt"));
            using (var reader = new StreamReader(store.OpenFile("down/c.txt", FileMode.Open)))
                Assert.Equal("chapter one", reader.ReadToEnd());
            Assert.Equal("/c.txt", Answer<DropBoxItem>(answers, () => client.Delete("c.txt")).Path);
            Assert.False(File.Exists(Path.Combine(own, "c.txt")));

            var info = Answer<AccountInfo>(answers, () => client.getAccountInfo());
            // Quota 11 is the size of Books/a.txt, the one file left after c.txt was deleted. The
            // display name joins the first and last names given to CreateAccount.
            Assert.Equal(("ann@books.test", "Ann Reader", 11L), (info.Email, info.DisplayName, info.QuotaInfo.Normal));
            // getLink answers with a UrlItem, while getStream answers with the http URL as a plain
            // string.
            Assert.Equal("chapter one"u8.ToArray(), Fetch(Answer<UrlItem>(answers, () => client.getLink("Books/a.txt")).Url));
            Assert.Equal("chapter one"u8.ToArray(), Fetch(Answer<string>(answers, () => client.getStream("/Books/a.txt"))));
            File.Copy(Path.Combine(own, "Books", "a.txt"), Path.Combine(own, "Books", "cover.jpg"));
            // The "image" is a copy of a text file, and only the arrival of a BitmapImage answer
            // is checked.
            Answer<BitmapImage>(answers, () => client.getFileThumbnail("Books/cover.jpg", FileSize.small, FileFormat.JPEG));
            client.ResetToken();
        }

        [Fact]
        public void BoxFilesFailuresComeThroughDropBoxError()
        {
            // each call on a client of its own but the two whose second error must still arrive
            var answers = new BlockingCollection<object>();
            // Each call builds a new client, all feeding one queue, so a client's earlier error
            // state cannot affect the next call.
            Func<DropBoxClient> client = () => BoxFilesClient(answers);
            client().ResetToken();
            Assert.Equal("error: Token not initialized!", Answer<string>(answers, () => client().getFolderFiles("")));
            Assert.Equal("error: Unauthorized", Answer<string>(answers, () => client().getToken(Email, "wrong")));
            // Creating an account for an email that is already registered reports an error
            // containing "already taken".
            Assert.Contains("already taken", Answer<string>(answers, () => client().CreateAccount(Email, "A", "B", "pw")));
            var forged = client();
            // A token the server never issued is refused as Unauthorized.
            forged.login = new UserLogin { Token = "not-issued", Secret = "x" };
            Assert.Equal("error: Unauthorized", Answer<string>(answers, () => forged.getAccountInfo()));
            // A good sign-in stores a token, so the next client built, signedIn, uses it.
            Answer<string>(answers, () => client().getToken(Email, Password));
            var signedIn = client();
            Assert.Equal("error: Not Found", Answer<string>(answers, () => signedIn.getFolderFiles("Nowhere")));
            // the client marks its error handled just after raising it
            var handled = typeof(DropBoxClient).GetField("gotError", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The test waits for gotError before calling putFile on the same client, and that
            // client's second failure must still arrive.
            Assert.True(PhoneHost.WaitUntil(() => (bool)handled.GetValue(signedIn)));
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            store.CreateDirectory("up");
            using (var writer = new StreamWriter(store.CreateFile("up/a.txt")))
                writer.Write("chapter one");
            Assert.Equal("error: Not Found", Answer<string>(answers, () => signedIn.putFile("a.txt", "up", "Nowhere")));
            // Creating a folder that already exists is reported as Forbidden.
            Assert.Equal("error: Forbidden", Answer<string>(answers, () => client().CreateFolder("Jane Eyre")));
            client().ResetToken();
        }

        [Fact]
        public async Task SharpBoxClientSignsInListsDownloadsGivesALinkAndUploads()
        {
            // 2,100,000 bytes counting 0 to 255 over and over, so any misplaced chunk shows in the
            // comparison.
            byte[] large = Enumerable.Range(0, 2100000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(account, "Jane Eyre", "large.mp3"), large);
            string temp = Path.Combine(Storage.Root, "temp.bin");
            File.Delete(temp);
            var client = MyDropBoxClient_SharpBox.Current;
            // A refused sign-in returns false and shows "Couldn't get a token".
            Assert.False(await client.getToken(Email, "wrong"));
            Assert.Equal("Couldn't get a token", PhoneHost.Messages.Last());
            Assert.True(await client.getToken(Email, Password));
            Assert.NotNull(DownloadSettings.Current.DropBoxToken);
            // login is awaited only after a token has been stored.
            await client.login();

            var folder = Assert.IsAssignableFrom<ICloudDirectoryEntry>(await client.GetMetadata("Jane Eyre"));
            // Entries come back in name order.
            Assert.Equal(new[] { "Jane Eyre.xml", "large.mp3", "part1.mp3", "part2.mp3" }, folder.Select(e => e.Name));
            Assert.Equal(File.ReadAllBytes(Path.Combine(account, "Jane Eyre", "part1.mp3")), await client.DownloadFile("Jane Eyre/part1.mp3"));
            // The small file is downloaded without writing temp.bin.
            Assert.False(File.Exists(temp));
            // The large file leaves temp.bin in isolated storage with the full length.
            Assert.Equal(large, await client.DownloadFile("Jane Eyre/large.mp3"));
            using (var copy = IsolatedStorageFile.GetUserStoreForApplication().OpenFile("temp.bin", FileMode.Open))
                Assert.Equal(large.Length, copy.Length);

            Assert.Equal(File.ReadAllBytes(Path.Combine(account, "Jane Eyre", "part2.mp3")), Fetch(await client.GetPathForDownloadAsync("Jane Eyre/part2.mp3")));
            // UploadFile returns true and the file appears in the server folder.
            Assert.True(client.UploadFile("Jane Eyre", "notes.txt", "my notes"u8.ToArray()));
            Assert.Equal("my notes", File.ReadAllText(Path.Combine(account, "Jane Eyre", "notes.txt")));
            // The constructor does not remove extra files, so these are deleted here to keep them
            // out of later tests' listings.
            File.Delete(Path.Combine(account, "Jane Eyre", "notes.txt"));
            File.Delete(Path.Combine(account, "Jane Eyre", "large.mp3"));
            File.Delete(temp);
        }
    }
}
