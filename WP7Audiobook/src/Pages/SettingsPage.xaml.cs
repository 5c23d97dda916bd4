/*
 * Settings page that fills its controls from BookDataContext.ActiveSettings when first navigated
 * to, and copies the control values back and calls BookDataContext.UpdateSettings when navigated
 * away from. The skip-length picker is built from DefaultMarkerInfo entries, and the stored value
 * is found in that list by value equality on MarkerTime. Back navigation skips the reload, so
 * values the user has changed are not overwritten. Separate handlers set up or clear the Dropbox
 * credentials.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using WelbeNex.WP7;
using WelbeNex.WP7.Controls;
using WelbeNex.WP7.Downloads;
using WP7Audiobook.Settings;


namespace WP7Audiobook.Pages
{
    public partial class SettingsPage : global::Microsoft.Phone.Controls.PhoneApplicationPage
    {
        private List<DefaultMarkerInfo> MarkerList;

        public SettingsPage()
        {
            // The resource has to be added before InitializeComponent so that it already exists
            // when the XAML is loaded.
            Resources.Add("appSettings", BookDataContext.ActiveSettings);
            InitializeComponent();
            WelbeNex.WP7.Helpers.SetTransition(this);
            this.Loaded += SettingsPage_Loaded;

            if (CurrentInstanceSettings.Current.UseDropbox) { cdc.Visibility = Visibility.Visible; }
            else { cdc.Visibility = Visibility.Collapsed; }
        }

        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The page instance keeps its control state from the first visit, so nothing is
            // rebuilt here.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back) { return; } //return if back is pressed

            // The result is 12 choices in seconds: 0, 30, 60 through 300 in steps of 60, and 600
            // through 1800 in steps of 300.
            MarkerList = new List<DefaultMarkerInfo>();
            MarkerList.Add(new DefaultMarkerInfo(0)); //evenly space markers
            MarkerList.Add(new DefaultMarkerInfo(30)); //every 30 seconds
            for (int i = 1; i <= 5; i++) //every x minutes
            {
                MarkerList.Add(new DefaultMarkerInfo(i * 60));
            }
            for (int i = 10; i <= 30; i=i+5) //every x minutes, from 10 to 30
            {
                MarkerList.Add(new DefaultMarkerInfo(i * 60));
            }

            // IndexOf matches through DefaultMarkerInfo.Equals. For example, a SkipLength of 900
            // gives index 8, and a value that is not among the choices gives -1.
            int indexValue = MarkerList.IndexOf(new DefaultMarkerInfo(BookDataContext.ActiveSettings.SkipLength));

            lpMarkers.ItemsSource = MarkerList;
            lpMarkers.SelectedIndex = indexValue;

            if (DownloadSettings.Current.UseDropbox)
            {
                cbDropbox.IsEnabled = true;
            }

            lpSkipBack.SelectedItem = Convert.ToString(BookDataContext.ActiveSettings.SkipBackDuration);
            tsLockControls.IsChecked = BookDataContext.ActiveSettings.HideMediaControls;
            tsDisableExitConfirmation.IsChecked = BookDataContext.ActiveSettings.DisableExitPrompt;
            // The stored value is a nullable bool, and null shows as unchecked.
            tsHideMediaPageTitle.IsChecked = BookDataContext.ActiveSettings.HideMediaPageTitle ?? false;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // The selected item is assumed to be a DefaultMarkerInfo; if nothing is selected,
            // markerInfo is null and the stored SkipLength is kept.
            DefaultMarkerInfo markerInfo = lpMarkers.SelectedItem as DefaultMarkerInfo;
            // The selected item is assumed to be a DefaultMarkerInfo. If nothing is selected,
            // markerInfo is null and the stored SkipLength is kept.
            if (markerInfo != null) { BookDataContext.ActiveSettings.SkipLength = markerInfo.MarkerTime; }
            BookDataContext.ActiveSettings.HideMediaControls = tsLockControls.IsChecked ?? false;
            BookDataContext.ActiveSettings.DisableExitPrompt = tsDisableExitConfirmation.IsChecked ?? false;
            BookDataContext.ActiveSettings.HideMediaPageTitle = tsHideMediaPageTitle.IsChecked;
            BookDataContext.ActiveSettings.SkipBackDuration = Convert.ToInt32(lpSkipBack.SelectedItem);
            // This is called once, after every field has been copied.
            BookDataContext.UpdateSettings();
        }

        private void cdc_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            WelbeNex.WP7.Pages.DropBoxCredentials.SetupOrClear(this);
        }

        private void cbDropbox_Click(object sender, RoutedEventArgs e)
        {
            // All three tokens are cleared together with the flag, and the message tells the user
            // the change applies only after a restart.
            DownloadSettings.Current.DropBoxToken = null;
            DownloadSettings.Current.DropBoxUserToken = null;
            DownloadSettings.Current.DropBoxUserSecret = null;
            DownloadSettings.Current.UseDropbox = false;
            MessageBox.Show("Cleared Dropbox credentials. Please restart for this to take effect.");
        }
    }
}
