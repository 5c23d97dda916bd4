/*
 * Menu page that links to the settings, help and about pages and opens a feedback email. For free
 * or trial installs only, it also shows a purchase button that opens the app's Marketplace
 * listing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using WelbeNex.WP7;
using Microsoft.Phone.Tasks;

namespace WP7Audiobook.Pages
{
    public partial class HelpAndOptions : PhoneApplicationPage
    {
        // Constructor
        public HelpAndOptions()
        {
            InitializeComponent();
            WelbeNex.WP7.Helpers.SetTransition(this);
            // For paid installs the purchase button is collapsed, so it takes up no layout space.
            if (CurrentInstanceSettings.Current.IsFree || CurrentInstanceSettings.Current.IsTrial)
                btnPurchase.Visibility = System.Windows.Visibility.Visible;
            else
                btnPurchase.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/SettingsPage.xaml", UriKind.Relative));
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/Help.xaml", UriKind.Relative));
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/About.xaml", UriKind.Relative));
        }

        private void btnFeedback_Click(object sender, RoutedEventArgs e)
        {
            // Opens the phone's mail composer with the subject and recipient filled in; the user
            // still writes and sends the message.
            var et = new EmailComposeTask();
            et.Subject = "Audiobook Reader for WP7 Feedback";
            et.To = "audiobook@helper.example";
            et.Show();
        }

        private void btnPurchase_Click(object sender, RoutedEventArgs e)
        {
            // Shows the Marketplace detail page for the application with the given content
            // identifier.
            MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
            marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
            marketplaceDetailTask.ContentIdentifier = "00000000-0000-0000-0000-000000000000";
            marketplaceDetailTask.Show();
        }
    }
}
