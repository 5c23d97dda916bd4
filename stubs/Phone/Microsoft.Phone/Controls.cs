// Stand-in for Microsoft.Phone.Controls of the Windows Phone 7.1 SDK: the page and the frame that
// navigates between pages (see System.Windows.Navigation), the Pivot, and the WebBrowser, which
// fetches pages through the phone's network stack (PhoneStandIn.Network).
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        /// <summary>
        /// Only Portrait exists here; the SDK's enum also has landscape values such as Landscape,
        /// LandscapeLeft and LandscapeRight.
        /// </summary>
        Portrait = 1
    }

    public enum SupportedPageOrientation
    {
        Portrait = 1
    }

    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }

        public PageOrientation Orientation { get; set; }

        public SupportedPageOrientation SupportedOrientations { get; set; }

        public event EventHandler<CancelEventArgs> BackKeyPress;

        /// <summary>The back key while this page is shown; true if the page cancelled it.</summary>
        internal bool RaiseBackKeyPress()
        {
            var args = new CancelEventArgs();
            if (BackKeyPress != null)
                BackKeyPress(this, args);
            return args.Cancel;
        }
    }

    public class ObscuredEventArgs : EventArgs
    {
    }

    public class PhoneApplicationFrame : ContentControl
    {
        public PhoneApplicationFrame()
        {
            Navigation = new NavigationService(this);
            PhoneStandIn.PhoneHost.FrameCreated(this);
        }

        internal NavigationService Navigation { get; private set; }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;
        /// <summary>
        /// This stub never raises Obscured or Unobscured; the SDK's frame raises them when, for
        /// example, the lock screen covers the app.
        /// </summary>
        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;

        internal void OnNavigated(NavigationEventArgs e)
        {
            if (Navigated != null)
                Navigated(this, e);
        }

        internal void OnNavigationFailed()
        {
            if (NavigationFailed != null)
                NavigationFailed(this, new NavigationFailedEventArgs());
        }
    }

    public class Pivot : ItemsControl
    {
        public object Title { get; set; }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class NavigatingEventArgs : CancelEventArgs
    {
        internal NavigatingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    /// <summary>Navigate raises Navigating (Cancel honoured), fetches the page, then raises Navigated.</summary>
    public class WebBrowser : Control
    {
        string html = "";
        int navigation;

        /// <summary>
        /// This is ignored and no page script runs here, while the SDK's browser runs page script
        /// when it is true.
        /// </summary>
        public bool IsScriptEnabled { get; set; }

        public Uri Source { get; private set; }

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigationEventArgs> Navigated;

        public void Navigate(Uri uri)
        {
            int id = ++navigation;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                var args = new NavigatingEventArgs(uri);
                if (Navigating != null)
                    Navigating(this, args);
                if (args.Cancel || id != navigation)
                    return;
                string page;
                try
                {
                    using (var response = await PhoneStandIn.Network.SendAsync(new HttpRequestMessage(HttpMethod.Get, uri)))
                        page = await response.Content.ReadAsStringAsync();
                }
                catch (Exception ex)
                {
                    // A failed fetch is only printed here; the SDK's browser raises
                    // NavigationFailed, an event this stub lacks.
                    Console.WriteLine("[WebBrowser] " + uri + ": " + ex.Message);
                    return;
                }
                if (id != navigation)
                    return;
                html = page;
                Source = uri;
                if (Navigated != null)
                    Navigated(this, new NavigationEventArgs(NavigationMode.New));
            }));
        }

        public void NavigateToString(string text)
        {
            int id = ++navigation;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (id != navigation)
                    return;
                html = text ?? "";
                Source = null;
                if (Navigated != null)
                    Navigated(this, new NavigationEventArgs(NavigationMode.New));
            }));
        }

        public string SaveToString()
        {
            return html;
        }

        /// <summary>The user taps the page's link with this text: the browser navigates to its address, resolved against the page's.</summary>
        internal void TapLink(string text)
        {
            foreach (Match link in Regex.Matches(html, "<a\\s[^>]*?href=[\"']([^\"']*)[\"'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                if (link.Groups[2].Value.Trim() == text)
                {
                    string href = WebUtility.HtmlDecode(link.Groups[1].Value);
                    Navigate(Source == null ? new Uri(href) : new Uri(Source, href));
                    return;
                }
            throw new ArgumentException("The page has no link " + text);
        }
    }
}
