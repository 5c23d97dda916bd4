// Stand-in for Microsoft.Phone.Shell of the Windows Phone 7.1 SDK: the application bar, the
// system tray's progress indicator, the start screen's tiles and PhoneApplicationService with the
// four lifecycle events, which the phone host (PhoneStandIn.PhoneHost) raises.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        /// <summary>
        /// Only Buttons is declared here; the SDK's IApplicationBar also has MenuItems, IsVisible,
        /// IsMenuEnabled and Opacity.
        /// </summary>
        IList Buttons { get; }
    }

    [System.Windows.Markup.ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        /// <summary>
        /// The buttons have no limit here; the SDK's application bar throws when more than four are
        /// added.
        /// </summary>
        readonly ArrayList buttons = new ArrayList();
        readonly ArrayList menuItems = new ArrayList();

        public ApplicationBar()
        {
            IsVisible = true;
            IsMenuEnabled = true;
        }

        public bool IsVisible { get; set; }
        public bool IsMenuEnabled { get; set; }
        public IList Buttons { get { return buttons; } }
        public IList MenuItems { get { return menuItems; } }
    }

    public class ApplicationBarIconButton
    {
        public ApplicationBarIconButton()
        {
            IsEnabled = true;
        }

        public Uri IconUri { get; set; }
        public string Text { get; set; }
        public bool IsEnabled { get; set; }

        public event EventHandler Click;

        internal void RaiseClick()
        {
            if (IsEnabled && Click != null)
                Click(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem()
        {
            IsEnabled = true;
        }

        public ApplicationBarMenuItem(string text) : this()
        {
            Text = text;
        }

        public string Text { get; set; }
        public bool IsEnabled { get; set; }

        public event EventHandler Click;

        internal void RaiseClick()
        {
            if (IsEnabled && Click != null)
                Click(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// This indicator lacks the Text and Value that the SDK's indicator has.
    /// </summary>
    public class ProgressIndicator : DependencyObject
    {
        public bool IsVisible { get; set; }
        public bool IsIndeterminate { get; set; }
    }

    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));
        public static readonly DependencyProperty ProgressIndicatorProperty =
            DependencyProperty.RegisterAttached("ProgressIndicator", typeof(ProgressIndicator), typeof(SystemTray), null);
    }

    public class StandardTileData
    {
        public string Title { get; set; }
        public Uri BackgroundImage { get; set; }
    }

    /// <summary>The app's tiles on the start screen: the first is the app's own, the others are pinned pages.</summary>
    public sealed class ShellTile
    {
        static readonly List<ShellTile> tiles = new List<ShellTile>();

        ShellTile(Uri navigationUri)
        {
            NavigationUri = navigationUri;
        }

        public Uri NavigationUri { get; private set; }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get
            {
                lock (tiles)
                    return tiles.ToArray();
            }
        }

        public static void Create(Uri navigationUri, StandardTileData initialData)
        {
            if (navigationUri == null || navigationUri.IsAbsoluteUri)
                throw new ArgumentException("A tile needs a relative navigation URI.", "navigationUri");
            lock (tiles)
            {
                foreach (var tile in tiles)
                    if (tile.NavigationUri == navigationUri)
                        throw new InvalidOperationException("Tiles can only be created once per navigation URI.");
                tiles.Add(new ShellTile(navigationUri));
            }
            // initialData is only printed and the app goes on running; on the phone, Create shows
            // the start screen and the app is deactivated.
            Console.WriteLine("[Tile] pinned " + navigationUri + (initialData != null && initialData.Title != null ? " \"" + initialData.Title + "\"" : ""));
        }

        public void Delete()
        {
            lock (tiles)
            {
                if (tiles.Count > 0 && tiles[0] == this)
                    throw new InvalidOperationException("The application's own tile cannot be deleted.");
                tiles.Remove(this);
            }
            Console.WriteLine("[Tile] removed " + NavigationUri);
        }

        /// <summary>A fresh start screen holding only the app's own tile.</summary>
        internal static void Reset()
        {
            lock (tiles)
            {
                tiles.Clear();
                tiles.Add(new ShellTile(new Uri("/", UriKind.Relative)));
            }
        }
    }

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public sealed class LaunchingEventArgs : EventArgs
    {
    }

    public sealed class ActivatedEventArgs : EventArgs
    {
    }

    public sealed class DeactivatedEventArgs : EventArgs
    {
    }

    public sealed class ClosingEventArgs : EventArgs
    {
    }

    /// <summary>Created by App.xaml (ApplicationLifetimeObjects); the host raises its events.</summary>
    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
            ApplicationIdleDetectionMode = IdleDetectionMode.Enabled;
        }

        public static PhoneApplicationService Current { get; private set; }

        /// <summary>
        /// This service has no State dictionary; the SDK's service keeps one for data across
        /// deactivation.
        /// </summary>
        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void RaiseLaunching()
        {
            if (Launching != null)
                Launching(this, new LaunchingEventArgs());
        }

        internal void RaiseClosing()
        {
            if (Closing != null)
                Closing(this, new ClosingEventArgs());
        }

        internal void RaiseActivated()
        {
            if (Activated != null)
                Activated(this, new ActivatedEventArgs());
        }

        internal void RaiseDeactivated()
        {
            if (Deactivated != null)
                Deactivated(this, new DeactivatedEventArgs());
        }
    }
}
