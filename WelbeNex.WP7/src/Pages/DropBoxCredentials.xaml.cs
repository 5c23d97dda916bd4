/*
 * Page where the user links a Dropbox account. SetupOrClear works as a toggle: it either turns
 * Dropbox off in the download settings or navigates to this page. The page hosts a DropBoxControl.
 * When that control raises TokenRetrieved, the page enables Dropbox, saves the settings, navigates
 * back and raises the static DropBoxSetupComplete event.
 */
using System;
using Microsoft.Phone.Controls;

using WelbeNex.WP7.Controls;
using WelbeNex.WP7.Downloads;

namespace WelbeNex.WP7.Pages
{
    public partial class DropBoxCredentials : PhoneApplicationPage
    {
        // Declare the DropBoxSetupComplete event.
        public static event EventHandler DropBoxSetupComplete;

        // This method raises the DropBoxSetupComplete event.
        protected static void OnDropBoxSetupComplete()
        {
            // If there are any subscribers, raise the event.
            if (DropBoxSetupComplete != null)
                DropBoxSetupComplete(null, EventArgs.Empty);
        }

        /// <summary>
        /// Static, so it is shared by all instances of the page. SetupOrClear resets it to false,
        /// and it becomes true only after a token is retrieved.
        /// </summary>
        public static bool LoggedIn { get; set; }
        public static void SetupOrClear(System.Windows.Controls.Page p)
        {
            // If Dropbox is already enabled, it is disabled, the stored token is dropped and the
            // change is saved. Otherwise this page is opened so the user can sign in.
            LoggedIn = false;
            if (DownloadSettings.Current.UseDropbox)
            {
                DownloadSettings.Current.UseDropbox = false;
                DownloadSettings.Current.DropBoxToken = null;
                DownloadSettings.Current.Save();
            }
            else
            {
                p.NavigationService.Navigate(
                    new Uri("/WelbeNex.WP7;component/Pages/DropBoxCredentials.xaml", UriKind.Relative));
            }
        }
        // Constructor

        public DropBoxCredentials()
        {
            InitializeComponent();
            Helpers.SetTransition(this);

            DropBoxControl dbc = new DropBoxControl();
            ContentPanel.Children.Add(dbc);
            dbc.TokenRetrieved += new EventHandler(dbc_TokenRetrieved);
        }

        void dbc_TokenRetrieved(object sender, EventArgs e)
        {
            // The settings are saved before navigating back, so the enabled flag is persisted by
            // the time the previous page resumes.
            DownloadSettings.Current.UseDropbox = true;
            DownloadSettings.Current.Save();
            LoggedIn = true;
            NavigationService.GoBack();
            // Raised after GoBack is requested, with a null sender. Because the event is static,
            // its subscribers outlive any single instance of the page.
            OnDropBoxSetupComplete();
        }

    }
}
