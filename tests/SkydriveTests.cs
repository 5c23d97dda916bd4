/*
 * Checks the SkyDrive browser in two ways. The first goes through the app's download pivot:
 * signing in, walking folders and tapping a book manifest to queue its files. The second calls
 * SkydriveClient directly to test folder listings and going up. Both list a local folder named by
 * the WP7_SKYDRIVE environment variable; the constructor points it at the fixture server's
 * skydrive folder, and the second test swaps in a temporary folder and clears the variable
 * afterwards. Shown turns the list into Type:Name strings, and Open taps an entry by its text and
 * waits for the listing that follows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using PhoneStandIn;
using SkydriveSDK;
using WelbeNex.WP7.Controls;
using Xunit;

namespace WP7Audiobook.Tests
{
    [Collection("app")]
    public class SkydriveTests
    {
        readonly string served;

        public SkydriveTests(AppFixture app)
        {
            served = Path.Combine(app.Server.Folder, "skydrive");
            // The variable is set before every test, so each test starts browsing the server's
            // folder again.
            Environment.SetEnvironmentVariable("WP7_SKYDRIVE", served);
        }

        static string[] Shown(ListBox list)
        {
            // The items are read on the UI thread and written as Type:Name, for example
            // "Folder:Books".
            return Dispatcher.UIThread.Invoke(() => list.Items.Cast<LiveFileObject>().Select(i => i.Type + ":" + i.Name).ToArray());
        }

        static void Open(ListBox list, string name, string then)
        {
            User.Tap(User.Find<TextBlock>(list, t => t.Text == name).First());
            // The failure message lists every entry shown, joined by "|".
            Assert.True(PhoneHost.WaitUntil(() => Shown(list).Contains(then)), string.Join("|", Shown(list)));
        }

        [Fact]
        public void SkydrivePivotSignsInBrowsesAndQueuesAPickedManifest()
        {
            string emma = Path.Combine(served, "Books", "Emma");
            Directory.CreateDirectory(emma);
            File.WriteAllBytes(Path.Combine(emma, "part1.mp3"), new byte[100]);
            File.WriteAllBytes(Path.Combine(emma, "clip.mp4"), new byte[10]);
            // The Emma folder holds an mp3, an mp4 and an XML manifest that names one 100-byte
            // file, part1.mp3.
            File.WriteAllText(Path.Combine(emma, "emma.xml"), "<book><Title>Emma</Title><Author>Jane Austen</Author><Files><File><Name>Part 1</Name><Source>part1.mp3</Source><Size>100</Size></File></Files></book>");
            AppFixture.RemoveAll();
            AppFixture.Library();
            var frame = Dispatcher.UIThread.Invoke(() => ((App)Application.Current).RootFrame);
            NavigatedEventHandler useSkydrive = (s, e) =>
            {
                // The handler runs on each navigation, and only a page holding dldPivot gets
                // UseSkydrive, so the download page opened by button 0 shows the SkyDrive browser.
                var pivot = frame.Content is FrameworkElement ? ((FrameworkElement)frame.Content).FindName("dldPivot") as DownloadPivotControl : null;
                if (pivot != null)
                    pivot.UseSkydrive = true;
            };
            // The handler is attached only around the click and removed right after it, so later
            // navigations are left alone.
            Dispatcher.UIThread.Invoke(() => frame.Navigated += useSkydrive);
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Dispatcher.UIThread.Invoke(() => frame.Navigated -= useSkydrive);

            var skydrive = User.Find<SkydriveControl>(PhoneHost.CurrentPage).Single();
            var list = (ListBox)Dispatcher.UIThread.Invoke(() => skydrive.FindName("lbItems"));
            User.Tap((UIElement)Dispatcher.UIThread.Invoke(() => skydrive.FindName("btnSignin")));
            Assert.True(PhoneHost.WaitUntil(() => Shown(list).Contains("Folder:Books")));
            Open(list, "Books", "Folder:Emma");
            Assert.Equal(new[] { "Parent:..", "Folder:Emma" }, Shown(list));
            Open(list, "Emma", "File:emma.xml");
            // Inside Emma only the parent entry and the manifest are listed; the mp3 and mp4
            // beside it are not shown.
            Assert.Equal(new[] { "Parent:..", "File:emma.xml" }, Shown(list));
            // The ".." entry goes back to Books, and Emma can then be opened again.
            Open(list, "..", "Folder:Emma");
            Open(list, "Emma", "File:emma.xml");

            // The message count is taken before the tap so that the wait only ends on a new
            // message.
            int messages = PhoneHost.Messages.Count;
            User.Tap(User.Find<TextBlock>(list, t => t.Text == "emma.xml").Single());
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.Count > messages));
            Assert.Equal("Queued Files: Adding 1 files to queue.", PhoneHost.Messages.Last());
            using (var db = new BookDataContext())
            {
                // The manifest adds one book with its author and one download row for its one
                // file, whose address is built from the Books/Emma path.
                Assert.Equal("Jane Austen", db.Books.Single().Author);
                Assert.Equal("http://storage.live.com/items/Books/Emma/part1.mp3", db.Downloads.Single().Uri);
            }
            // the queue takes the row (before the next test clears the rows)
            Assert.True(PhoneHost.WaitUntil(() => { using (var db = new BookDataContext()) return db.Downloads.Single().Status == DownloadStatus.InProgress; }));
        }

        [Fact]
        public async System.Threading.Tasks.Task ListsFoldersAndFilesWithTheirTypesAndGoesUp()
        {
            // A fresh temporary tree keeps this listing apart from the server's folder.
            string drive = Directory.CreateTempSubdirectory("skydrive-").FullName;
            Directory.CreateDirectory(Path.Combine(drive, "Books", "Inner"));
            File.WriteAllText(Path.Combine(drive, "Books", "book.xml"), "<book/>");
            Environment.SetEnvironmentVariable("WP7_SKYDRIVE", drive);
            try
            {
                var client = new SkydriveClient(null);
                // "me/skydrive" lists the root, which holds only the Books folder.
                var root = await client.GetFolder("me/skydrive");
                var books = Assert.Single(root);
                Assert.Equal(LiveObjectType.Folder, books.Type);
                Assert.True(books.IsFolder());

                var inside = await client.GetFolder(books.Id);
                // In this tree the listing starts with the ".." parent, then the subfolder, then
                // the file.
                Assert.Equal(new[] { "..", "Inner", "book.xml" }, inside.Select(i => i.Name));
                Assert.Equal(new[] { LiveObjectType.Parent, LiveObjectType.Folder, LiveObjectType.File }, inside.Select(i => i.Type));
                // IsFolder is true for the parent entry as well as for real folders.
                Assert.Equal(new[] { true, true, false }, inside.Select(i => i.IsFolder()));

                // a rejected id stays off the history: GoUp still goes to the parent
                Assert.IsType<ArgumentException>(Record.Exception(() => { client.GetFolder("file.skydrive!x"); }));
                // Going up from Books returns the root listing, whose one entry is Books.
                Assert.Equal("Books", Assert.Single(await client.GoUp()).Name);
                // With no history left, GoUp returns null instead of a task.
                Assert.Null(client.GoUp());
                // An unknown folder id fails inside the awaited task, with
                // InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetFolder("folder.skydrive!Gone"));
            }
            finally
            {
                // The variable is cleared even on failure; the constructor sets it again for the
                // next test.
                Environment.SetEnvironmentVariable("WP7_SKYDRIVE", null);
            }
        }
    }
}
