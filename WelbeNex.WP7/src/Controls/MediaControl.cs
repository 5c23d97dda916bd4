/*
 * Declares two enums: the event kinds from a tap or the start, continuation and end of a hold, and
 * six transport-button kinds.
 */
using Microsoft.Phone.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WelbeNex.WP7.Controls
{
    public enum MediaControlEventType
    {
        Tap,
        HoldStarted,
        HoldContinue,
        HoldCompleted
    }
    public enum MediaControlType
    {
        Prev,
        Rewind,
        Play,
        Pause,
        FastForward,
        Next,
    }
}
