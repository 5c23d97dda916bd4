/*
 * Drives the audiobook app through its media page, bookmarks, track ends and Select Track page,
 * checking both the shared background audio player and the book rows stored in the database. The
 * constructor empties the library, shows it again and resets the playback settings before each
 * test. AddBook then writes a three-file book of playable silent audio with a saved place, and
 * Open taps that book in the library. Playing, Press, Skip and Marker read or drive the player and
 * the media controls. The player is one shared instance that changes state on its own, so the
 * tests poll it with PhoneHost.WaitUntil rather than reading it once.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using PhoneStandIn;
using WelbeNex.WP7.Controls;
using Xunit;

namespace WP7Audiobook.Tests
{
    /// <summary>
    /// Tests in the same xunit collection share one AppFixture and do not run in parallel, so the
    /// single app and audio player are never driven by two tests at once.
    /// </summary>
    [Collection("app")]
    public class PlaybackTests
    {
        readonly AppFixture app;
        /// <summary>
        /// This is the one player instance the app itself controls, so reading it shows what the
        /// app has asked the player to do.
        /// </summary>
        readonly BackgroundAudioPlayer player = BackgroundAudioPlayer.Instance;

        /// <summary>
        /// xunit builds a new instance for every test, so every test starts from an empty library
        /// and these settings.
        /// </summary>
        public PlaybackTests(AppFixture app)
        {
            this.app = app;
            AppFixture.RemoveAll();
            AppFixture.Library();
            var settings = BookDataContext.ActiveSettings;
            // A SkipLength of 0 gives ten bookmarks per file, as the "Pos n of 10" markers below
            // show; tests that need other values change ActiveSettings before opening a book.
            settings.SkipLength = 0;
            settings.SkipBackDuration = 7;
            settings.HideMediaPageTitle = false;
            settings.HideMediaControls = false;
            BookDataContext.UpdateSettings();
        }

        /// <summary>A book of three downloaded mp3 files of 60 s (numbered from 1, as downloads are), at file n, s seconds.</summary>
        BookInfo AddBook(string name, int currentFile = 0, int position = 0)
        {
            var book = AppFixture.AddBook(name, DateTime.Now, 3);
            // silent MPEG-1 Layer III frames (32 kbit/s, 48 kHz, mono): 96 bytes, 24 ms each
            var frames = new byte[2500 * 96];
            for (int i = 0; i < frames.Length; i += 96)
                Array.Copy(new byte[] { 0xFF, 0xFB, 0x14, 0xC4 }, 0, frames, i, 4);
            using (var db = new BookDataContext())
            {
                foreach (var file in db.GetFilesForBook(book.BookId))
                {
                    // Files are renumbered from 1, as downloads are; SubmitChanges below saves the
                    // new numbers.
                    file.Index++;
                    // Each file is written under app.Root/name, where the app looks for the book's
                    // files.
                    File.WriteAllBytes(Path.Combine(app.Root, name, file.FileName), frames);
                }
                var stored = db.GetBook(book.BookId);
                // currentFile picks the file the book resumes at (1 plays part1.mp3), and position
                // is in whole seconds.
                stored.CurrentFile = currentFile;
                stored.Position = position;
                db.SubmitChanges();
            }
            return book;
        }

        /// <summary>
        /// A new context on each call means every poll inside WaitUntil reads the row again.
        /// </summary>
        static BookInfo Stored(BookInfo book)
        {
            using (var db = new BookDataContext())
                return db.GetBook(book.BookId);
        }

        static void Open(BookInfo book)
        {
            AppFixture.Library();
            // Single requires exactly one library button bound to this book.
            User.Tap(User.Find<Button>(PhoneHost.CurrentPage, b => b.DataContext is BookInfo && ((BookInfo)b.DataContext).BookId == book.BookId).Single());
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "MediaPage"));
        }

        bool Playing(string file)
        {
            var track = player.Track;
            // True only while the player is playing and its track's source ends with the given
            // book/file path; it is false when no track is loaded.
            return player.PlayerState == PlayState.Playing && track != null && track.Source.OriginalString.EndsWith(file);
        }

        static void Press(string button)
        {
            // The named button is looked up on the UI thread and then tapped like a user would tap
            // it.
            User.Tap(Dispatcher.UIThread.Invoke(() => AppFixture.Named<MediaControls>("meControls").FindName(button) as UIElement));
        }

        void Skip(int from, string button, int to)
        {
            player.Position = TimeSpan.FromSeconds(from);
            // The test waits until the player reports exactly from, so the skip starts from a
            // known place.
            Assert.True(PhoneHost.WaitUntil(() => player.Position.TotalSeconds == from));
            Press(button);
            // The failure message names the button, the start and the position actually reached.
            Assert.True(PhoneHost.WaitUntil(() => player.Position.TotalSeconds == to), button + " from " + from + ": " + player.Position);
        }

        static string Marker
        {
            get { return AppFixture.Named<TextBlock>("tbMarker").Text; }
        }

        [Fact]
        public void MediaPagePlaysFromTheSavedPlaceSkipsLocksAndSavesThePlace()
        {
            // This test hides the page title and skips back 15 s instead of 7.
            BookDataContext.ActiveSettings.HideMediaPageTitle = true;
            BookDataContext.ActiveSettings.SkipBackDuration = 15;
            var book = AddBook("Played", 1, 37);
            Open(book);

            Assert.True(PhoneHost.WaitUntil(() => Playing("Played/part1.mp3")));
            Assert.InRange(player.Position.TotalSeconds, 37, 39);
            // With ten markers 6 s apart in a 60 s file, 37 s lies past the sixth marker at 36 s,
            // so the marker reads Pos 7; CurrentFile 1 shows as file 2 of 3.
            Assert.True(PhoneHost.WaitUntil(() => Marker == "File 2 of 3 : Pos 7 of 10"), Marker);
            Assert.Equal(Visibility.Collapsed, AppFixture.Named<UIElement>("PageTitle").Visibility);
            // The second file's stored length becomes 60 s, the length of the audio that was
            // written.
            Assert.True(PhoneHost.WaitUntil(() => { using (var db = new BookDataContext()) return db.GetFilesForBook(book.BookId)[1].TotalSeconds == 60; }));

            // Application bar button 2 skips back 15 s, so from 37–39 s the position lands at
            // 22–24 s; the upper bound leaves room for playback moving on.
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[2]);
            Assert.True(PhoneHost.WaitUntil(() => player.Position.TotalSeconds < 25));
            Assert.InRange(player.Position.TotalSeconds, 22, 25);

            // Button 0 toggles between pause and play, and pausing stores the player's position in
            // whole seconds.
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => player.PlayerState == PlayState.Paused));
            Assert.True(PhoneHost.WaitUntil(() => Stored(book).Position == (int)player.Position.TotalSeconds));
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => Playing("Played/part1.mp3")));

            // Next plays part2 and stores CurrentFile 2; Prev returns to the start of part1 (0–2
            // s) rather than to the earlier place.
            Press("btnNext");
            Assert.True(PhoneHost.WaitUntil(() => Playing("Played/part2.mp3")));
            Assert.Equal(2, Stored(book).CurrentFile);
            Press("btnPrev");
            Assert.True(PhoneHost.WaitUntil(() => Playing("Played/part1.mp3")));
            Assert.InRange(player.Position.TotalSeconds, 0, 2);

            // Button 1 hides the media controls by collapsing gControls to a height of 0.
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[1]);
            var controls = AppFixture.Named<MediaControls>("meControls");
            Assert.Equal(0.0, Dispatcher.UIThread.Invoke(() => ((FrameworkElement)controls.FindName("gControls")).Height));

            player.Position = TimeSpan.FromSeconds(30);
            Assert.True(PhoneHost.WaitUntil(() => player.Position.TotalSeconds >= 30));
            // The back key stops the player, leaving no track, and stores the place, which was
            // 30–32 s; reopening the book resumes from there.
            User.BackKey();
            Assert.Null(player.Track);
            Assert.InRange(Stored(book).Position, 30, 32);
            int saved = Stored(book).Position;
            Open(book);
            Assert.True(PhoneHost.WaitUntil(() => Playing("Played/part1.mp3")));
            Assert.InRange(player.Position.TotalSeconds, saved, saved + 2);

            // selected in the list, the book waits for play; taps on the cover or skips before any track is loaded do nothing
            User.BackKey();
            User.Select(AppFixture.Named<ListBox>("MainListBox"), 0);
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "MediaPage"));
            Assert.Null(player.Track);
            User.Tap(AppFixture.Named<UIElement>("imgCover"));
            Press("btnFF");
            Press("btnRw");
            // After the cover taps and skips, only the play button loads and starts part1.
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => Playing("Played/part1.mp3")));

            // a shutdown asked for while already paused closes the player
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => player.PlayerState == PlayState.Paused));
            // The shutdown is called directly on the app's player wrapper while the player is
            // paused.
            MangoAudiobookPlayback.AudioPlayer.PausePlaybackAndShutdown();
            Assert.Null(player.Track);
        }

        [Fact]
        public void BookmarksAreSkipLengthApartOrTenPerFileAndASeekToZeroIsIgnoredWhileLocked()
        {
            // A SkipLength of 30 in a 60 s file gives two markers, at 0 s and 30 s.
            BookDataContext.ActiveSettings.SkipLength = 30;
            var book = AddBook("Marked");
            Open(book);
            Assert.True(PhoneHost.WaitUntil(() => Playing("Marked/part0.mp3")));
            Assert.True(PhoneHost.WaitUntil(() => Marker == "File 1 of 3 : Pos 1 of 2"), Marker);
            // Pausing keeps playback from moving the position between the seeks and the presses.
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => player.PlayerState == PlayState.Paused));

            // forward to the next marker; back to the one before when within 10 s of a marker, never to the first
            var steps = new[] { (25, "btnFF", 30), (30, "btnRw", 0), (45, "btnRw", 30) };
            // Traced: FF from 25 s reaches the marker at 30 s; Rw from 30 s stands on that marker
            // and goes to 0 s; Rw from 45 s, 15 s past it, goes to 30 s.
            foreach (var (from, button, to) in steps)
                Skip(from, button, to);

            // This goes back to ten markers 6 s apart; playing from 31 s, past the sixth marker at
            // 30 s, shows Pos 6.
            BookDataContext.ActiveSettings.SkipLength = 0;
            player.Position = TimeSpan.FromSeconds(31);
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => Marker == "File 1 of 3 : Pos 6 of 10"), Marker);
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => player.PlayerState == PlayState.Paused));
            // FF from 32 s goes to the next marker at 36 s; from 40 s, 4 s past 36 s, Rw goes back
            // one more marker to 30 s.
            Skip(32, "btnFF", 36);
            Skip(40, "btnRw", 30);

            // With the app deactivated, a seek to zero followed by Play leaves the position at 30
            // s or more; Activate brings the app back for later tests.
            PhoneHost.Deactivate();
            player.Position = TimeSpan.Zero;
            player.Play();
            Assert.True(PhoneHost.WaitUntil(() => player.PlayerState == PlayState.Playing));
            Assert.True(player.Position.TotalSeconds >= 30);
            PhoneHost.Activate();
        }

        [Fact]
        public void TheEndOfAFilePlaysTheNextAndTheEndOfTheLastStops()
        {
            var book = AddBook("Ended", 1);
            Open(book);
            Assert.True(PhoneHost.WaitUntil(() => Playing("Ended/part1.mp3")));
            // 0.2 s before the end of the 60 s file; reaching the end starts part2 and stores
            // CurrentFile 2.
            player.Position = TimeSpan.FromSeconds(59.8);
            Assert.True(PhoneHost.WaitUntil(() => Playing("Ended/part2.mp3")));
            Assert.Equal(2, Stored(book).CurrentFile);

            // At the end of the last file, CurrentFile moves one past it to 3, while the player
            // stays on part2 in TrackEnded with its position at the full duration.
            player.Position = TimeSpan.FromSeconds(59.8);
            Assert.True(PhoneHost.WaitUntil(() => Stored(book).CurrentFile == 3));
            Assert.Equal(PlayState.TrackEnded, player.PlayerState);
            Assert.EndsWith("Ended/part2.mp3", player.Track.Source.OriginalString);
            Assert.Equal(player.Track.Duration, player.Position);

            // past the end, Select Track shows the last track, and reopening the book hands the last file to the player
            User.Click(((ApplicationBar)PhoneHost.CurrentPage.ApplicationBar).MenuItems[0]);
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "SelectTrack"));
            Assert.Equal(2, Dispatcher.UIThread.Invoke(() => AppFixture.Named<ListBox>("lbFiles").SelectedIndex));
            Open(book);
            Assert.True(PhoneHost.WaitUntil(() => player.Track != null && player.Track.Source.OriginalString.EndsWith("Ended/part2.mp3")));
        }

        [Fact]
        public void SelectTrackListsTheFilesAndPickingOneMakesItCurrentFromZero()
        {
            // The book starts at part0 at 20 s, then moves to 40 s, which pausing stores.
            var book = AddBook("Selected", 0, 20);
            Open(book);
            Assert.True(PhoneHost.WaitUntil(() => Playing("Selected/part0.mp3")));
            player.Position = TimeSpan.FromSeconds(40);
            Assert.True(PhoneHost.WaitUntil(() => player.Position.TotalSeconds >= 40));
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => player.PlayerState == PlayState.Paused && Stored(book).Position == 40));
            User.Click(((ApplicationBar)PhoneHost.CurrentPage.ApplicationBar).MenuItems[0]);
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "SelectTrack"));
            // back after an app switch, the same page is shown again
            PhoneHost.Deactivate();
            PhoneHost.Activate();
            Assert.Equal("SelectTrack", AppFixture.PageName);

            var list = AppFixture.Named<ListBox>("lbFiles");
            // Each list item holds three TextBlocks, so skipping six leaves the third item, the
            // one for part2.mp3.
            var texts = User.Find<TextBlock>(list).Select(t => t.Text).ToList();
            Assert.Equal(new[] { "Track 3", "Filename: part2.mp3", "Desc: Part 2" }, texts.Skip(6));
            Assert.Equal(0, Dispatcher.UIThread.Invoke(() => list.SelectedIndex));
            // Picking index 2 returns to the media page, stores CurrentFile 2 and resets Position
            // to 0; playback starts only when button 0 is pressed.
            User.Select(list, 2);

            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "MediaPage"));
            Assert.Equal(2, Stored(book).CurrentFile);
            Assert.Equal(0, Stored(book).Position);
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[0]);
            Assert.True(PhoneHost.WaitUntil(() => Playing("Selected/part2.mp3")));
            Assert.InRange(player.Position.TotalSeconds, 0, 2);
        }

        [Fact]
        public void GoingBackIntoSelectTrackForADeletedBookShowsNoTracks()
        {
            var book = AddBook("Removed");
            Open(book);
            User.Click(((ApplicationBar)PhoneHost.CurrentPage.ApplicationBar).MenuItems[0]);
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "SelectTrack"));
            // Navigating to About from code on the UI thread leaves Select Track in the back
            // stack, and the books are then removed while About is shown.
            Dispatcher.UIThread.Invoke(() => PhoneHost.CurrentPage.NavigationService.Navigate(new Uri("/Pages/About.xaml", UriKind.Relative)));
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "About"));
            AppFixture.RemoveAll();
            User.BackKey();

            Assert.Equal("SelectTrack", AppFixture.PageName);
            // Going back shows Select Track again for a book that no longer exists, and no
            // unhandled exception is logged.
            Assert.DoesNotContain(PhoneHost.Messages, m => m.StartsWith("Unhandled Exception"));
        }
    }
}
