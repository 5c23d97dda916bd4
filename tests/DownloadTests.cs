using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using AudiobookHelper.BookSchema;
using Microsoft.Phone.BackgroundTransfer;
using PhoneStandIn;
using Servers;
using WelbeNex.WP7.Downloads;
using WP7Audiobook.Controls;
using WP7Audiobook.Pages;
using Xunit;

namespace WP7Audiobook.Tests
{
    /// <summary>Background transfers of queued books (job 12) and the download manager's items (job 13).</summary>
    [Collection("app")]
    public class DownloadTests : IDisposable
    {
        readonly AppFixture app;

        /// <summary>
        /// Each test starts from an empty store with the Library page open.
        /// </summary>
        public DownloadTests(AppFixture app)
        {
            this.app = app;
            AppFixture.RemoveAll();
            AppFixture.Library();
        }

        /// <summary>
        /// Undoes the switches a test may have flipped and releases any stalled reply so the server
        /// can finish. It then stops and aborts the manager on the UI thread and waits for every
        /// background request to drain before clearing storage, so later tests find no leftover
        /// transfer.
        /// </summary>
        public void Dispose()
        {
            Power.External = true;
            Server.Ranges = true;
            Server.Stall?.Go.TrySetResult(true);
            Server.Stall = null;
            Dispatcher.UIThread.Invoke(() =>
            {
                DownloadManager.Manager.Stop();
                DownloadManager.Manager.AbortCurrent();
                DownloadSettings.Instance.QueueItems.Clear();
            });
            PhoneHost.WaitUntil(() => !BackgroundTransferService.Requests.Any());
            AppFixture.RemoveAll();
        }

        /// <summary>An mp3 as a tagger writes it: an ID3v2.3 tag holding the title (TIT2), then MPEG-1 layer III frames.</summary>
        static byte[] Mp3(string title, int frames = 4)
        {
            // The ID3 tag size is written as two 7-bit bytes. For "Sea" the frame holds 1 + 3 = 4
            // bytes, so the tag size is 14, written as 0 and 14. Each MPEG frame is 417 bytes with
            // its index in the fourth byte, so Mp3("Sea", 6000) is 10 + 10 + 4 + 6000 × 417 =
            // 2,502,024 bytes.
            var stream = new MemoryStream();
            byte[] text = Encoding.ASCII.GetBytes(title);
            int frameSize = 1 + text.Length;
            stream.Write(new byte[] { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, (byte)((10 + frameSize) >> 7), (byte)((10 + frameSize) & 0x7f) });
            stream.Write(Encoding.ASCII.GetBytes("TIT2"));
            stream.Write(new byte[] { 0, 0, (byte)(frameSize >> 8), (byte)frameSize, 0, 0, 0 });
            stream.Write(text);
            for (int i = 0; i < frames; i++)
            {
                var frame = new byte[417];
                frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = (byte)i;
                stream.Write(frame);
            }
            return stream.ToArray();
        }

        string Serve(string path, byte[] data)
        {
            string full = Path.Combine(app.Server.Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
            return "http://files.test/" + path;
        }

        /// <summary>
        /// Reads a file from the app's storage root, where downloads land.
        /// </summary>
        byte[] Stored(string path)
        {
            return File.ReadAllBytes(Path.Combine(app.Root, path));
        }

        static void OpenDownloadPage()
        {
            // The first application bar button of the current page, which on Library leads to the
            // download page.
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => AppFixture.PageName == "DownloadPage"));
        }

        /// <summary>Queues a book as the LibriVox pivot does (files of unknown size unless given).</summary>
        static void Queue(string title, params bookFilesFile[] files)
        {
            // Files without a Size keep the default, which the download rules treat as unknown.
            // The call runs on the UI thread and the test waits for the task it returns.
            var book = new book { Title = title, Author = "Reader", Files = files };
            Dispatcher.UIThread.Invoke(() => DownloadHelper.downloadBook(Dispatcher.UIThread, book, new Uri("http://files.test/feeds/" + title), null)).Wait();
        }

        static Download[] Rows()
        {
            // Reads the Download rows still held; a row disappears once its part has landed.
            using (var db = new BookDataContext())
                return db.Downloads.ToArray();
        }

        /// <summary>A book with one part still to download and its Download row, handed to the manager as a queue item the way NewDownloadQueue builds one.</summary>
        static DownloadQueueItem Part(string name, string file, string source)
        {
            // Each entity is submitted before the next is built because the next needs its
            // generated id (BookId, then BookFileId, then DownloadId). The queue item's Tag
            // carries that DownloadId.
            using (var db = new BookDataContext())
            {
                var book = new BookInfo { Name = name, Title = name, Author = "Reader", Source = "/feeds/" + name, LastPlayed = DateTime.Now };
                db.Books.InsertOnSubmit(book);
                db.SubmitChanges();
                var part = new BookFileInfo { BookId = book.BookId, FileName = file, Source = source, OriginalSource = source, Description = file, Index = 1 };
                db.BookFiles.InsertOnSubmit(part);
                db.SubmitChanges();
                var row = new Download { BookId = book.BookId, BookFileId = part.BookFileId, Uri = source, Destination = "/" + name + "/" + file, Status = DownloadStatus.InProgress };
                db.Downloads.InsertOnSubmit(row);
                db.SubmitChanges();
                var item = new DownloadQueueItem(source) { Destination = row.Destination, OriginalSource = "", Tag = row.DownloadId.ToString() };
                Dispatcher.UIThread.Invoke(() => DownloadSettings.Instance.QueueItems.Add(item));
                return item;
            }
        }

        static bool Landed(DownloadQueueItem item)
        {
            // An item that has landed is taken out of the settings queue, so its absence marks
            // completion.
            return !DownloadSettings.Instance.QueueItems.Contains(item);
        }

        static byte[] Copy(Stream stream)
        {
            // Copies the completed stream and closes it, so the downloader's file is not left
            // open.
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            stream.Close();
            return copy.ToArray();
        }

        static void StartManager()
        {
            // The manager is started on the UI thread, like every other change to the queue.
            Dispatcher.UIThread.Invoke(() => DownloadManager.Manager.Start());
        }

        [Fact]
        public void QueuedBookBecomesTransfersMovedIntoItsFolderWithTheirId3Titles()
        {
            byte[] one = Mp3("Chapter One"), two = Mp3("Chapter Two");
            OpenDownloadPage();
            // The Background Queue pivot item is captured once so its text can be polled while the
            // transfers run.
            var queue = Dispatcher.UIThread.Invoke(() => (DownloadQueue_Mango)((DownloadPage)PhoneHost.CurrentPage).dldPivot.PivotItemsAfterWeb["Background Queue"]);
            // Without external power the transfers are added but stay Waiting.
            Power.External = false;
            Queue("Moon", new bookFilesFile { Name = "moon01.mp3", Source = Serve("bg/Moon/moon01.mp3", one) },
                new bookFilesFile { Name = "moon02.mp3", Source = Serve("bg/Moon/moon02.mp3", two) });

            Assert.Equal("Queued Files: Adding 2 files to queue.", PhoneHost.Messages.Last());
            Assert.True(PhoneHost.WaitUntil(() => queue.tbInfo.Text == "Downloads: 2 Queued: 2"));
            Assert.All(BackgroundTransferService.Requests, r => Assert.Equal(TransferStatus.Waiting, r.TransferStatus));
            Power.External = true;
            // Once power returns, the transfers finish and the Download rows and requests all go
            // away.
            Assert.True(PhoneHost.WaitUntil(() => Rows().Length == 0 && !BackgroundTransferService.Requests.Any()));
            Assert.True(PhoneHost.WaitUntil(() => queue.tbInfo.Text == "Downloads: 0 Queued: 0"));

            Assert.Equal(one, Stored("Moon/moon01.mp3"));
            Assert.Equal(two, Stored("Moon/moon02.mp3"));
            // Files are moved out of shared/transfers rather than copied.
            Assert.Empty(Directory.GetFiles(Path.Combine(app.Root, "shared", "transfers")));
            using (var db = new BookDataContext())
            {
                var files = db.GetFilesForBook(db.Books.Single(b => b.Name == "Moon").BookId);
                // Each file's description is the TIT2 title read from the downloaded mp3, not the
                // name it was queued under.
                Assert.Equal(new[] { "Chapter One", "Chapter Two" }, files.Select(f => f.Description));
                Assert.All(files, f => Assert.True(f.Downloaded));
            }
        }

        [Fact]
        public void TransfersAddedWhileTheScreenIsBusyAreListedOnce()
        {
            OpenDownloadPage();
            var queue = Dispatcher.UIThread.Invoke(() => (DownloadQueue_Mango)((DownloadPage)PhoneHost.CurrentPage).dldPivot.PivotItemsAfterWeb["Background Queue"]);
            Power.External = false;
            // BeginInvoke queues a wait on the UI thread, so the screen cannot react to the
            // transfers until busy is set.
            var busy = new System.Threading.ManualResetEventSlim();
            Dispatcher.UIThread.BeginInvoke(() => busy.Wait());
            try
            {
                var book = new book { Title = "Busy", Author = "Reader", Files = new[] { new bookFilesFile { Name = "busy1.mp3", Source = Serve("bg/Busy/busy1.mp3", Mp3("Busy 1")) },
                    new bookFilesFile { Name = "busy2.mp3", Source = Serve("bg/Busy/busy2.mp3", Mp3("Busy 2")) } } };
                // downloadBook is called from the test thread here, because a blocking Invoke
                // would wait behind the blocked UI thread.
                DownloadHelper.downloadBook(Dispatcher.UIThread, book, new Uri("http://files.test/feeds/Busy"), null).Wait();
                // both transfers are added, and their rows saved, before the screen can list the first
                Assert.True(System.Threading.SpinWait.SpinUntil(() => Rows().All(r => r.Status == DownloadStatus.InProgress) && BackgroundTransferService.Requests.Count() == 2, 10000));
                // Gives any extra notices of the same transfers time to queue up behind the
                // blocked UI thread before it is freed.
                System.Threading.Thread.Sleep(200);
            }
            finally
            {
                // Released in finally so that a failed assert never leaves the UI thread blocked
                // for the tests that follow.
                busy.Set();
            }
            Assert.True(PhoneHost.WaitUntil(() => queue.tbInfo.Text == "Downloads: 2 Queued: 2"));
            // Two transfers must give exactly two rows, not a row per notice.
            Assert.Equal(2, Dispatcher.UIThread.Invoke(() => queue.TransferListBox.Items.Count));
        }

        [Fact]
        public void QueuePivotLeftBehindNoLongerFollowsTheQueue()
        {
            OpenDownloadPage();
            var left = Dispatcher.UIThread.Invoke(() => (DownloadQueue_Mango)((DownloadPage)PhoneHost.CurrentPage).dldPivot.PivotItemsAfterWeb["Background Queue"]);
            // The pivot is shown and up to date before the page is left.
            Assert.True(PhoneHost.WaitUntil(() => left.tbInfo.Text == "Downloads: 0 Queued: 0"));
            // Opening Library again navigates away from the download page, leaving the captured
            // pivot behind.
            AppFixture.Library();
            Power.External = false;
            Queue("Left", new bookFilesFile { Name = "left.mp3", Source = Serve("bg/Left/left.mp3", Mp3("Left")) });

            Assert.True(PhoneHost.WaitUntil(() => Rows().Single().Status == DownloadStatus.InProgress && BackgroundTransferService.Requests.Count() == 1));
            // The transfer below exists, but the pivot that was left behind still shows the state
            // from before it.
            Assert.Equal("Downloads: 0 Queued: 0", left.tbInfo.Text);
            Assert.Equal(0, Dispatcher.UIThread.Invoke(() => left.TransferListBox.Items.Count));
        }

        [Fact]
        public void AtMostFiveTransfersAndOnlyFilesUnder100MBMayUseBattery()
        {
            Power.External = false;
            // Seven files: f1 is small (1200 bytes), f2 is 200 MB, and the rest have unknown size.
            var files = Enumerable.Range(1, 7).Select(i => new bookFilesFile { Name = "f" + i + ".mp3", Source = Serve("bg/Five/f" + i + ".mp3", Mp3("Five " + i)) }).ToArray();
            files[0].Size = 1200;
            files[1].Size = 200L * 1024 * 1024;
            Queue("Five", files);

            // the small file goes on battery and frees its slot; the others wait for power, five at a time
            Assert.True(PhoneHost.WaitUntil(() => Rows().Length == 6 && BackgroundTransferService.Requests.Count(r => r.TransferStatus == TransferStatus.Waiting) == 5
                && Rows().Count(r => r.Status == DownloadStatus.InProgress) == 5));
            Assert.Equal(5, BackgroundTransferService.Requests.Count());
            // All the waiting requests carry TransferPreferences.None, the setting under which
            // they wait for external power.
            Assert.All(BackgroundTransferService.Requests, r => Assert.Equal(TransferPreferences.None, r.TransferPreferences));
            Assert.Equal(new[] { DownloadStatus.InProgress, DownloadStatus.InProgress, DownloadStatus.InProgress, DownloadStatus.InProgress, DownloadStatus.InProgress, DownloadStatus.New }, Rows().Select(r => r.Status));
            Assert.True(File.Exists(Path.Combine(app.Root, "Five", "f1.mp3")));

            Power.External = true;
            Assert.True(PhoneHost.WaitUntil(() => Rows().Length == 0));
            // With power back, the sixth row also gets a transfer once a slot frees, and all seven
            // files land.
            Assert.Equal(7, Directory.GetFiles(Path.Combine(app.Root, "Five")).Length);
        }

        [Fact]
        public void FailedTransferIsDroppedAndItsRowKept()
        {
            // Nothing is served at this address, so the transfer fails.
            Queue("Lost", new bookFilesFile { Name = "lost.mp3", Source = "http://files.test/bg/Lost/lost.mp3", Size = 1200 });

            // The failed request is removed, but its row stays InProgress and the part is not
            // marked Downloaded.
            Assert.True(PhoneHost.WaitUntil(() => Rows().Single().Status == DownloadStatus.InProgress && !BackgroundTransferService.Requests.Any()));
            using (var db = new BookDataContext())
                Assert.False(db.BookFiles.Single().Downloaded);
            Assert.False(File.Exists(Path.Combine(app.Root, "Lost", "lost.mp3")));
        }

        [Fact]
        public void QueueItemLandsInRangeChunksAndTheBookPartIsMarkedDownloaded()
        {
            byte[] data = Mp3("Sea", 6000);
            BookPartDownloadedEventArgs part = null;
            // Records the last BookPartDownloaded event so the book and file it reports can be
            // checked.
            EventHandler<BookPartDownloadedEventArgs> seen = (s, e) => part = e;
            AppBase.Instance.BookPartDownloaded += seen;
            try
            {
                var item = Part("Sea", "sea1.mp3", Serve("fg/Sea/sea1.mp3", data));
                // An item waiting while the manager is stopped shows "Pending Download".
                Assert.Equal("Pending Download", item.Status);
                OpenDownloadPage();
                // On the download page the first application bar button toggles the manager; this
                // click starts it.
                User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
                Assert.True(DownloadManager.Manager.Active);

                Assert.True(PhoneHost.WaitUntil(() => Landed(item)));
                Assert.Equal(data, Stored("Sea/sea1.mp3"));
                // The third line of partialinfo.txt holds "3". This is consistent with the
                // 2,502,024-byte file spanning three chunks of one million bytes.
                Assert.Equal("3", File.ReadAllLines(Path.Combine(app.Root, "temp.download", "partialinfo.txt"))[2]);
                Assert.Equal("sea1.mp3", part.File.FileName);
                Assert.Equal("Sea", part.Book.Name);
                Assert.Empty(Rows());
                using (var db = new BookDataContext())
                {
                    Assert.True(db.BookFiles.Single().Downloaded);
                    // Landing the only part also marks the whole book as downloaded.
                    Assert.True(db.GetBook(part.Book.BookId).Downloaded);
                }

                // A second click stops the manager, so a part queued afterwards stays pending.
                User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
                Assert.False(DownloadManager.Manager.Active);
                var next = Part("Sky", "sky1.mp3", Serve("fg/Sky/sky1.mp3", Mp3("Sky")));
                Assert.Equal("Pending Download", next.Status);
            }
            finally
            {
                // Unsubscribed in finally so the shared AppBase does not keep this handler for
                // later tests.
                AppBase.Instance.BookPartDownloaded -= seen;
            }
        }

        [Fact]
        public void PartOfABookWhoseTitleHoldsASlashLands()
        {
            byte[] data = Mp3("Either");
            // The name "Either/Or" makes the destination "/Either/Or/eo1.mp3", so the part lands
            // in nested folders.
            var item = Part("Either/Or", "eo1.mp3", Serve("fg/EitherOr/eo1.mp3", data));
            Dispatcher.UIThread.Invoke(() => DownloadManager.Manager.Start());

            Assert.True(PhoneHost.WaitUntil(() => Landed(item)));
            Assert.Equal(data, Stored("Either/Or/eo1.mp3"));
            Assert.Empty(Rows());
        }

        [Fact]
        public void DeletingABookStopsItsRunningItem()
        {
            string full = Path.Combine(app.Server.Folder, "fg", "Dropped", "big.mp3");
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            using (var big = File.Create(full))
                big.SetLength(100 * 1000000);
            var item = Part("Dropped", "big.mp3", "http://files.test/fg/Dropped/big.mp3");
            byte[] data = Mp3("After");
            var next = Part("After", "after1.mp3", Serve("fg/After/after1.mp3", data));
            AppFixture.Library();
            // The book's button in Library is found by its bound BookInfo; holding it opens the
            // context menu with "delete".
            var button = User.Find<System.Windows.Controls.Button>(PhoneHost.CurrentPage, b => b.DataContext is BookInfo && ((BookInfo)b.DataContext).Name == "Dropped").Single();
            var delete = User.Hold(button).Items.OfType<Microsoft.Phone.Controls.MenuItem>().Single(m => (string)m.Header == "delete");
            string temp = Path.Combine(app.Root, "temp.download");
            Func<int> chunks = () => Directory.GetFiles(temp, "chunk.*").Length;
            Dispatcher.UIThread.Invoke(() => DownloadManager.Manager.Start());
            // chunk.000001.bin existing shows the download is under way before the delete.
            Assert.True(PhoneHost.WaitUntil(() => File.Exists(Path.Combine(temp, "chunk.000001.bin"))));

            // Deleting the book takes its running item out of the queue.
            User.Click(delete);
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.LastOrDefault() == "Removed!" && Landed(item)));
            // the part queued behind it then starts, clearing the chunks held, and lands
            Assert.True(PhoneHost.WaitUntil(() => Landed(next)));
            Assert.Equal(data, Stored("After/after1.mp3"));
            // a download still running would store a chunk every few milliseconds
            Assert.False(PhoneHost.WaitUntil(() => chunks() > 1, 500));
            // Opening Library reads every stored file, so it would fail if the aborted item had
            // left a partial file at its destination.
            AppFixture.Library(); // Help and options opens every stored file: the aborted item holds none
        }

        [Fact]
        public void ItemResumesAfterTheChunksItHolds()
        {
            byte[] data = Mp3("Held", 6000);
            string source = Serve("fg/Held/held1.mp3", data);
            string temp = Path.Combine(app.Root, "temp.download");
            Directory.CreateDirectory(temp);
            foreach (string file in Directory.GetFiles(temp))
                File.Delete(file);
            // what an aborted download leaves: its record and the first chunk (marked to tell it from the server's)
            File.WriteAllLines(Path.Combine(temp, "partialinfo.txt"), new[] { source, data.Length.ToString(), "3" });
            // The held chunk is filled with 0x55 so the result shows whether it was reused rather
            // than fetched again.
            byte[] held = Enumerable.Repeat((byte)0x55, 1000000).ToArray();
            File.WriteAllBytes(Path.Combine(temp, "chunk.000000.bin"), held);

            var item = Part("Held", "held1.mp3", source);
            Dispatcher.UIThread.Invoke(() => DownloadManager.Manager.Start());

            Assert.True(PhoneHost.WaitUntil(() => Landed(item)));
            // The first million bytes come from the held chunk and the rest from the server.
            Assert.Equal(held.Concat(data.Skip(held.Length)).ToArray(), Stored("Held/held1.mp3"));
        }

        [Fact]
        public void ServerIgnoringRangeGivesTheWholeFile()
        {
            // With Ranges off, the server answers every request with the whole file.
            Server.Ranges = false;
            byte[] data = Mp3("Whole", 6000);
            var item = Part("Whole", "whole1.mp3", Serve("fg/Whole/whole1.mp3", data));
            Dispatcher.UIThread.Invoke(() => DownloadManager.Manager.Start());

            Assert.True(PhoneHost.WaitUntil(() => Landed(item)));
            Assert.Equal(data, Stored("Whole/whole1.mp3"));

            // a part resumed after its first chunk, when the server now ignores Range, starts over
            string source = Serve("fg/Rest/rest1.mp3", data), temp = Path.Combine(app.Root, "temp.download");
            File.WriteAllLines(Path.Combine(temp, "partialinfo.txt"), new[] { source, data.Length.ToString(), "3" });
            File.WriteAllBytes(Path.Combine(temp, "chunk.000000.bin"), new byte[1000000]);
            var rest = Part("Rest", "rest1.mp3", source);
            Assert.True(PhoneHost.WaitUntil(() => Landed(rest)));
            // The held chunk is all zeros while the file starts with "ID3", so an exact match
            // shows the download started over.
            Assert.Equal(data, Stored("Rest/rest1.mp3"));
        }

        [Fact]
        public void ResumingDownloaderAsksFromTheLast1024BoundaryItHolds()
        {
            byte[] data = Mp3("Kept", 12);
            string source = Serve("fg/Kept/kept1.mp3", data);
            string temp = Path.Combine(app.Root, "temp.download");
            Directory.CreateDirectory(temp);
            byte[] held = Enumerable.Repeat((byte)0x55, 3000).ToArray();
            // FileDownloader_Resuming keeps its bytes in temp.queue.
            File.Delete(Path.Combine(app.Root, "temp.queue"));
            File.WriteAllBytes(Path.Combine(app.Root, "temp.queue"), held);
            // This downloader's record is binary: the total length as a long, then the source as a
            // string.
            using (var record = new BinaryWriter(File.Create(Path.Combine(temp, "partialinfo.txt"))))
            {
                record.Write((long)data.Length);
                record.Write(source);
            }

            byte[] landed = null;
            var downloader = new FileDownloader_Resuming(new DownloadQueueItem(source) { Destination = "/Kept/kept1.mp3" }, PhoneHost.CurrentPage);
            downloader.DownloadCompleted += (s, e) =>
            {
                var copy = new MemoryStream();
                e.Stream.CopyTo(copy);
                e.Stream.Close();
                landed = copy.ToArray();
            };
            downloader.startDownload();

            Assert.True(PhoneHost.WaitUntil(() => landed != null));
            // 3000 held bytes are cut back to the last multiple of 1024, which is 2048. The bytes
            // from 2048 on come from the server.
            Assert.Equal(held.Take(2048).Concat(data.Skip(2048)).ToArray(), landed);
        }

        [Fact]
        public void ResumingDownloaderDoesNotResumeAnotherItemsPart()
        {
            byte[] old = Mp3("Old", 12), data = Mp3("New", 12);
            string temp = Path.Combine(app.Root, "temp.queue");
            File.Delete(temp);
            var go = new TaskCompletionSource<bool>();
            // The waits below rely on at least 3000 bytes of old1.mp3 reaching temp.queue before
            // go releases the stalled reply.
            Server.Stall = ("old1.mp3", 3000, go);
            var aborted = new FileDownloader_Resuming(new DownloadQueueItem(Serve("fg/Old/old1.mp3", old)) { Destination = "/Old/old1.mp3" }, PhoneHost.CurrentPage);
            aborted.startDownload();
            Assert.True(PhoneHost.WaitUntil(() => File.Exists(temp) && new FileInfo(temp).Length >= 3000));
            aborted.Abort();
            go.SetResult(true);
            // Releasing the reply after the abort lets the item settle on "Stopped".
            Assert.True(PhoneHost.WaitUntil(() => aborted.Item.Status == "Stopped"));

            byte[] landed = null;
            var downloader = new FileDownloader_Resuming(new DownloadQueueItem(Serve("fg/New/new1.mp3", data)) { Destination = "/New/new1.mp3" }, PhoneHost.CurrentPage);
            downloader.DownloadCompleted += (s, e) => landed = Copy(e.Stream);
            downloader.startDownload();
            Assert.True(PhoneHost.WaitUntil(() => landed != null));
            // The 3000 bytes left by old1.mp3 are not used for new1.mp3, because the record is for
            // another source.
            Assert.Equal(data, landed);

            // nor is an empty record
            File.WriteAllBytes(Path.Combine(app.Root, "temp.download", "partialinfo.txt"), new byte[0]);
            landed = null;
            downloader.startDownload();
            Assert.True(PhoneHost.WaitUntil(() => landed != null));
            Assert.Equal(data, landed);
        }

        [Fact]
        public void AddressThatCannotBeFetchedFailsTheItem()
        {
            // An ftp address cannot be fetched, so both the manager and the resuming downloader
            // set Error on their item.
            var item = Part("Far", "far1.mp3", "ftp://files.test/fg/Far/far1.mp3");
            StartManager();
            var resuming = new FileDownloader_Resuming(new DownloadQueueItem(item.Source) { Destination = item.Destination }, PhoneHost.CurrentPage);
            resuming.startDownload();
            Assert.True(PhoneHost.WaitUntil(() => item.Error && resuming.Item.Error));
        }

        [Fact]
        public void SizeCheckOfALargeFileDownloadsIt()
        {
            byte[] data = Mp3("Size", 6000), landed = null;
            var downloader = new FileDownloader(new DownloadQueueItem(Serve("fg/Size/size1.mp3", data)) { Destination = "/Size/size1.mp3" }, PhoneHost.CurrentPage);
            downloader.DownloadCompleted += (s, e) => landed = Copy(e.Stream);
            // GetSize on a file this large goes on to download the whole file and raises
            // DownloadCompleted.
            downloader.GetSize();
            Assert.True(PhoneHost.WaitUntil(() => landed != null));
            Assert.Equal(data, landed);
        }

        [Fact]
        public void StalledReplyTimesOutInBothDownloaders()
        {
            string source = Serve("fg/Slow/slow1.mp3", Mp3("Slow", 100));
            var item = Part("Slow", "slow1.mp3", source);
            var resuming = new FileDownloader_Resuming(new DownloadQueueItem(source) { Destination = "/Slow/slow1.mp3" }, PhoneHost.CurrentPage);
            // The same stall is checked first through the manager and then through the resuming
            // downloader, each with its own item.
            foreach (var (queued, start) in new (DownloadQueueItem, Action)[] { (item, StartManager), (resuming.Item, resuming.startDownload) })
            {
                var go = new TaskCompletionSource<bool>();
                Server.Stall = ("slow1.mp3", 3000, go);
                // Only messages shown after this point count, so the second pass cannot pass on
                // the first pass's message.
                int shown = PhoneHost.Messages.Count;
                start();
                Assert.True(PhoneHost.WaitUntil(() => queued.Error && PhoneHost.Messages.Skip(shown).Contains("Timeout occured"), 15000));
                // Releasing the stalled reply after the timeout lets the item settle on "Stopped".
                go.SetResult(true);
                Assert.True(PhoneHost.WaitUntil(() => queued.Status == "Stopped"));
            }
        }

        [Fact]
        public void ReplyCutShortFailsTheItemAndTheNextOneLands()
        {
            var go = new TaskCompletionSource<bool>();
            Server.Stall = ("short1.mp3", 3000, go);
            var item = Part("Short", "short1.mp3", Serve("fg/Short/short1.mp3", Mp3("Short", 100)));
            byte[] data = Mp3("Later");
            var next = Part("Later", "later1.mp3", Serve("fg/Later/later1.mp3", data));
            StartManager();
            // Waits for a "Downloading: " status, so the stall happens partway through the reply.
            Assert.True(PhoneHost.WaitUntil(() => item.Status.StartsWith("Downloading: ")));
            // Setting go to false makes the server end the reply short.
            go.SetResult(false);

            Assert.True(PhoneHost.WaitUntil(() => Landed(next)));
            Assert.True(item.Error);
            // The failed item stays in the queue with Error set, while the one behind it still
            // lands.
            Assert.False(Landed(item));
            Assert.Equal(data, Stored("Later/later1.mp3"));
        }

        [Fact]
        public void ItemDeletedBeforeItsReplyFailsLetsTheNextOneLand()
        {
            var go = new TaskCompletionSource<bool>();
            // A byte count of 0 holds the reply before any data is sent.
            Server.Stall = ("cut1.mp3", 0, go);
            var item = Part("Cut", "cut1.mp3", Serve("fg/Cut/cut1.mp3", Mp3("Cut")));
            AppFixture.Library();
            var button = User.Find<System.Windows.Controls.Button>(PhoneHost.CurrentPage, b => b.DataContext is BookInfo && ((BookInfo)b.DataContext).Name == "Cut").Single();
            var delete = User.Hold(button).Items.OfType<Microsoft.Phone.Controls.MenuItem>().Single(m => (string)m.Header == "delete");
            StartManager();
            User.Click(delete);
            // The item is deleted while its reply is still held.
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.Messages.LastOrDefault() == "Removed!" && Landed(item)));

            byte[] data = Mp3("Then");
            var next = Part("Then", "then1.mp3", Serve("fg/Then/then1.mp3", data));
            // The deleted item's reply is released only after the next part is queued, and that
            // part must still land.
            go.SetResult(false);
            Assert.True(PhoneHost.WaitUntil(() => Landed(next)));
            Assert.Equal(data, Stored("Then/then1.mp3"));
        }

        [Fact]
        public void ResumedItemGoneFromTheServerFailsAndKeepsTheCopyAtItsDestination()
        {
            string source = "http://files.test/fg/Missing/missing1.mp3";
            string temp = Path.Combine(app.Root, "temp.download");
            Directory.CreateDirectory(temp);
            // The record says the item is partly held, but nothing is served at this address.
            File.WriteAllLines(Path.Combine(temp, "partialinfo.txt"), new[] { source, "2500000", "3" });
            Directory.CreateDirectory(Path.Combine(app.Root, "Missing"));
            File.WriteAllText(Path.Combine(app.Root, "Missing", "missing1.mp3"), "old copy");
            var item = Part("Missing", "missing1.mp3", source);
            StartManager();
            Assert.True(PhoneHost.WaitUntil(() => item.Error));
            // The failure leaves the older file at the destination as it was.
            Assert.Equal("old copy", File.ReadAllText(Path.Combine(app.Root, "Missing", "missing1.mp3")));

            DownloadCompletedEventArgs failed = null;
            var resuming = new FileDownloader_Resuming(new DownloadQueueItem(source) { Destination = item.Destination }, PhoneHost.CurrentPage);
            resuming.DownloadCompleted += (s, e) => failed = e;
            resuming.startDownload();
            Assert.True(PhoneHost.WaitUntil(() => failed != null));
            // The resuming downloader reports its failure as a completion with a null Stream.
            Assert.Null(failed.Stream);
            Assert.Equal("old copy", File.ReadAllText(Path.Combine(app.Root, "Missing", "missing1.mp3")));
        }
    }
}
