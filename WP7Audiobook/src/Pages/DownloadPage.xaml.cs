/*
 * Hosts the download pivot, where books come from the web, the Librivox browser or a background
 * queue, and decides what to do with each finished download. A zip file is handed to the
 * HandleDownloadedFile page by storing its name and stream in DownloadSettings.Instance before
 * navigating there. An RSS feed or an XML book manifest is turned into a book and passed to
 * DownloadHelper.downloadBook. The application bar's first button mirrors and toggles the shared
 * DownloadManager, and download settings are saved whenever the page is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using WelbeNex.WP7.Downloads;

using WelbeNex.WP7;
using System.IO;
using System.Xml.Serialization;

using AudiobookHelper.BookSchema;
using WelbeNex.WP7.Controls;

namespace WP7Audiobook.Pages
{
    public partial class DownloadPage : PhoneApplicationPage
    {
      /// <summary>
      /// Created by Helpers.AddAdControl, which may return null; only a non-null control is added
      /// to the layout.
      /// </summary>
      private Microsoft.Advertising.Mobile.UI.AdControl _ads;
      /// <summary>
      /// First application bar button; its icon shows play while the download manager is stopped
      /// and pause while it runs.
      /// </summary>
      Microsoft.Phone.Shell.ApplicationBarIconButton _button;

      public static bool GoBack
      {
        get;
        set;
      }

        // Constructor
        public DownloadPage()
        {
            InitializeComponent();
            WelbeNex.WP7.Helpers.SetTransition(this);
            // The icon set in XAML is kept only while the download manager is active; otherwise it
            // is switched to play.
            _button = this.ApplicationBar.Buttons[0] as Microsoft.Phone.Shell.ApplicationBarIconButton;
            if (!DownloadManager.Manager.Active)
              _button.IconUri = new Uri("/Images/dark/appbar.transport.play.rest.png", UriKind.Relative);

            _ads = Helpers.AddAdControl();
            if (_ads != null)
            {
              // Places the ad in row 1 of LayoutRoot, with -12 side margins that widen it by 12
              // pixels on each side.
              _ads.SetValue(Grid.RowProperty, 1);
              _ads.SetValue(FrameworkElement.MarginProperty, new Thickness(-12, 0, -12, 0));
              this.LayoutRoot.Children.Add(_ads);
            }
            dldPivot.UseDropBox = CurrentInstanceSettings.Current.UseDropbox;
            // The Librivox tab goes before the web tab and the background queue tab after it.
            dldPivot.PivotItemsBeforeWeb.Add("Librivox", new Controls.LibrivoxBrowser());
            dldPivot.PivotItemsAfterWeb.Add("Background Queue", new Controls.DownloadQueue_Mango());
        }

      protected override void OnNavigatedFrom(NavigationEventArgs e)
      {
        // Persists download settings every time the page is left, including the forward navigation
        // to HandleDownloadedFile.
        AppBase.Instance.saveDownloadSettings();
        base.OnNavigatedFrom(e);
      }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
      }

      private void setBrowserDefault(DownloadPivotControl pivot)
      {
        // HTML shown in the pivot's browser before any URL is entered; body and html are opened
        // here and closed at the end so the debug links can go in between.
        string defaultPage =
          @"
<html>
<head>
<meta name=""viewport"" content=""width=480"" /> 
</head>
<body>
Enter a url for a packaged audiobook above. <br />
Please see the info page for more details.
";
        // In debug mode a list of sample links is appended for testing downloads.
        if (DownloadSettings.Current.DebugMode)
        {
          defaultPage += @"<br />
            <a href=""https://testhost.example/TestWebSite/darkside2/Dark%20Side%20Of%20The%20Moon.xml"">Dark Side of the Moon - XML</a><br />
            <a href=""https://testhost.example/TestWebSite/darkside.zip"">Dark Side of the Moon - Zip</a><br />
            <a href=""https://testhost.example/TestWebSite/fivehundred.zip"">Five Hundred Years After</a><br />
            <a href=""https://192.168.0.4/TestWebSite/fivehundred.zip"">Five Hundred Years After (local ip)</a><br />
            <a href=""https://testhost.example/TestWebSite"">WHS</a><br />
            <a href=""http://192.168.0.2:5050"">Local Site</a><br />
            <a href=""http://whs/testwebsite/fivehundred/book.xml"">500 - xml manifest</a><br />
            <a href=""http://whs/testwebsite/alice_in_wonderland_librivox_64kb_mp3.zip"">Alice</A><br />
            <a href=""http://librivox.org/bookfeeds/the-hunting-of-the-snark-by-lewis-carroll.xml"">Snark as RSS</a><br />
            <a href=""http://testhost.example/testwebsite/books/roe/roe%20-%20test.xml"">RoE (Small Files)</a><br />
            <a href=""http://testhost.example/testwebsite/books/Snow%20Crash/snow%20crash.xml"">Snow Crash</a><br />
            <a href=""http://testhost.example/testwebsite/books/snow%20Crash%20-%20medium/snow%20Crash%20-%20medium.xml"">Snow Crash - Medium</a><br />
            <a href=""http://testhost.example/testwebsite/books/Snow%20Crash%20-%20Large/Snow%20Crash%20-%20Large.xml"">Snow Crash - Single File</a><br />
"
;

        }
        defaultPage +=
@"</body>";
        pivot.HTML = defaultPage;
      }
      #region event handlers - UI

      /// <summary>
      /// Chooses a handler by the download's name and content: names ending in zip go to the zip
      /// page, content starting with &lt;rss is read as a feed, and anything else is deserialized
      /// as a book manifest. Any exception shows a message box, using the exception's own text only
      /// for DownloadFileException, and then closes the stream.
      /// </summary>
      private async void dldPivot_DownloadCompleted(object sender, DownloadCompletedEventArgs e)
      {
        pi.IsVisible = true;
        if (e.Name.EndsWith("zip", StringComparison.OrdinalIgnoreCase))
        {
          // HandleDownloadedFile.OnNavigatedTo reads Name and Stream, so both must be set before
          // Navigate is called.
          Dispatcher.BeginInvoke(() => {
            DownloadSettings.Instance.Name = e.Name;
            DownloadSettings.Instance.Stream = e.Stream;
            this.NavigationService.Navigate(new Uri("/Pages/HandleDownloadedFile.xaml", UriKind.Relative));
          });
        }
        else
        {
          // The whole stream is read as text to detect its format, then rewound so the RSS path or
          // the XmlSerializer can read it again from the start.
          var sr = new System.IO.StreamReader(e.Stream);
          var content = sr.ReadToEnd();
          e.Stream.Position = 0;
          try
          {
            // Leading whitespace is ignored, so a feed that starts with a blank line is still
            // recognised; the comparison is case-sensitive.
            if (content.Trim().StartsWith("<rss"))
            {
              var book = DownloadHelper.populateBookFromRss(e.Source, content);
              await DownloadHelper.downloadBook(Dispatcher, book, e.Source, e.Stream);
            }
            else
            {
              var serializer = new XmlSerializer(typeof(book));
              if (e.Stream != null)
              {
                var b = serializer.Deserialize(e.Stream) as book;
                if (b != null)
                {
                  // A manifest with no files, or whose first file has size 0, is rejected; only
                  // the first file's size is checked.
                  if (b.Files.Length == 0)
                    throw new DownloadFileException("No files found!");

                  if (b.Files[0].Size == 0)
                    throw new DownloadFileException("This manifest file is incomplete. Please use the updated Helper Web Server at http://www.helper.example/WP7Helper to create an updated manifest file");
                  await DownloadHelper.downloadBook(Dispatcher, b, e.Source, e.Stream);
                }
                else
                  throw new DownloadFileException("Can't parse XML manifest file.");
              }
            }
          }
          catch (Exception ex)
          {
            string message = "The downloaded file was not a valid book file";
            var doex = ex as DownloadFileException;
            if (doex != null)
              message = doex.Message;
            // The message box and the stream close run on the UI thread; a failure while closing
            // is ignored.
            Dispatcher.BeginInvoke(() =>
            {
              MessageBox.Show(message);
              try
              {
                e.Stream.Close();
              }
              catch { }
            });
          }
        }
        // Runs after either branch; for a zip file this happens right after the navigation has
        // been queued.
        pi.IsVisible = false;
      }


        /// <summary>
        /// Returns the text after the last occurrence of c, e.g. "a/b/c.mp3" with '/' gives
        /// "c.mp3"; if c does not occur the string is returned unchanged.
        /// </summary>
        private string trimToLastChar(string s, char c)
        {
            int idx = s.LastIndexOf(c);
            if (idx != -1)
            {
                return s.Substring(idx + 1);
            }
            return s;
        }

        private void bdControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Fills the pivot's browser with the default page once the control has loaded.
        /// </summary>
        private void DownloadPivotControl_Loaded(object sender, RoutedEventArgs e)
        {
            var dlControl = sender as DownloadPivotControl;
            setBrowserDefault(dlControl);
        }

        #endregion

        private void pause_Click(object sender, EventArgs e)
        {
          // Stopping also aborts the transfer in progress, while starting only restarts the
          // manager; the icon then shows the action the next tap will take.
          if (DownloadManager.Manager.Active)
          {
            _button.IconUri = new Uri("/Images/dark/appbar.transport.play.rest.png", UriKind.Relative);
            DownloadManager.Manager.Stop();
            DownloadManager.Manager.AbortCurrent();
          }
          else
          {
            _button.IconUri = new Uri("/Images/dark/appbar.transport.pause.rest.png", UriKind.Relative);
            DownloadManager.Manager.Start();

          }
        }

        private void dldPivot_ZipFileRequested(object sender, DownloadCompletedEventArgs e)
        {
            string url = e.Source.AbsoluteUri;
            if (url.Contains(@"/files/dropbox"))
            {
                int idx = url.IndexOf(@"/files/dropbox");
                string name = url.Substring(idx + "/files/dropbox".Length);
                idx = name.IndexOf("?");
                if (idx != -1)
                    name = name.Substring(0, idx);
                url = @"dropbox://" + name;
            }

            int slash = url.LastIndexOf(@"/");
            string s = "";
            if (slash != -1)
            {
                s = url.Substring(slash);
            }

          // Whatever the URL, the request ends with a message saying that zip downloads are
          // disabled.
          this.Dispatcher.BeginInvoke(() => MessageBox.Show("Zip downloads disabled"));
        }
    }

    /// <summary>
    /// Carries a message meant for the user. dldPivot_DownloadCompleted shows it in place of the
    /// generic error text.
    /// </summary>
    public class DownloadFileException : Exception
    {
        public DownloadFileException(String Message) : base(Message) { }
    }
}
