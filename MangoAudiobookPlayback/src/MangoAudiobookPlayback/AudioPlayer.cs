using Microsoft.Phone.BackgroundAudio;
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using WP7Audiobook;
using System.Data.Linq;


namespace MangoAudiobookPlayback
{
    /// A class to track the state and position of the AudioPlayer
    public class AudioPlayerStateTracking
    {
        public PlayState State { get; set; }
        public TimeSpan Position { get; set; }
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Parameterless constructor lets the object be stored in and read back from application
        /// settings.
        /// </summary>
        public AudioPlayerStateTracking()
        {
        }
        public AudioPlayerStateTracking(PlayState State)
            : this(State, new TimeSpan())
        {
            this.State = State;
            TimeStamp = DateTime.Now;
        }
        public AudioPlayerStateTracking(PlayState State, TimeSpan Position)
        {
            this.State = State;
            this.Position = Position;
            TimeStamp = DateTime.Now;
        }
    }

    /// An audio agent that can play music in the background for an app.
    public class AudioPlayer : AudioPlayerAgent
    {
        // This key will be used to store the last working state of playback.
        private const string lastStateKey = "lastState";

        WP7Audiobook.BookFileInfo _currentFile;

        // An easier-to-use accessor to the app settings.
        IsolatedStorageSettings isoSettings
        {
            get
            {
                return IsolatedStorageSettings.ApplicationSettings;
            }
        }



        /// Returns the last working state of playback.
        /// Last good playback state. Default: Unknown
        AudioPlayerStateTracking GetLastState()
        {
            if (isoSettings.Contains(lastStateKey))
            {
                return isoSettings[lastStateKey] as AudioPlayerStateTracking;
            }
            // Nothing stored yet: Unknown state with zero position and the current time.
            return new AudioPlayerStateTracking(PlayState.Unknown);
        }

        /// <summary>
        /// Saves the player position in whole seconds on the current book; does nothing when there
        /// is no current book or no tagged track, and any failure is swallowed.
        /// </summary>
        public static void saveTrackInfo()
        {
            try
            {
                using (BookDataContext db = new BookDataContext())
                {
                    BookInfo book = db.GetCurrentBook();
                    if (book == null)
                        return;
                    if ((BackgroundAudioPlayer.Instance.Track != null) && (BackgroundAudioPlayer.Instance.Track.Tag != null))
                    {
                        book.Position = (int)BackgroundAudioPlayer.Instance.Position.TotalSeconds;
                        db.SubmitChanges();
                    }

                }
            }
            catch (Exception ex)
            {

            }
        }


        public static void PausePlaybackAndShutdown()
        {
            // Already paused: no state change follows, so the player is closed now.
            if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Paused)
            {
                BackgroundAudioPlayer.Instance.Close();
                return;
            }
            // The handler closes the player once the pause has taken effect, so closing waits for
            // the Paused state instead of racing the Pause call.
            BackgroundAudioPlayer.Instance.PlayStateChanged += new EventHandler(Instance_PlayStateChanged);
            BackgroundAudioPlayer.Instance.Pause();
        }

        /// Returns the BookID from the current track's Tag property
        public static int GetBookIdFromCurrentTrack()
        {
            BackgroundAudioPlayer player = BackgroundAudioPlayer.Instance;

            // -1 means no usable book id: no track, no tag, or a tag that did not parse.
            int bookId = -1;
            string tag = null;
            if (player.Track != null && player.Track.Tag != null)
            {
                tag = player.Track.Tag;
                string[] parts = tag.Split(':');
                // The tag is built as "BookId:BookFileId:Index:TotalSeconds", so only a four-part
                // tag is parsed; any other shape or a non-numeric first part leaves the result at
                // -1.
                if (parts.Length == 4)
                {
                    try
                    {
                        bookId = Convert.ToInt32(parts[0]);
                        int fileId = Convert.ToInt32(parts[1]);
                    }
                    catch (Exception)
                    {
                    }
                }

            }
            return bookId;
        }

        static void Instance_PlayStateChanged(object sender, EventArgs e)
        {
            if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Paused)
            {
                // Unsubscribe before closing so later state changes do not close the player again.
                BackgroundAudioPlayer.Instance.PlayStateChanged -= new EventHandler(Instance_PlayStateChanged);
                BackgroundAudioPlayer.Instance.Close();
            }
        }


        public static void SetNewTrack(int TrackId)
        {
            // The state is read before stopping so playback resumes only if it was playing when
            // the call came in.
            var CurrentState = BackgroundAudioPlayer.Instance.PlayerState;
            if (CurrentState == PlayState.Playing)
                BackgroundAudioPlayer.Instance.Stop();

            /*
             * Reset the track position on the current book to zero and set the current file to TrackId
             */
            using (BookDataContext db = new BookDataContext())
            {
                var book = db.GetCurrentBook();
                if (book != null)
                {
                    book.Position = 0;
                    book.CurrentFile = TrackId;
                }
                // Submits even when there is no current book; with nothing changed this raises no
                // TableChanged events.
                db.SubmitChanges();
            }

            if (CurrentState == PlayState.Playing)
                BackgroundAudioPlayer.Instance.Play();


        }

        /// Called when the playstate changes, except for the Error state (see OnError)
        protected override void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {

            AudioPlayerStateTracking CurrentState = GetLastState();

            switch (playState)
            {
                case PlayState.TrackEnded:
                    // Play next track
                    Play(player, 1);

                    break;
                case PlayState.Paused:
                    try
                    {
                        // Reading player.Track can throw InvalidOperationException when the player
                        // is not available; the position is then not saved.
                        if (player.Track.Tag == track.Tag)
                        {
                            saveTrackInfo(player);
                        }
                    }
                    catch (InvalidOperationException)
                    {

                    }
                    break;

                // Stopped
                case PlayState.Stopped:
                    try
                    {
                        if (player.Track.Tag == track.Tag)
                        {
                            saveTrackInfo(player);
                        }
                    }
                    catch (InvalidOperationException iex)
                    {

                        // Reading the player here threw, so the position is estimated from the
                        // last saved Playing state, e.g. saved at 120 s and stopped 30 s later
                        // gives 150 s.
                        if (CurrentState.State == PlayState.Playing)
                        {
                            //counting the seconds that the audio has been playing since this class lost track of it
                            TimeSpan SecondsElapsed = DateTime.Now - CurrentState.TimeStamp;
                            SecondsElapsed = SecondsElapsed.Add(CurrentState.Position);
                            using (BookDataContext db = new BookDataContext())
                            {
                                var book = db.GetCurrentBook();
                                book.Position = (int)(SecondsElapsed.TotalSeconds);
                                db.SubmitChanges();
                            }
                        }
                    }
                    break;
                case PlayState.TrackReady:
                    //grab the track duration from the track
                    if (track.Tag.EndsWith(":0"))
                    {
                        using (BookDataContext db = new BookDataContext())
                        {
                            string[] parts = track.Tag.Split(new char[] { ':' });
                            int fileId = Convert.ToInt32(parts[1]);
                            var file = db.BookFiles.Where(bf => bf.BookFileId == fileId).First();
                            file.TotalSeconds = track.Duration.TotalSeconds;
                            db.SubmitChanges();
                        }
                    }
                    break;
                default:
                    break;
            }

            // The position is recorded only while playing; it is the base for the elapsed-time
            // estimate in the Stopped case.
            AudioPlayerStateTracking newState = new AudioPlayerStateTracking(playState);
            if (playState == PlayState.Playing)
            {
                newState.Position = player.Position;
            }
            isoSettings[lastStateKey] = newState;
            isoSettings.Save();

            // NotifyComplete must be called on every path or the agent is not released for the
            // next request.
            NotifyComplete();

        }

        /// Called when the user requests an action using application/system provided UI.  This cannot be a
        /// media state change such as volume or fast-forward (see OnPlayStateChanged)
        /// Some action sources:
        ///     UserAction.Play
        ///     UserAction.Pause
        ///     UserAction.FastForward
        ///     UserAction.Rewind
        ///     UserAction.Seek
        ///     UserAction.SkipNext
        ///     UserAction.SkipPrevious
        protected override void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {


            switch (action)
            {
                // user pressed the play or resume button
                case UserAction.Play:
                    Play(player, 0);
                    break;
                // user pressed the pause button, tile/notification does not have a pause button
                case UserAction.Pause:
                    player.Pause();
                    break;

                case UserAction.FastForward:
                    player.FastForward();
                    break;
                case UserAction.Rewind:
                    player.Rewind();
                    break;

                // user pressed the fast forward button, notification does not include play/pause hence use this custom playback buttons
                case UserAction.SkipNext:

                    Play(player, 1);
                    break;
                // user pressed the rewind button, notification does not include play/pause hence use this custom playback buttons
                case UserAction.SkipPrevious:

                    Play(player, -1);
                    break;

                // user pressed the stop button.  Music does not have a stop button.
                case UserAction.Stop:
                    player.Stop();
                    break;

                // user seeked to a new position
                case UserAction.Seek:
                    TimeSpan toPosition = (TimeSpan)param;
                    // A seek to zero is ignored while the screen lock setting is on; the break
                    // leaves the switch before the position is set.
                    if (toPosition.TotalSeconds == 0)
                    {
                        using (BookDataContext db = new BookDataContext())
                        {
                            if (BookDataContext.ActiveSettings.ScreenLocked == true)
                                break;
                        }
                    }
                    player.Position = toPosition;
                    break;

            }

            NotifyComplete();
        }

        /// Called when the playstate changes to Error, which should only happen under circumstances such as:
        ///     MediaErrorCode.MediaStreamFailed
        ///     MediaErrorCode.MediaStreamTypeNotSupported
        ///     MediaErrorCode.MediaHeaderNotFound
        ///     MediaErrorCode.InvalidFile
        /// The player
        /// The track that had the error
        /// The error that occured.  Note this could be null.
        /// Whether the playback can continue
        protected override void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            base.OnError(player, track, error, isFatal);
            NotifyComplete();
        }

        /// Called when the agent request is getting cancelled
        protected override void OnCancel()
        {
            base.OnCancel();
            NotifyComplete();
        }

        private void saveTrackInfo(BackgroundAudioPlayer player)
        {
            using (BookDataContext db = new BookDataContext())
            {
                BookInfo book = db.GetCurrentBook();
                book.Position = (int)player.Position.TotalSeconds;
                db.SubmitChanges();
            }
        }

        /**
         * Plays the next track.
         */
        private void Play(BackgroundAudioPlayer player, int TrackChange)
        {


            using (BookDataContext db = new BookDataContext())
            {

                if (TrackChange > 0)
                {
                    var book = db.GetCurrentBook();
                    book.CurrentFile = book.CurrentFile + 1;
                    book.Position = 0;
                    db.SubmitChanges();
                }
                else if (TrackChange < 0)
                {
                    var book = db.GetCurrentBook();
                    if (book.CurrentFile > 0)
                    {
                        book.CurrentFile -= 1;
                        book.Position = 0;
                        db.SubmitChanges();

                    }
                }

                BookInfo currentBook;

                var settings = db.Settings.Where(s => true).First();
                currentBook = (db.Books.Where(b => b.BookId == settings.BookToPlay).First());
                // Reload the book from the database so the file index and position written above
                // are the ones used.
                db.Refresh(RefreshMode.OverwriteCurrentValues, currentBook);

                int trackBook = GetBookIdFromCurrentTrack();
                // A track from another book is playing, so its position is saved before switching.
                if (currentBook.BookId != trackBook && trackBook != -1)
                {
                    saveTrackInfo(player);
                }


                var files = db.GetFilesForBook(currentBook.BookId);
                // Past the last file nothing is played, so playback ends at the end of the book.
                if (currentBook.CurrentFile < files.Count)
                {
                    BookFileInfo file = files[currentBook.CurrentFile];

                    string url = currentBook.Name + "/" + file.FileName;
                    using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                    if (iso.FileExists(url))
                    {
                        _currentFile = file;
                        // Spaces are escaped so the relative Uri matches the stored file path.
                        url = url.Replace(" ", "%20");
                        Uri uri = new Uri(url, UriKind.Relative);
                        // The same file is already loaded: advance if it finished, otherwise
                        // resume, without resetting the position.
                        if (player.Track != null && (String.Compare(player.Track.Source.ToString(), uri.ToString()) == 0))
                        {
                            if (player.Position == player.Track.Duration)
                            {
                                Play(player, 1);
                            }
                            else if (player.PlayerState == PlayState.Paused || player.PlayerState == PlayState.Stopped)
                            {
                                player.Play();
                            }
                            return;

                        }
                        Uri cover = new Uri("shared/media/" + currentBook.Name + "_cover.jpg", UriKind.Relative);
                        // The tag carries book id, file id, index and recorded length;
                        // GetBookIdFromCurrentTrack and the TrackReady case depend on this order.
                        AudioTrack track = new AudioTrack(uri, file.Description, currentBook.Author, currentBook.Title, cover, string.Format("{0}:{1}:{2}:{3}", file.BookId, file.BookFileId, file.Index, file.TotalSeconds), EnabledPlayerControls.Pause);
                        player.Track = track;
                        // Resume from the saved position of the current book.
                        player.Position = currentBook.PositionAsTimeSpan;
                        player.Volume = 1.0;
                        player.Play();

                    }
                }
            }
        }
    }
}
