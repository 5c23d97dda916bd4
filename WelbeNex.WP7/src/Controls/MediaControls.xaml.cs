/*
 * Builds a media transport bar and turns each button input into a `MediaControlEvent`, carrying
 * which control and which gesture. Listeners decide what the input does. Holding fast-forward or
 * rewind starts a 500 ms DispatcherTimer that raises `HoldContinue` on every tick. The timer runs
 * until a tap or a completed hold stops it. `Locked` slides the controls by rerunning one
 * animation with its endpoints swapped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WelbeNex.WP7.Controls
{
    public partial class MediaControls : UserControl
    {
        /// <summary>
        /// Handlers receive this control as sender.
        /// </summary>
        public event EventHandler<MediaEventArgs> MediaControlEvent;
        /// <summary>
        /// With no subscribers, input is dropped without effect.
        /// </summary>
        protected void OnMediaControlEvent(MediaControlType Type, MediaControlEventType EventType)
        {
            if (MediaControlEvent != null)
            {
                MediaControlEvent(this, new MediaEventArgs(Type, EventType));
            }
        }


        /// <summary>
        /// Setting the same value again does nothing; the icon only changes when the value changes.
        /// </summary>
        bool _showPlayImage = false;
        public bool ShowPlayImage
        {
            get
            {
                return _showPlayImage;
            }
            set
            {
                if (_showPlayImage != value)
                {
                    _showPlayImage = value;
                    if (_showPlayImage)
                    {
                        // The icon file name goes into the image's `DataContext`: true shows the
                        // play icon, false the pause icon.
                        imgPlay.DataContext = "appbar.transport.play.rest.png";
                    }
                    else
                    {
                        imgPlay.DataContext = "appbar.transport.pause.rest.png";
                    }
                }
            }
        }


        /// <summary>
        /// Passes text straight to and from the text block, so the caller supplies the formatting.
        /// </summary>
        public string Duration
        {
            get
            {
                return tbDuration.Text;
            }
            set
            {
                tbDuration.Text = value;
            }
        }

        public string Position
        {
            get
            {
                return tbPosition.Text;
            }
            set
            {
                tbPosition.Text = value;
            }
        }

        /// <summary>
        /// Gives callers the bar itself, so they set its range and value directly.
        /// </summary>
        public ProgressBar Progress
        {
            get
            {
                return pbPlayback;
            }
        }

        bool _locked = false;
        public bool Locked
        {
            get
            {
                return _locked;
            }
            set
            {
                if (_locked != value)
                {
                    _locked = value;
                    if (_locked)
                    {
                        // Locking runs 72 to 0 and unlocking 0 to 72, reusing one animation and
                        // storyboard.
                        daChange.From = 72;
                        daChange.To = 0;
                        changeControls.Begin();
                    }
                    else
                    {
                        daChange.From = 0;
                        daChange.To = 72;
                        changeControls.Begin();
                    }
                }
            }
        }


        int skipSecs = 5; DispatcherTimer _shuttleTimer;
        Image imgPlay;
        public MediaControls()
        {
            InitializeComponent();
            _shuttleTimer = new DispatcherTimer();
            // 500 ms gives two `HoldContinue` events per second while a button is held.
            _shuttleTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _shuttleTimer.Tick += new EventHandler(_shuttleTimer_Tick);

            // `ShowPlayImage` swaps the icon through this reference.
            imgPlay = btnPlay.Content as Image;
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            OnMediaControlEvent(MediaControlType.Prev, MediaControlEventType.Tap);
        }
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            OnMediaControlEvent(MediaControlType.Play, MediaControlEventType.Tap);
        }
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            OnMediaControlEvent(MediaControlType.Next, MediaControlEventType.Tap);
        }

        /// <summary>
        /// Set to +1 for fast-forward or -1 for rewind when a hold starts, then read on each tick.
        /// </summary>
        int shuttleDirection;
        void _shuttleTimer_Tick(object sender, EventArgs e)
        {
            // Anything not below zero counts as fast-forward, including 0 before any hold.
            MediaControlType type = MediaControlType.FastForward;
            if (shuttleDirection < 0)
            {
                type = MediaControlType.Rewind;
            }

            OnMediaControlEvent(type, MediaControlEventType.HoldContinue);

        }

        /// <summary>
        /// Shared by both shuttle buttons; any sender other than `btnFF` reports Rewind. The timer
        /// is stopped first so a running shuttle ends.
        /// </summary>
        private void btn_Tap(object sender, EventArgs e)
        {
            _shuttleTimer.Stop();
            if (sender == btnFF)
            {
                OnMediaControlEvent(MediaControlType.FastForward, MediaControlEventType.Tap); 
            }
            else
            {
                OnMediaControlEvent(MediaControlType.Rewind, MediaControlEventType.Tap);
            }
        }
        private void btn_HoldStarted(object sender, EventArgs e)
        {
            // The shuttle runs until the press ends, as a tap or a completed hold.
            shuttleDirection = sender == btnFF ? 1 : -1;
            // The timer starts before `HoldStarted` is raised, and its first `HoldContinue`
            // follows 500 ms later.
            _shuttleTimer.Start();
            if (sender == btnFF)
            {
                OnMediaControlEvent(MediaControlType.FastForward, MediaControlEventType.HoldStarted);
            }
            else
            {
                OnMediaControlEvent(MediaControlType.Rewind, MediaControlEventType.HoldStarted);
            }
        }
        private void btn_HoldCompleted(object sender, EventArgs e)
        {
            // Stopping here means no tick follows `HoldCompleted`.
            _shuttleTimer.Stop();
            if (sender == btnFF)
            {
                OnMediaControlEvent(MediaControlType.FastForward, MediaControlEventType.HoldCompleted);
            }
            else
            {
                OnMediaControlEvent(MediaControlType.Rewind, MediaControlEventType.HoldCompleted);
            }
        }
    }

    /// <summary>
    /// Carries the control and gesture of each `MediaControlEvent`; both are settable after
    /// construction.
    /// </summary>
    public class MediaEventArgs : EventArgs
    {
        public MediaControlType Type { get; set; }
        public MediaControlEventType EventType { get; set; }

        public MediaEventArgs(MediaControlType Type, MediaControlEventType EventType)
        {
            this.Type = Type;
            this.EventType = EventType;
        }
    }
}
