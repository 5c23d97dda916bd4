/*
 * Walks up the visual tree from an element to its PhoneApplicationPage, then starts a back
 * navigation on that page while counting each Navigated event in backCount. The page and the count
 * are static, so each call replaces both for the whole app.
 */
using Microsoft.Phone.Controls;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelbeNex.WP7
{
    public class DoubleBackHelper
    {
        #region Private Data

        private static PhoneApplicationPage _page;
        private static int backCount = 0;

        #endregion

        #region Public Methods

        public static void DoubleBack(FrameworkElement e)
        {
            _page = FindPage(e);
            if (_page != null)
            {
                backCount = 0;
                _page.NavigationService.Navigated -= new NavigatedEventHandler(NavigationService_Navigated);
                // Removing before adding keeps one handler attached on repeated calls, since
                // delegates to the same static method compare equal.
                _page.NavigationService.Navigated += new NavigatedEventHandler(NavigationService_Navigated);
                _page.NavigationService.GoBack();
            }
        }

        #endregion

        #region Private Methods
        private static void NavigationService_Navigated(object sender, NavigationEventArgs e)
        {
            backCount++;
        }

        static PhoneApplicationPage FindPage(FrameworkElement e)
        {
            FrameworkElement fe = e;
            // Returns null when no page ancestor exists, and DoubleBack then does nothing.
            while (fe != null && !(fe is PhoneApplicationPage))
            {
                fe = VisualTreeHelper.GetParent(fe) as FrameworkElement;
            }
            return fe as PhoneApplicationPage;
        }
        #endregion
    }
}
