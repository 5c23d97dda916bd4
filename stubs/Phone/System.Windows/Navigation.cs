// Stand-in for System.Windows.Navigation and System.Windows.Controls.Page of Silverlight for
// Windows Phone 7.1: a page's NavigationService is its frame's; navigation runs queued on the UI
// thread, maps "/Pages/X.xaml?a=b" (or "/Assembly;component/...") to its XAML's x:Class and keeps
// the back stack of page instances.
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace System.Windows.Navigation
{
    /// <summary>
    /// Only New and Back here; Silverlight also has Forward and Refresh.
    /// </summary>
    public enum NavigationMode
    {
        New,
        Back
    }

    /// <summary>
    /// Carries only NavigationMode; Silverlight's also gives the Uri and the Content navigated to.
    /// </summary>
    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(NavigationMode mode)
        {
            NavigationMode = mode;
        }

        public NavigationMode NavigationMode { get; private set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    /// <summary>
    /// No Uri here, unlike Silverlight's, which carries the target Uri beside NavigationMode.
    /// </summary>
    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        internal NavigatingCancelEventArgs(NavigationMode mode)
        {
            NavigationMode = mode;
        }

        public NavigationMode NavigationMode { get; private set; }
    }

    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);

    /// <summary>
    /// Empty here, where Silverlight's carries Exception, Uri and Handled; Go calls
    /// frame.OnNavigationFailed and then rethrows the page's construction error itself instead of
    /// handing it over in these arguments.
    /// </summary>
    public class NavigationFailedEventArgs : EventArgs
    {
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public sealed class NavigationService
    {
        readonly PhoneApplicationFrame frame;
        readonly Stack<KeyValuePair<Uri, Page>> backStack = new Stack<KeyValuePair<Uri, Page>>();

        internal NavigationService(PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public event NavigatedEventHandler Navigated;
        public event NavigatingCancelEventHandler Navigating;

        public bool CanGoBack { get { return backStack.Count > 0; } }

        internal Uri CurrentSource { get; private set; }

        internal Page CurrentPage { get { return frame.Content as Page; } }

        public bool Navigate(Uri source)
        {
            frame.Dispatcher.BeginInvoke(new Action(() => Go(source, NavigationMode.New)));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
                throw new InvalidOperationException("No entries in back stack");
            frame.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (CanGoBack)
                    Go(backStack.Peek().Key, NavigationMode.Back);
            }));
        }

        void Go(Uri uri, NavigationMode mode)
        {
            var old = CurrentPage;
            var navigating = new NavigatingCancelEventArgs(mode);
            if (Navigating != null)
                Navigating(this, navigating);
            if (old != null && !navigating.Cancel)
                old.OnNavigatingFrom(navigating);
            if (navigating.Cancel)
                return;

            Page page;
            if (mode == NavigationMode.Back)
                page = backStack.Pop().Value;
            else
            {
                try
                {
                    page = CreatePage(uri);
                }
                catch (Exception ex)
                {
                    if (ex is TargetInvocationException && ex.InnerException != null)
                        ex = ex.InnerException;
                    frame.OnNavigationFailed();
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                    return;
                }
                page.NavigationService = this;
                page.NavigationContext = new NavigationContext(ParseQuery(uri));
                if (old != null)
                    backStack.Push(new KeyValuePair<Uri, Page>(CurrentSource, old));
            }

            CurrentSource = uri;
            frame.Content = page;
            var navigated = new NavigationEventArgs(mode);
            if (Navigated != null)
                Navigated(this, navigated);
            frame.OnNavigated(navigated);
            if (old != null)
            {
                old.OnNavigatedFrom(navigated);
                old.RaiseUnloaded();
            }
            PhoneStandIn.PhoneHost.ShowPage(uri);
            frame.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (frame.Content == page)
                    page.RaiseLoaded();
            }));
            page.OnNavigatedTo(navigated);
        }

        /// <summary>Leaving the app (Start, or back from the first page): the current page is told it goes away.</summary>
        internal void LeaveApp(NavigationMode mode)
        {
            var page = CurrentPage;
            if (page == null)
                return;
            page.OnNavigatingFrom(new NavigatingCancelEventArgs(mode));
            page.OnNavigatedFrom(new NavigationEventArgs(mode));
        }

        /// <summary>Coming back to the app after Deactivated: the current page is navigated to again.</summary>
        internal void ReturnToApp()
        {
            var page = CurrentPage;
            if (page != null)
                page.OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        /// <summary>Creates the x:Class of the XAML the URI names (in the app's assembly, or the one named by ";component/").</summary>
        static Page CreatePage(Uri uri)
        {
            if (Application.Current == null)
                throw new InvalidOperationException("No application to navigate in");
            var type = System.Windows.Markup.XamlLoader.ClassOf(uri, Application.Current.GetType().Assembly);
            if (type == null || !typeof(Page).IsAssignableFrom(type))
                throw new InvalidOperationException("The XAML of '" + uri + "' has no page class.");
            return (Page)Activator.CreateInstance(type);
        }

        static IDictionary<string, string> ParseQuery(Uri uri)
        {
            var result = new Dictionary<string, string>();
            string s = uri.OriginalString;
            int query = s.IndexOf('?');
            if (query < 0)
                return result;
            foreach (var pair in s.Substring(query + 1).Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                result[Uri.UnescapeDataString(name)] = Uri.UnescapeDataString(value);
            }
            return result;
        }
    }
}

namespace System.Windows.Controls
{
    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }
    }
}
