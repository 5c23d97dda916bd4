/*
 * Starts the phone application and routes its lifecycle events to a single AppBase that owns the
 * background work. The App constructor builds the root frame and then creates AppBase with it.
 * AppBase cleans isolated storage, creates the download manager and may start it, and reads the
 * device id; after that the saved download settings are loaded from XML. Launch, activation,
 * deactivation and closing are forwarded to AppBase, which saves the download state and refreshes
 * the trial flag, while App itself records whether the screen is locked. Finished downloads are
 * matched to a book by path, marked in the book database and announced through BookPartDownloaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Threading;
using System.IO.IsolatedStorage;
using WelbeNex.WP7.Downloads;
using System.Net;
using WelbeNex.WP7;
using System.IO;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone;
using System.Windows.Resources;
using System.Windows.Markup;
using Microsoft.Phone.Marketplace;
using System.Diagnostics;

namespace WP7Audiobook
{
    public partial class App : Application
    {

        /// <summary>
        /// Created by InitializePhoneApplication, but it becomes RootVisual only after the first
        /// navigation completes.
        /// </summary>
        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// The order matters: the frame must exist before AppBase.CreateInstance, which takes the
        /// frame's dispatcher and subscribes to its Obscured and Unobscured events.
        /// </summary>
        public App()
        {

            UnhandledException += Application_UnhandledException;

            this.InitializeComponent();
            this.InitializePhoneApplication();

            _base = AppBase.CreateInstance(RootFrame);

            // The download settings are rebuilt from the XML that saveDownloadSettings stored. The
            // Dropbox client and zip queueing are then set for this run.
            DownloadSettings.CreateDownloadSettings(BookDataContext.ActiveSettings.DownloadSettingsXml);
            DownloadSettings.Instance.WhichDropbox = DropboxClient.Dropboxy;
            DownloadSettings.Current.SendZipToQueue = true;
        }


        /// <summary>
        /// Persists the flag at once through UpdateSettings. It is false while the app is in front
        /// and true once the app has been deactivated.
        /// </summary>
        void setScreenLocked(bool locked)
        {
            BookDataContext.ActiveSettings.ScreenLocked = locked;
            BookDataContext.UpdateSettings();
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            _base.AppLaunching();

            setScreenLocked(false);
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            _base.AppActivated(e);

            setScreenLocked(false);
        }

        /// <summary>
        /// The lock flag is saved before AppBase stops the current download and stores the download
        /// settings.
        /// </summary>
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {

            setScreenLocked(true);

            _base.AppDeactivated();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            _base.AppClosing();
        }

        /// <summary>
        /// Only breaks into an attached debugger; nothing else is done with the failure here.
        /// </summary>
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        /// <summary>
        /// Both paths mark the exception handled and queue a message box on the frame's dispatcher.
        /// When the inner exception is a WebException, its own message is shown with its type name
        /// as the title. Any other exception gets the restart warning followed by its message.
        /// </summary>
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }

            var webEx = e.ExceptionObject.InnerException as WebException;
            if (webEx != null)
            {
                // Handled is set before this handler returns, so the app keeps running; the
                // message is shown afterwards through the dispatcher.
                e.Handled = true;
                RootFrame.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(e.ExceptionObject.InnerException.Message, e.ExceptionObject.InnerException.GetType().Name, MessageBoxButton.OK);
                    }));
                return;
            }

            e.Handled = true;
            RootFrame.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var result = MessageBox.Show("Unhandled exception. You should restart the application as soon as possible." + e.ExceptionObject.Message, "Unhandled Exception", MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.OK)
                    {
                        e.Handled = true;
                    }
                }));
        }

        /// <summary>
        /// The flag makes a second call do nothing, so only one frame is created and its handlers
        /// are attached only once.
        /// </summary>
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        /// <summary>
        /// Runs on the first completed navigation: it shows the frame and then unsubscribes itself,
        /// so later navigations never reach it.
        /// </summary>
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        private bool phoneApplicationInitialized = false;
        private AppBase _base;
    }

    /// <summary>
    /// Singleton built by CreateInstance from the App constructor. It prepares download settings
    /// and storage, handles the download manager's events, and carries out the lifecycle steps that
    /// App forwards to it.
    /// </summary>
    public class AppBase
    {
        /// <summary>
        /// Null until CreateInstance runs; Instance returns it as it is.
        /// </summary>
        private static AppBase _instance;

        /// <summary>
        /// Holds "0" until the constructor's last step replaces it with the Base64 form of the
        /// device's unique id bytes.
        /// </summary>
        public string phoneId = "0";

        private AppBase(Dispatcher dispatcher, PhoneApplicationFrame rootFrame)
        {
            this.Dispatcher = dispatcher;
            // The dispatcher is also stored in the per-run settings, where other code can reach
            // it.
            CurrentInstanceSettings.Current.Dispatcher = dispatcher;

            rootFrame.Obscured += RootFrame_Obscured;
            rootFrame.Unobscured += RootFrame_Unobscured;

            var downloadSettings = DownloadSettings.Current;
            downloadSettings.DebugMode = BookDataContext.ActiveSettings.DebugMode;
            downloadSettings.SendZipToQueue = true;

            var instanceSettings = DownloadSettings.Instance;
            instanceSettings.DropBoxAppKey = "YOUR_DROPBOX_APP_KEY";
            instanceSettings.DropBoxAppSecret = "YOUR_DROPBOX_APP_SECRET";

            instanceSettings.ValidExtensions = new string[] { "zip", "xml" };


            // The trial flag is set here at startup and again on each activation.
            checkTrial();

            var isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();

            var fileNames = isolatedStorage.GetFileNames();

            // Every file whose name doesn't end in "sdf" is opened and closed once. Among those,
            // temp.bin and temp.queue1 are then deleted.
            foreach (var file in fileNames)
            {
                if (file.EndsWith("sdf"))
                {
                    continue;
                }

                var stream = isolatedStorage.OpenFile(file, System.IO.FileMode.Open);
                stream.Close();

                if (file == "temp.bin" || file == "temp.queue1")
                {
                    isolatedStorage.DeleteFile(file);
                }
            }


            var directoryNames = isolatedStorage.GetDirectoryNames();

            // Any top-level directory that holds a delete.txt marker has its contents cleared by
            // Helpers.ClearDirectory.
            foreach (var dir in directoryNames)
            {
                if (isolatedStorage.FileExists(dir + "/delete.txt"))
                {
                    Helpers.ClearDirectory(dir);
                }
            }

            // The frame is passed in, since RootVisual is not set yet when this runs from the App
            // constructor.
            DownloadManager.CreateDownloadManager(rootFrame);

            // saveDownloadSettings writes DownloadsPaused as the negation of Manager.Active. The
            // manager therefore starts here only if it was running when the app last saved.
            if (!BookDataContext.ActiveSettings.DownloadsPaused)
            {
                DownloadManager.Manager.Start();
            }

            DownloadManager.Manager.DownloadCompleted += Manager_DownloadCompleted;
            DownloadManager.Manager.DownloadAborted += new EventHandler(Manager_DownloadAborted);


            byte[] hardwareIdBytes = (byte[])Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceUniqueId");

            phoneId = Convert.ToBase64String(hardwareIdBytes);
        }

        /// <summary>
        /// Acts only when a media page is registered: it clears IsObscured and restarts the page's
        /// timer. Any exception the page throws is swallowed, so it never leaves the event.
        /// </summary>
        private void RootFrame_Unobscured(object sender, EventArgs e)
        {
            try
            {
                if (CurrentInstanceSettings.Current.ActiveMediaPage != null)
                {
                    CurrentInstanceSettings.Current.IsObscured = false;
                    CurrentInstanceSettings.Current.ActiveMediaPage.StartTimer();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counterpart of the unobscured handler: it sets IsObscured and stops the page's timer
        /// while the frame is covered, such as by the lock screen.
        /// </summary>
        private void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            try
            {
                if (CurrentInstanceSettings.Current.ActiveMediaPage != null)
                {
                    CurrentInstanceSettings.Current.IsObscured = true;
                    CurrentInstanceSettings.Current.ActiveMediaPage.StopTimer();
                }
            }
            catch
            {
            }
        }

        public void LaunchTrialFeatureTick()
        {
        }

        public void LaunchPaidFeatureTick()
        {
        }


        private Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// Picks the trial or paid hook from the flag that checkTrial last set.
        /// </summary>
        public void AppLaunching()
        {

            if (CurrentInstanceSettings.Current.IsTrial)
            {
                LaunchTrialFeatureTick();
            }
            else
            {
                LaunchPaidFeatureTick();
            }
        }

        public void AppActivated(ActivatedEventArgs e)
        {
            checkTrial();
        }

        /// <summary>
        /// Stops the transfer in flight before the download state is written.
        /// </summary>
        public void AppDeactivated()
        {

            DownloadManager.Manager.AbortCurrent();
            saveDownloadSettings();
        }

        /// <summary>
        /// Saves the same state as deactivation does, then closes the background audio player
        /// instance.
        /// </summary>
        public void AppClosing()
        {
            saveDownloadSettings();
            Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Close();
        }

        /// <summary>
        /// Copies the manager's running state, the debug flag and the serialized download settings
        /// into the active settings, then persists them with one UpdateSettings call.
        /// </summary>
        internal void saveDownloadSettings()
        {
            BookDataContext.ActiveSettings.DownloadsPaused = !DownloadManager.Manager.Active;
            BookDataContext.ActiveSettings.DebugMode = DownloadSettings.Current.DebugMode;
            BookDataContext.ActiveSettings.DownloadSettingsXml = DownloadSettings.Current.GetXmlString();

            BookDataContext.UpdateSettings();
        }

        public void AppUnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }

            var webEx = e.ExceptionObject.InnerException as WebException;
            if (webEx != null)
            {
                Application.Current.RootVisual.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show("Web Exception:" + e.ExceptionObject.InnerException);
                    }));
                return;
            }

            Application.Current.RootVisual.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var result = MessageBox.Show("Unhandled exception. You should restart the application as soon as possible." + e.ExceptionObject.Message, "Unhandled Exception", MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.OK)
                    {
                        e.Handled = true;
                    }
                }));
        }

        #region Playback Objects/Methods

        public static AppBase Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Replaces any earlier instance. The frame supplies both the dispatcher and the events
        /// that the constructor hooks.
        /// </summary>
        public static AppBase CreateInstance(PhoneApplicationFrame RootFrame)
        {
            _instance = new AppBase(RootFrame.Dispatcher, RootFrame);
            return AppBase.Instance;
        }




        /// <summary>
        /// Raised for each file of the matched book whose name equals a completed audio download,
        /// carrying that file's position in the book's file list.
        /// </summary>
        public event EventHandler<BookPartDownloadedEventArgs> BookPartDownloaded;

        private void OnBookPartDownloaded(BookInfo Book, BookFileInfo File, int Index, Stream Stream)
        {
            if (BookPartDownloaded != null)
            {
                BookPartDownloaded(this, new BookPartDownloadedEventArgs(Book, File, Index, Stream));
            }
        }



        /// <summary>
        /// Only tells the user how to remove the book; the download itself is not touched here.
        /// </summary>
        private void Manager_DownloadAborted(object sender, EventArgs e)
        {
            MessageBox.Show("To abort this download and delete the book, return to the main page, and \"Press and Hold on the title\" and select Delete");
        }


        /// <summary>
        /// A null stream returns before the queued row is removed. The type is the lowercased text
        /// after the last dot: "Part 1.MP3" has its last dot at index 6, giving "mp3". A name
        /// without a dot is used whole in lower case, so it matches no case and only the row
        /// deletion happens.
        /// </summary>
        private void Manager_DownloadCompleted(object sender, DownloadCompletedEventArgs e)
        {
            if (e.Stream == null)
            {
                return;
            }
            string type = e.Name.ToLower();
            int index = e.Name.LastIndexOf(".");
            if (index != -1)
            {
                type = e.Name.Substring(index + 1).ToLower();
            }

            // The book is found by comparing its Name with the download's Path, and this happens
            // before any database change.
            BookInfo info = getMatchingBook(e.Path);

            using (BookDataContext db = new BookDataContext())
            {
                // Deletes the queued row whose DownloadId equals the tag as an integer. If no row
                // matches, SubmitChanges runs with nothing to save.
                var removeThese = from d in db.Downloads where d.DownloadId == Convert.ToInt32(e.Tag) select d;

                var download = removeThese.FirstOrDefault();
                if (download != null)
                {
                    db.Downloads.DeleteOnSubmit(download);
                }

                db.SubmitChanges();
            }

            switch (type)
            {
                case "mp3":
                case "wma":
                    // An audio file whose path matches no book has no parts to mark.
                    if (info == null)
                    {
                        break;
                    }
                    // Each file named like the download is marked and announced, and allDownloaded
                    // is checked after that mark, so the part just finished counts. For example, a
                    // book with three files, two already downloaded, receives its third: all three
                    // are true, and the book is marked downloaded.
                    bool allDownloaded = true;

                    using (BookDataContext db = new BookDataContext())
                    {
                        var files = db.GetFilesForBook(info.BookId);

                        for (int fileIndex = 0; fileIndex < files.Count(); fileIndex++)
                        {
                            var file = files[fileIndex];
                            if (file.FileName == e.Name)
                            {
                                file.Downloaded = true;

                                OnBookPartDownloaded(info, file, fileIndex, e.Stream);

                            }




                            if (file.Downloaded == false)
                            {
                                allDownloaded = false;
                            }
                        }

                        if (allDownloaded)
                        {
                            // info came from a different, already disposed context, so the book
                            // is marked through this context, which SubmitChanges tracks.
                            db.GetBook(info.BookId).Downloaded = true;
                        }

                        db.SubmitChanges();
                    }
                    break;

                case "jpg":
                case "gif":
                case "png":

                    // Image downloads are only closed and flagged handled; no book data changes.
                    e.Stream.Close();
                    e.Handled = true;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                    }));
                    break;
            }

        }

        /// <summary>
        /// Scans all books in a short-lived context. It returns the first one whose name matches
        /// exactly, case-sensitively, or null if none does.
        /// </summary>
        private BookInfo getMatchingBook(string name)
        {
            using (var db = new BookDataContext())
            {
                foreach (var info in db.Books)
                {
                    if (info.Name == name)
                    {
                        return info;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the store license. In debug mode, the saved DebugIsTrial setting replaces the
        /// license result.
        /// </summary>
        internal void checkTrial()
        {
            LicenseInformation license = new LicenseInformation();

            CurrentInstanceSettings.Current.IsTrial = license.IsTrial();

            if (DownloadSettings.Current.DebugMode)
            {
                CurrentInstanceSettings.Current.IsTrial = BookDataContext.ActiveSettings.DebugIsTrial;
            }
        }

        #endregion
    }

    /// <summary>
    /// Lazily created state for the current run, shared by AppBase and the pages. UseDropbox starts
    /// as true.
    /// </summary>
    public class CurrentInstanceSettings
    {
        private static CurrentInstanceSettings _current;

        public bool IsTrial { get; set; }

        public bool IsFree { get; set; }

        /// <summary>
        /// While this is set, obscuring and uncovering the frame stop and restart this page's
        /// timer.
        /// </summary>
        public WP7Audiobook.Pages.MediaPage ActiveMediaPage { get; set; }

        public bool AutostartPlayback { get; set; }
        public bool IsObscured { get; set; }
        public Dispatcher Dispatcher { get; set; }

        public bool UseDropbox { get; set; }

        public static CurrentInstanceSettings Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new CurrentInstanceSettings();
                    _current.UseDropbox = true;
                }
                return _current;
            }
        }
    }


    /// <summary>
    /// Carries the finished part, its index in the book's file list and the downloaded stream to
    /// BookPartDownloaded handlers.
    /// </summary>
    public class BookPartDownloadedEventArgs : EventArgs
    {
        public BookInfo Book { get; private set; }
        public BookFileInfo File { get; private set; }
        public int Index { get; private set; }

        public Stream Stream { get; private set; }

        public BookPartDownloadedEventArgs(BookInfo Book, BookFileInfo File, int Index, Stream Stream)
        {
            this.Book = Book;
            this.File = File;
            this.Index = Index;
            this.Stream = Stream;
        }
    }
}
