// Stand-in for System.Windows.Input of Silverlight for Windows Phone 7.1: the key, mouse and
// manipulation event arguments the project handles (raised by the host's user actions).
namespace System.Windows.Input
{
    public enum Key
    {
        Unknown = 255,
        Enter = 3
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
        public int PlatformKeyCode { get; internal set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseButtonEventArgs : RoutedEventArgs
    {
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public sealed class ManipulationStartedEventArgs : RoutedEventArgs
    {
    }

    public sealed class ManipulationDeltaEventArgs : RoutedEventArgs
    {
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
    }
}
