/*
 * Drives the now-playing page for one audiobook on top of BackgroundAudioPlayer. OnNavigatedTo
 * loads the book named by the selectedItem query value and shows its details. It also subscribes
 * to player state changes and to downloaded book parts. startMedia then picks the current file and
 * starts playback. When another book's track is playing or paused, startMedia stops it first and
 * playback resumes through the Stopped state handler. While playing, a 500 ms DispatcherTimer
 * refreshes the position, the remaining time and a marker readout built from skipLen and
 * markerCount. Taps and holds on the media control, and the app bar buttons, seek in marker-sized
 * steps or change track.
 */
using System;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Media.Imaging;
using WelbeNex.WP7;
using WelbeNex.WP7.Controls;
using System.Windows.Navigation;
using Microsoft.Advertising.Mobile.UI;
using System.Windows.Threading;
using Microsoft.Phone.Shell;
using Microsoft.Phone.BackgroundAudio;

namespace WP7Audiobook.Pages
{
	public partial class MediaPage : PhoneApplicationPage
	{
        AdControl         _ads;
        /// <summary>
        /// Built anew on each OnNavigatedTo, so StartTimer, StopTimer and OnNavigatingFrom rely on
        /// the page having been navigated to first.
        /// </summary>
        DispatcherTimer   _displayTimer;
        /// <summary>
        /// Shared by all instances, so OnNavigatedTo calls startMedia only on the first visit that
        /// finds a selected book; later visits leave starting to the Play button or the autostart
        /// flags.
        /// </summary>
        static public bool FirstStartup = true;

        /// <summary>
        /// False until startMedia or a Playing state has run; until then setPositionInfo shows the
        /// book's saved position instead of the player's, and a Play tap goes to startMedia.
        /// </summary>
        bool               mediaStarted;
        /// <summary>
        /// skipLen is the length in seconds of one marker step and markerCount the number of steps
        /// in the track, both set by setPositionOnControls; a skipLen of zero means no grid exists
        /// yet and disables the Rewind and FastForward taps.
        /// </summary>
        int                markerCount;
        double             skipLen;
        IsolatedStorageFileStream _currentStream;
        /// <summary>
        /// totalFiles counts the book's files; _currentFile is the 1-based file number shown in the
        /// marker text.
        /// </summary>
        int                totalFiles;
        int                _currentFile;
        /// <summary>
        /// Grace window in seconds: a Rewind tap this close after a marker goes back one marker
        /// further.
        /// </summary>
        int                skipSecs = 10;
        TimeSpan           _currentDuration;
        TimeSpan           _currentPosition;
        /// <summary>
        /// Last position drawn; MaxValue is a sentinel no real position equals, so the next
        /// setPositionInfo always redraws.
        /// </summary>
        TimeSpan           _lastTimeSpan = TimeSpan.MaxValue;
        /// <summary>
        /// A zero span stands for a track whose length is not known yet.
        /// </summary>
        TimeSpan           noDuration = new TimeSpan(0,0,0);
        ApplicationBarIconButton playMenuButton;
        bool               error;
        /// <summary>
        /// autoStart gates startMedia; autoPause is cleared on the next Playing state.
        /// </summary>
        bool               autoStart;
        bool               autoPause;
        BookInfo           _book;
        /// <summary>
        /// Set by startMedia when it has to stop another book's track; the Stopped state then
        /// clears it and calls startMedia again.
        /// </summary>
        bool               startBookOnShutdownEvent;

        /// <summary>
        /// Starts the refresh timer only while the page is not obscured and the player is Playing.
        /// It always reapplies the lock setting and runs one tick at once, so the display is
        /// current without waiting 500 ms.
        /// </summary>
        public void StartTimer()
        {
            if (!_displayTimer.IsEnabled && !CurrentInstanceSettings.Current.IsObscured
                                          && BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
            {
                _displayTimer.Start();
            }
            meControls.Locked = BookDataContext.ActiveSettings.HideMediaControls;
            _displayTimer_Tick(this, EventArgs.Empty);
        }

        public void StopTimer()
        {
            if (_displayTimer.IsEnabled)
            {
                _displayTimer.Stop();
            }
        }
        public MediaPage()
        {
            this.InitializeComponent();
            WelbeNex.WP7.Helpers.SetTransition(this);
        }


        /// <summary>
        /// Keeps the play/pause icons and the timer in step with the player. Playing refreshes
        /// track info and starts the timer, Paused stops the timer, and Stopped restarts media when
        /// startMedia asked for it. Any InvalidOperationException raised here is swallowed, leaving
        /// the display as it was.
        /// </summary>
        void Instance_PlayStateChanged(object sender, EventArgs e)
        {
            try
            {
                tbCurrent.Text = BackgroundAudioPlayer.Instance.PlayerState.ToString();
                switch (BackgroundAudioPlayer.Instance.PlayerState)
                {
                    case PlayState.Playing:
                        playState_Playing();
                        meControls.ShowPlayImage = false;
                        playMenuButton.IconUri = new Uri("/Images/dark/appbar.transport.pause.rest.png", UriKind.Relative);
                        if (autoPause)
                        {
                            autoPause = false;
                        }
                        break;
                    case PlayState.Paused:
                        StopTimer();
                        meControls.ShowPlayImage = true;
                        playMenuButton.IconUri = new Uri("/Images/dark/appbar.transport.play.rest.png", UriKind.Relative);
                        break;
                    case PlayState.Stopped:
                        // Second half of a book switch: startMedia stopped another book's track
                        // and waits for this Stopped state; the flag is cleared first so later
                        // stops do not restart playback.
                        if (startBookOnShutdownEvent)
                        {
                            startBookOnShutdownEvent = false;
                            startMedia();
                        }
                        break;
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Reads the current track's title and length. When neither the track nor _currentDuration
        /// gives a length, it records the length as unknown, so each timer tick retries until the
        /// player reports one.
        /// </summary>
        private void playState_Playing()
        {
            using (BookDataContext bdc = new BookDataContext())
            {
                BookInfo bi = bdc.GetCurrentBook();
                if (bi == null || BackgroundAudioPlayer.Instance.Track == null)
                    return;
                tbCurrentFile.Text = BackgroundAudioPlayer.Instance.Track.Title;
                TimeSpan trackDuration = BackgroundAudioPlayer.Instance.Track.Duration;
                if (trackDuration == noDuration && _currentDuration.TotalSeconds < 1)
                {
                    _currentDuration = noDuration;
                }
                else
                {
                    // The third colon-separated field of the track tag is parsed as the file
                    // number for the marker text; a tag with fewer than three fields throws
                    // IndexOutOfRangeException.
                    string tag = BackgroundAudioPlayer.Instance.Track.Tag;
                    string[] stags = tag.Split(':');
                    _currentFile = Convert.ToInt32(stags[2]);
                    setPositionOnControls(trackDuration);
                    setPositionInfo();
                }
                StartTimer();
                mediaStarted = true;
            }
        }

        /// <summary>
        /// Keeps the length as whole seconds, then derives the marker grid. Example: a 3600 s track
        /// with SkipLength 0 gives skipLen 360 and markerCount 10. With SkipLength 300, a 1000 s
        /// track gives 3.33, which rounds to markerCount 3. A result of 0 is raised to 1.
        /// </summary>
        void setPositionOnControls(TimeSpan trackDuration)
        {
            if (trackDuration.TotalSeconds > 0)
            {
                // Drops the milliseconds; a zero length keeps the previous _currentDuration.
                _currentDuration = new TimeSpan(trackDuration.Days, trackDuration.Hours, trackDuration.Minutes, trackDuration.Seconds);
            }
            // Below one second no grid is built, and skipLen stays as it was.
            if (_currentDuration.TotalSeconds < 1)
                return;
            meControls.Duration = string.Format("{0:d2}:{1:d2}:{2:d2}", _currentDuration.Hours, _currentDuration.Minutes, _currentDuration.Seconds);
            skipLen = BookDataContext.ActiveSettings.SkipLength;
            if (skipLen == 0)
            {
                skipLen = _currentDuration.TotalSeconds / 10;
            }
            markerCount = Convert.ToInt32(_currentDuration.TotalSeconds / skipLen);
            if (markerCount == 0)
                markerCount++;
            // Forces the next setPositionInfo to redraw with the new grid; the progress bar also
            // counts in seconds, matching the Value set there.
            _lastTimeSpan = TimeSpan.MaxValue;
            meControls.Progress.Maximum = _currentDuration.TotalSeconds;
        }

        /// <summary>
        /// Each 500 ms tick redraws the position. While the length is still unknown, it checks
        /// whether the player now reports one and, if so, reruns playState_Playing to build the
        /// grid.
        /// </summary>
        void _displayTimer_Tick(object sender, EventArgs e)
        {
            if (_currentDuration == noDuration && BackgroundAudioPlayer.Instance != null
                && BackgroundAudioPlayer.Instance.Track != null && BackgroundAudioPlayer.Instance.Track.Duration != noDuration
                )
            {
                playState_Playing();
            }
            setPositionInfo();
        }

        /// <summary>
        /// Redraws the position, marker text, remaining time and progress, and skips the work when
        /// the position has not changed since the last draw. Hours come from TotalHours, so
        /// positions past a day do not wrap.
        /// </summary>
        void setPositionInfo()
        {
            lock (this)
            {
                if (error || _book == null)
                    return;
                // Until playback has started here, the position shown is the one saved with the
                // book.
                if (!mediaStarted)
                {
                    _currentPosition = _book.PositionAsTimeSpan;
                }
                else
                {
                    _currentPosition = BackgroundAudioPlayer.Instance.Position;
                }
                if (_lastTimeSpan == _currentPosition)
                    return;
                meControls.Position = string.Format("{0:d2}:{1:d2}:{2:d2}", (int)_currentPosition.TotalHours, _currentPosition.Minutes, _currentPosition.Seconds);
                tbMarker.Text = GetMarkerText(_currentPosition);
                // The Duration label shows the time left: a 3600 s length at 725 s gives 00:47:55.
                TimeSpan tsLeft = _currentDuration - _currentPosition;
                meControls.Duration = string.Format("{0:d2}:{1:d2}:{2:d2}", (int)tsLeft.TotalHours, tsLeft.Minutes, tsLeft.Seconds);
                meControls.Progress.Value = _currentPosition.TotalSeconds;
                _lastTimeSpan = _currentPosition;
            }
        }

        /// <summary>
        /// Marker numbers are 1-based: at 725 s with skipLen 360, 725/360 = 2.01 truncates to 2,
        /// giving Pos 3.
        /// </summary>
        string GetMarkerText(TimeSpan ts)
        {
            double lenFromBeginning = ts.TotalSeconds / skipLen;
            int start = (int)(lenFromBeginning) + 1;
            return string.Format("File {0} of {1} : Pos {2} of {3}", _currentFile, totalFiles, start, markerCount);
        }

        /// <summary>
        /// Fires for any downloaded part, and only the part matching the displayed file number
        /// restarts playback. The stream close and startMedia are posted to the dispatcher so they
        /// run on the UI thread; startMedia still returns at once unless autoStart is set.
        /// </summary>
        protected void MediaPage_BookPartDownloaded(object sender, BookPartDownloadedEventArgs e)
        {
            if (e.Index == _currentFile)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    e.Stream.Close();
                    startMedia();
                });
            }
        }

        /// <summary>
        /// Resets per-visit state and rebuilds the timer. It then loads the book whose integer id
        /// is in the selectedItem query value and records it as BookToPlay; a non-numeric value
        /// makes Int32.Parse throw.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            autoStart = false;
            mediaStarted = false;
            // The first app bar button is the play/pause button that Instance_PlayStateChanged
            // updates, so it must be found before that call.
            playMenuButton = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            playMenuButton.IconUri = new Uri("/Images/dark/appbar.transport.play.rest.png", UriKind.Relative);
            _displayTimer = new DispatcherTimer();
            _displayTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _displayTimer.Tick += new EventHandler(_displayTimer_Tick);
            meControls.ShowPlayImage = true;
            _ads = Helpers.AddAdControl();
            if (_ads != null)
            {
                _ads.SetValue(Grid.RowProperty, 4);
                _ads.Margin = new Thickness(-12, 0, -12, 0);
                ContentPanel.Children.Add(_ads);
            }
            // Syncs the icons and timer with whatever state the player is already in; this relies
            // on playMenuButton and the timer set up above.
            Instance_PlayStateChanged(this, EventArgs.Empty);
            // A return from a page opened from here comes to this same page, still subscribed.
            BackgroundAudioPlayer.Instance.PlayStateChanged -= Instance_PlayStateChanged;
            BackgroundAudioPlayer.Instance.PlayStateChanged += new EventHandler(Instance_PlayStateChanged);
            AppBase.Instance.BookPartDownloaded -= MediaPage_BookPartDownloaded;
            AppBase.Instance.BookPartDownloaded += new EventHandler<BookPartDownloadedEventArgs>(MediaPage_BookPartDownloaded);
            string selectedBook = "";
            // The instance-wide autostart flag is one-shot and is cleared once read; a query value
            // autostart=true also turns autostart on.
            if (CurrentInstanceSettings.Current.AutostartPlayback)
            {
                autoStart = true;
                CurrentInstanceSettings.Current.AutostartPlayback = false;
            }
            // Registers this page as the active one; OnNavigatingFrom clears it.
            CurrentInstanceSettings.Current.ActiveMediaPage = this;
            string autoStartStr = null;
            if (NavigationContext.QueryString.TryGetValue("autostart", out autoStartStr) && autoStartStr == "true")
            {
                autoStart = true;
            }

            if (NavigationContext.QueryString.TryGetValue("selectedItem", out selectedBook))
            {
                int id = Int32.Parse(selectedBook);
                BookDataContext.ActiveSettings.BookToPlay = id;
                BookDataContext.UpdateSettings();
                using (BookDataContext bdc = new BookDataContext())
                {
                    _book = bdc.Books.SingleOrDefault(b => b.BookId == id);
                    if (_book == null)
                    {
                        MessageBox.Show("Error loading book");
                    }
                    else
                    {
                        DataContext = _book;
                        // Copies the cover from the book's folder into /shared/media under the
                        // book name when only the folder has one; an existing copy is kept.
                        string pathName = "/shared/media/" + _book.Name + "_cover.jpg";
                        string pathFileName = "/" + _book.Name + "/cover.jpg";
                        var store = IsolatedStorageFile.GetUserStoreForApplication();

                        if (!store.FileExists(pathName) && store.FileExists(pathFileName))
                        {
                            store.CopyFile(pathFileName, pathName, true);
                        }

                        tbAuthor.Text = _book.Author;
                        tbTitle.Text = _book.Title;
                        if (_book.Cover != null)
                        {
                            imgCover.Source = WelbeNex.WP7.Helpers.GetBitmapImage(_book.Cover);
                        }

                        // _currentFile is 1-based: a stored CurrentFile of 0 shows as File 1 of
                        // totalFiles.
                        totalFiles = bdc.BookFiles.Where(bf => bf.BookId == id).Count();
                        _currentFile = _book.CurrentFile + 1;

                        tbMarker.Text = string.Format("File {0} of {1}", _book.CurrentFile + 1, totalFiles);

                        if (FirstStartup)
                        {
                            FirstStartup = false;
                            startMedia();
                        }
                    }
                }
            }
            // Only ever sets the lock here; a false setting leaves the current lock state as it
            // is.
            if (BookDataContext.ActiveSettings.HideMediaControls)
            {
                meControls.Locked = true;
            }
            if (BookDataContext.ActiveSettings.HideMediaPageTitle == true)
            {
                PageTitle.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                PageTitle.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// On a back navigation the page stops listening, saves the track info and closes the
        /// background player. A forward navigation, such as to SelectTrack or settings, keeps the
        /// subscriptions so the page still reacts when it is shown again. In both cases the timer
        /// stops and the active page is cleared.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);
            if (e.NavigationMode == NavigationMode.Back)
            {
                AppBase.Instance.BookPartDownloaded -= MediaPage_BookPartDownloaded;
                BackgroundAudioPlayer.Instance.PlayStateChanged -= Instance_PlayStateChanged;
                MangoAudiobookPlayback.AudioPlayer.saveTrackInfo();
                BackgroundAudioPlayer.Instance.Close();
            }
            _displayTimer.Stop();
            CurrentInstanceSettings.Current.ActiveMediaPage = null;
        }

        void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            BitmapImage bi = imgCover.Source as BitmapImage;
        }

        /// <summary>
        /// Handles taps and holds on the media control. Taps on Rewind and FastForward seek to
        /// marker boundaries, Prev and Next change track, and Play toggles playback. A hold on
        /// Rewind or FastForward starts the player's scan, and releasing it resumes playback.
        /// </summary>
        void meControls_MediaControlEvent(object sender, MediaEventArgs e)
        {
            if (e.EventType == MediaControlEventType.Tap)
            {
                int currentFile = _book.CurrentFile;
                switch (e.Type)
                {
                    case MediaControlType.Rewind:
                        // Bookmarks are spaced once a track's length is known; until then there is
                        // none to skip to.
                        if (skipLen == 0) { break; }
                        // Snaps back to the previous marker, or one further if within skipSecs of
                        // it. Example with skipLen 360: at 725 s the remainder is 5, so 720 drops
                        // to 360. At 900 s the remainder is 180 and the target is 720. Any target
                        // before the first marker becomes 0.
                        TimeSpan ts = BackgroundAudioPlayer.Instance.Position;
                        double total = ts.TotalSeconds % skipLen;
                        int lenBack = Convert.ToInt32(ts.TotalSeconds - total);
                        if (total < 1)
                        {
                            lenBack -= (int)skipLen;
                        }
                        if (total < skipSecs)
                        {
                            lenBack -= (int)skipLen;
                        }
                        if (lenBack < 0 || lenBack < skipLen)
                        {
                            lenBack = 0;
                        }
                        BackgroundAudioPlayer.Instance.Position = new TimeSpan(0, 0, lenBack);
                        break;
                    case MediaControlType.Prev:
                        BackgroundAudioPlayer.Instance.SkipPrevious();
                        break;
                    // Sets autoStart so startMedia passes its gate. The first press starts the
                    // book; after that Play toggles between playing and paused, and pausing clears
                    // autoStart.
                    case MediaControlType.Play:
                        autoStart = true;
                        if (!mediaStarted)
                        {
                            startMedia();
                            break;
                        }
                        else if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Paused)
                        {
                            BackgroundAudioPlayer.Instance.Play();
                            break;
                        }
                        else
                        {
                            BackgroundAudioPlayer.Instance.Pause();
                            autoStart = false;
                            break;
                        }
                    case MediaControlType.FastForward:
                        if (skipLen == 0) { break; }
                        // Moves to the next marker boundary: at 725 s with skipLen 360 that is 725
                        // - 5 + 360 = 1080 s. A target at or past the track end is ignored, so the
                        // tap never leaves the track.
                        TimeSpan tsForward = BackgroundAudioPlayer.Instance.Position;
                        double totalForward = tsForward.TotalSeconds % skipLen;
                        int lenForward = Convert.ToInt32(tsForward.TotalSeconds - totalForward + skipLen);
                        tsForward = new TimeSpan(0, 0, lenForward);
                        if (BackgroundAudioPlayer.Instance.Track != null && tsForward < BackgroundAudioPlayer.Instance.Track.Duration)
                        {
                            BackgroundAudioPlayer.Instance.Position = tsForward;
                        }
                        break;
                    case MediaControlType.Next:
                        BackgroundAudioPlayer.Instance.SkipNext();
                        break;
                }
            }
            else if (e.EventType == MediaControlEventType.HoldContinue)
            {
            }
            else if (e.EventType == MediaControlEventType.HoldStarted)
            {
                switch (e.Type)
                {
                    case MediaControlType.Rewind:
                        BackgroundAudioPlayer.Instance.Rewind();
                        break;
                    case MediaControlType.FastForward:
                        BackgroundAudioPlayer.Instance.FastForward();
                        break;
                }
            }
            else if (e.EventType == MediaControlEventType.HoldCompleted)
            {
                // Ends a hold scan by returning to normal playback.
                BackgroundAudioPlayer.Instance.Play();
            }
        }


        /// <summary>
        /// Starts playback of _book, but only when autoStart is set. If the player holds another
        /// book's track that is playing or paused, it stops that track and returns, and the Stopped
        /// handler calls back here. Otherwise it saves the book as BookToPlay, clamps the stored
        /// file index, shows that file's length and plays. Exceptions while checking the current
        /// track are shown in a message box, and playback still goes on.
        /// </summary>
        public void startMedia()
        {
            if (!autoStart)
                return;
            BackgroundAudioPlayer player = BackgroundAudioPlayer.Instance;
            try
            {
                int bookId = MangoAudiobookPlayback.AudioPlayer.GetBookIdFromCurrentTrack();
                if (bookId != _book.BookId)
                {
                    if (player.PlayerState == PlayState.Playing
                        || player.PlayerState == PlayState.Paused)
                    {
                        startBookOnShutdownEvent = true;
                        BackgroundAudioPlayer.Instance.Stop();
                        return;
                    }
                }
                if (BookDataContext.ActiveSettings.BookToPlay != _book.BookId)
                {
                    BookDataContext.ActiveSettings.BookToPlay = _book.BookId;
                    BookDataContext.UpdateSettings();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("EX:" + ex);

            }
            if (!autoStart)
            {
                autoPause = true;
            }
            using (BookDataContext bdc = new BookDataContext())
            {
                List<BookFileInfo> bfis = bdc.GetFilesForBook(_book.BookId);
                // A stored index past the end is pulled back to the last file, both in memory and
                // in the database.
                if (_book.CurrentFile > bfis.Count - 1)
                {
                    _book.CurrentFile = bdc.GetBook(_book.BookId).CurrentFile = bfis.Count - 1;
                    bdc.SubmitChanges();
                }
                BookFileInfo bfi = bfis[_book.CurrentFile];
                // The stored length is used only when positive; otherwise the previous
                // _currentDuration stays and the timer picks up the player's length later.
                if (bfi.TotalSeconds != null && (bfi.TotalSeconds ?? 0) > 0)
                    _currentDuration = new TimeSpan(0, 0, Convert.ToInt32(bfi.TotalSeconds ?? 0));
                _currentFile = _book.CurrentFile + 1;
                setPositionOnControls(_currentDuration);
                setPositionInfo();
            }
            player.Play();
            mediaStarted = true;
        }


        /// <summary>
        /// Toggles the media control lock. The button then shows the action that undoes it: an open
        /// padlock labelled Unlock while locked.
        /// </summary>
        private void abLockMedia_Click(object sender, EventArgs e)
        {
            ApplicationBarIconButton btn = sender as ApplicationBarIconButton;
            meControls.Locked = !meControls.Locked;
            if (meControls.Locked)
            {
                btn.IconUri = new Uri("/Images/dark/padlock_open.png", UriKind.Relative);
                btn.Text = "Unlock";
                meControls.Locked = true;
            }
            else
            {
                btn.IconUri = new Uri("/Images/dark/padlock_closed.png", UriKind.Relative);
                btn.Text = "Lock";
                meControls.Locked = false;
            }
        }

        private void abPlay_Click(object sender, EventArgs e)
        {
            meControls_MediaControlEvent(this, new MediaEventArgs(MediaControlType.Play, MediaControlEventType.Tap));
        }

        private void imgCover_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            playState_Playing();
        }

        private void miSettings_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri(string.Format("/pages/settingspage.xaml"), UriKind.Relative));
        }

        /// <summary>
        /// Jumps back SkipBackDuration seconds from the current position, only while playing, and
        /// clamps at zero: 5 s in with a 30 s setting goes to 0.
        /// </summary>
        private void abSkipBack_Click(object sender, EventArgs e)
        {
            lock (this)
            {
                BackgroundAudioPlayer player = BackgroundAudioPlayer.Instance;
                if (player.PlayerState == PlayState.Playing)
                {
                    TimeSpan ts = player.Position;
                    ts = ts.Add(new TimeSpan(0, 0, -(int)BookDataContext.ActiveSettings.SkipBackDuration));
                    if (ts.TotalSeconds < 0)
                    {
                        ts = new TimeSpan(0, 0, 0);
                    }
                    player.Position = ts;
                }
            }
        }


        private void abSelectTrack_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/SelectTrack.xaml", UriKind.Relative));
        }

        private void miSelectTrack_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/SelectTrack.xaml", UriKind.Relative));
        }
    }
}
