/*
 * Help page that does nothing beyond loading its XAML and applying the shared page transition.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using WelbeNex.WP7;

namespace WP7Audiobook.Pages
{
    public partial class Help : PhoneApplicationPage
    {
        // Constructor
        public Help()
        {
            InitializeComponent();
            WelbeNex.WP7.Helpers.SetTransition(this);
        }
    }
}
