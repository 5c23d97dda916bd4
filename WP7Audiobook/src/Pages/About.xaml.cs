/*
 * Code-behind for the About page: it builds the page from its XAML and applies the app's shared
 * page transition.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelbeNex.WP7;

namespace WP7Audiobook.Pages
{
    public partial class About : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        // Constructor
        public About()
        {
            InitializeComponent();
            WelbeNex.WP7.Helpers.SetTransition(this);
        }
    }
}
