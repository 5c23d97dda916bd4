/*
 * Shows a progress bar (`pb`) with an estimated time left in `tbETA`. Each property keeps its
 * value in a field and posts the change to `pb` through `Dispatcher.BeginInvoke`, so the controls
 * are only touched on the UI thread. The estimate uses a Stopwatch made by `StartTracking`. Queued
 * actions run in order, so calling `StartTracking` before the first `Value` means every later
 * value is timed from that start.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Diagnostics;

namespace WelbeNex.WP7.Controls
{
    public partial class ETAProgressBar : UserControl
    {
        /// <summary>
        /// Starts false; the setter only acts when the mode actually changes.
        /// </summary>
        bool _isIndeterminate = false;
        public bool IsIndeterminate 
        {
            get
            {
                return _isIndeterminate;
            }
            set
            {
                if (_isIndeterminate != value)
                {
                    _isIndeterminate = value;
                    // Resetting the value when the mode changes stops a stale fill from showing in
                    // the new mode; _value is reset with it so the next value is shown again.
                    Dispatcher.BeginInvoke(() =>{ pb.Value = 0; _value = 0; pb.IsIndeterminate = value; });
                }
            }
        }

        double _minimum;
        public double Minimum
        {
            get
            {
                return _minimum;
            }
            set
            {
                if (value != _minimum)
                {
                    _minimum = value;
                    // The ETA math reads the `_minimum` and `_maximum` fields, not `pb`, so a
                    // queued value uses whatever range is set when it runs.
                    Dispatcher.BeginInvoke(() => { pb.Minimum = value; });
                }
            }
        }

        /// <summary>
        /// Stays 0 until the caller sets a range.
        /// </summary>
        double _maximum = 0;        
        public double Maximum
        {
            get
            {
                return _maximum;
            }
            set
            {
                if (value != _maximum)
                {
                    _maximum = value;
                    Dispatcher.BeginInvoke(() => { pb.Maximum = value; });
                }
            }
        }

        double _value;
        public double Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (_value != value)
                {
                    {
                        // `_value` is only stored here once a stopwatch exists, so before
                        // `StartTracking` the bar moves while the getter keeps its earlier value.
                        Dispatcher.BeginInvoke(() =>
                        {
                            // Stays 0, shown as 00:00:00, when there is no stopwatch or no
                            // progress past `Minimum`.
                            Int64 remainingMs = 0;
                            if (_stopwatch != null)
                            {
                                _value = value;

                                // Remaining time is elapsed time per unit done times units left;
                                // 30000 ms at 25 of 0..100 gives 30000/25*75 = 90000 ms, shown as
                                // 00:01:30. With nothing done yet there is no estimate.
                                if (_value > Minimum)
                                {
                                    // Long over double gives a double, which `Convert.ToInt64`
                                    // rounds to whole milliseconds.
                                    remainingMs = Convert.ToInt64(_stopwatch.ElapsedMilliseconds / (_value - Minimum) * (Maximum - _value));
                                }
                            }

                            TimeSpan ts = TimeSpan.FromMilliseconds(remainingMs);
                            pb.Value = value;
                            tbETA.Text = FormatTimeSpan(ts);
                        });
                    }
                }
            }
        }

        private string FormatTimeSpan(TimeSpan ts)
        {
            // Hours come from `TotalHours`, so a span past one day keeps counting: 26.5 hours
            // gives "26:30:00". Minutes and seconds are pieces padded to two digits.
            return String.Format("{0:d2}:{1:d2}:{2:d2}", (int)(ts.TotalHours), ts.Minutes, ts.Seconds);
        }

        /// <summary>
        /// Null until the first queued `StartTracking` runs.
        /// </summary>
        Stopwatch _stopwatch;
        public void StartTracking()
        {
            Dispatcher.BeginInvoke(() =>
            {
                // A fresh Stopwatch per call, so elapsed time counts from the latest start.
                _stopwatch = new Stopwatch();
                _stopwatch.Start();
            });
        }

        public void EndTracking()
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Once stopped, elapsed time is frozen, so later values estimate from that fixed
                // time.
                if (_stopwatch != null && _stopwatch.IsRunning)
                {
                    _stopwatch.Stop();
                }
            });
        }

        public ETAProgressBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The parameter shadows the property, so `this.` is needed to reach the setter.
        /// </summary>
        public void Show(bool IsIndeterminate)
        {
            Visibility = System.Windows.Visibility.Visible;
            this.IsIndeterminate = IsIndeterminate;
        }

        public void Hide()
        {
            Visibility = System.Windows.Visibility.Collapsed;
        }

    }

}
