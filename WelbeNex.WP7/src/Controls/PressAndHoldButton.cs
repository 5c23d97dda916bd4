/*
 * A button that tells a short tap from a press and hold. Pressing records the start time and
 * starts a 500 ms timer; if the finger is still down when it ticks, HoldStarted is raised once. On
 * release the timer is stopped and the elapsed time picks the outcome: under one second raises
 * Tap, one second or more raises HoldCompleted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelbeNex.WP7.Controls
{
    public class PressAndHoldButton : Button
    {
        #region Events

        public event EventHandler Tap;
        protected void OnTap()
        {
            if (Tap != null)
                Tap(this, EventArgs.Empty);
        }

        public event EventHandler HoldStarted;
        protected void OnHoldStarted()
        {
            if (HoldStarted != null)
                HoldStarted(this, EventArgs.Empty);
        }

        public event EventHandler HoldCompleted;
        protected void OnHoldCompleted()
        {
            if (HoldCompleted != null)
                HoldCompleted(this, EventArgs.Empty);
        }
        #endregion

        private DispatcherTimer _timer;
        private DateTime manipStarted = DateTime.MinValue;

        public PressAndHoldButton() :base()
        {
            _timer = new DispatcherTimer();
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _timer.Tick += new EventHandler(_timer_Tick);
        }

        void _timer_Tick(object sender, EventArgs e)
        {
            lock(this) 
            {
                OnHoldStarted();
                // Stopping after the first tick keeps HoldStarted from repeating every 500 ms
                // during a long hold.
                _timer.Stop();
            }
        }

        protected override void OnManipulationStarted(ManipulationStartedEventArgs e)
        {
            lock (this)
            {
                base.OnManipulationStarted(e);
                manipStarted = DateTime.Now;
                _timer.Start();
            }
        }
        
        protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
        {
            lock (this)
            {
                base.OnManipulationDelta(e);
            }
        }
        
        protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            lock(this)
            {
                base.OnManipulationCompleted(e);
                // Stopping here means a release before 500 ms never raises HoldStarted.
                if (_timer.IsEnabled)
                    _timer.Stop();

                TimeSpan ts = DateTime.Now - manipStarted;
                // Example: released at 700 ms, HoldStarted has already fired at 500 ms yet Tap is
                // still raised; released at 1200 ms, HoldCompleted is raised.
                if (ts.TotalMilliseconds < 1000)
                {
                    OnTap();
                }
                else if (ts.TotalSeconds >= 1)
                {
                    OnHoldCompleted();
                }
            }
        }
    }
}
