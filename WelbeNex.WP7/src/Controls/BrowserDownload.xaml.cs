/*
 * An embedded browser that also intercepts links to downloadable files and lists the links on each
 * page as quick links. wbDownload_Navigating routes each navigation. about:home shows the HTML
 * string, about:debug toggles debug mode, and URLs with a valid download extension go to
 * startDownload, with the navigation cancelled. wbDownload_Navigated parses the loaded page with a
 * regex into QuickLink entries, and the picker's selection handler navigates to the chosen one.
 * The navigateInProgress and navigatingBack flags decide when the page being left is pushed onto
 * history.
 */
using System;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelbeNex.WP7.Downloads;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace WelbeNex.WP7.Controls
{
    public partial class BrowserDownload : BaseDownloadControl
    {
        private PhoneApplicationPage _parent;

        private string _html;
        public string HTML
        {
            get
            {
                return _html;
            }
            set
            {
                // Only stores the value; the page shown changes the next time about:home is
                // handled.
                if(_html!=value)
                {
                    _html = value;
                }
            }
        }

        /// <summary>
        /// Captures a double-quoted href and the link text, so `&lt;a class="x"
        /// href="p.html"&gt;Next&lt;/a&gt;` gives url "p.html" and desc "Next". Without Singleline,
        /// the lazy parts do not cross line breaks, so an anchor spread over several lines is
        /// missed.
        /// </summary>
        private Regex _hrefRegex = new Regex( "<a.*?href=\"(?<url>.*?)\".*?>(?<desc>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled );
        /// <summary>
        /// Set by the first Navigating event of a navigation and cleared on Navigated or when a
        /// download is intercepted, so a single navigation pushes history at most once.
        /// </summary>
        private bool navigateInProgress;
        /// <summary>
        /// Set by the Back quick link so that the navigation it starts does not push the current
        /// page again.
        /// </summary>
        private bool navigatingBack;

        private Stack<Uri> history=new Stack<Uri>();

        public BrowserDownload()
        {
            InitializeComponent();
            wbDownload.Loaded += new RoutedEventHandler( wbDownload_Loaded );
            wbDownload.Navigating += new EventHandler<NavigatingEventArgs>( wbDownload_Navigating );
            wbDownload.Navigated += new EventHandler<System.Windows.Navigation.NavigationEventArgs>(wbDownload_Navigated);
            wbDownload.IsScriptEnabled = true;

        }

        void wbDownload_Navigated( object sender, System.Windows.Navigation.NavigationEventArgs e )
        {
            if ( DownloadSettings.Current.DebugMode )
            {
                // Debug mode reveals the quick-link picker; this handler never hides it.
                lpQuickLinks.Visibility = Visibility.Visible;
            }

            navigateInProgress = false;
            this.pbDownload.Visibility = Visibility.Collapsed;
            wbDownload.Visibility = Visibility.Visible;
            // SaveToString returns the markup of the page as currently loaded, which is what the
            // regex scans.
            string source = wbDownload.SaveToString();

            List<QuickLink> links = new List<QuickLink>();
            // The header entry has an empty Url, which the selection handler ignores.
            links.Add( new QuickLink( "Quick Links","") );

            if ( history.Count > 0 )
            {
                links.Add( new QuickLink( "Back", "about:back" ) );
            }

            MatchCollection matches = _hrefRegex.Matches( source );
            foreach ( Match match in matches )
            {
                ApplicationBarMenuItem ab = new ApplicationBarMenuItem( match.Groups[ "desc" ].Value );
                
                string url = match.Groups["url"].Value;
                

                // Audio links ending in mp3 or wma are left out of the list.
                if ( url.EndsWith( "mp3", StringComparison.OrdinalIgnoreCase ) )
                    continue;
                if ( url.EndsWith( "wma", StringComparison.OrdinalIgnoreCase ) )
                    continue;

                // The href is stored as written and may be relative; it is resolved against the
                // current page when selected.
                links.Add( new QuickLink( match.Groups[ "desc" ].Value, match.Groups[ "url" ].Value ) );
            }

            if ( lpQuickLinks.SelectedIndex!=-1 )
            {
                lpQuickLinks.SelectedIndex = 0;
            }
            lpQuickLinks.ItemsSource = links;
            // Selecting the header entry leaves the picker on an item that triggers no navigation.
            lpQuickLinks.SelectedIndex = 0;

        }

        void wbDownload_Navigating(object sender, NavigatingEventArgs e)
        {
            if ( !navigateInProgress )
            {
                navigateInProgress = true;
                if ( navigatingBack )
                {
                    navigatingBack = false;
                }
                else if ( wbDownload.Source != null && !DownloadSettings.Instance.CheckForValidExtension( e.Uri.ToString() ) )
                {
                    // The page being left is kept for the Back quick link; a file link leaves no page.
                    history.Push( wbDownload.Source );
                }
            }
            

            // Lowercased only for the comparisons; the download uses the original casing of e.Uri.
            string url = e.Uri.ToString().ToLower();
            if ( url == "about:home")
            {
                showHome();
                e.Cancel = true;
            }
            else if ( url == "about:debug" )
            {
                DownloadSettings.Current.DebugMode = !DownloadSettings.Current.DebugMode;
                MessageBox.Show( "Debug Setting:" + DownloadSettings.Current.DebugMode );
                e.Cancel = true;
                // After cancelling, the browser goes home, which passes through the about:home
                // branch above.
                tbUri.Text = "about:home";
                navigateToUrl();
            }
            else if ( DownloadSettings.Instance.CheckForValidExtension( url ) )
            {
                startDownload( e.Uri.ToString(), this.eta );
                // No Navigated event follows a cancelled navigation, so the flag is cleared here.
                e.Cancel = true;
                navigateInProgress = false;
            }
            else
            {
                // Any other URL loads normally, and the bar is hidden again in
                // wbDownload_Navigated.
                this.pbDownload.Visibility = Visibility.Visible;
                pbDownload.IsIndeterminate = true;
            }
        }
        private void abBtnGo_Click(object sender, EventArgs e)
        {
            navigateToUrl();
        }

        private void btnGo_Click( object sender, RoutedEventArgs e )
        {
            navigateToUrl();
        }

        private void btnHome_Click( object sender, EventArgs e )
        {
            tbUri.Text = "about:home";
            navigateToUrl();
        }

        private void wbDownload_Loaded( object sender, RoutedEventArgs e )
        {
            //Find parent page
            FrameworkElement element = this;
            // Walks up the visual tree to the nearest Page; _parent stays null if none is found or
            // it is not a PhoneApplicationPage.
            while ( element != null && !( element is Page ) )
            {
                element = VisualTreeHelper.GetParent( element ) as FrameworkElement;
            }

            _parent = element as PhoneApplicationPage;
            string startPage = "";
            if ( string.IsNullOrEmpty( startPage ) )
            {
                tbUri.Text = "about:home";
            }
            else
            {
                tbUri.Text = startPage;
            }

            // The first navigation starts once the browser control has loaded.
            btnGo_Click( this, new RoutedEventArgs() );
        }

        private void showHome()
        {
            // With no HTML set, about:home is cancelled and nothing is shown.
            if ( !string.IsNullOrEmpty( HTML ) )
            {
                wbDownload.NavigateToString( HTML );
            }
        }

        private void tbUri_KeyDown( object sender, System.Windows.Input.KeyEventArgs e )
        {
            // Accepts either the Enter key or platform key code 10.
            if ( e.Key == System.Windows.Input.Key.Enter || e.PlatformKeyCode == 10 )
            {
                navigateToUrl();
            }
        }

        private void navigateToUrl()
        {
            try
            {
                string uri = tbUri.Text;
                if ( !uri.StartsWith( "http://" ) && !uri.StartsWith( "https://" ) && !uri.StartsWith("about:") )
                {
                    uri = "http://" + uri;
                }
                wbDownload.Navigate( new Uri( uri ) );

                DownloadSettings.Instance.CheckForValidExtension( tbUri.Text );
            }
            catch ( Exception ex )
            {
                // Text that cannot form a Uri throws here, and the message is shown to the user.
                MessageBox.Show( ex.Message );
            }
        }

        private void btnCancel_Click( object sender, RoutedEventArgs e )
        {
            if(_client!=null)
            {
                _client.CancelAsync();
            }
        }

        WebClient _client;

        private void lpQuickLinks_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            QuickLink link = lpQuickLinks.SelectedItem as QuickLink;
            if ( link != null && link.Url != "" )
            {
                if ( link.Url == "about:back" )
                {
                    navigatingBack = true;
                    // Back is only listed when history is non-empty, so Pop has an entry to
                    // return.
                    Uri back=history.Pop();
                    tbUri.Text = back.ToString();
                    navigateToUrl();
                }
                else
                {
                    tbUri.Text = link.Url;
                    if ( wbDownload.Source != null )
                    {
                        Uri newUri = new Uri( wbDownload.Source, link.Url );
                        tbUri.Text = newUri.ToString();
                    }
                    navigateToUrl();
                }
            }
        }
    }

    /// <summary>
    /// One entry in the quick-link picker; ToString returns Display, so the list shows the link
    /// text.
    /// </summary>
    public class QuickLink
    {
        public string Display { get; set; }
        public string Url { get; set; }
        public QuickLink( string Display, string Url )
        {
            this.Display = Display;
            this.Url = Url;
        }

        public override string ToString()
        {
            return Display;
        }
    }
}
