/*
 * Code-behind for a page with no logic beyond loading its XAML-defined layout in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace WP7Audiobook
{
    public partial class TestNavigationPage : PhoneApplicationPage
    {
        public TestNavigationPage()
        {
            InitializeComponent();
        }
    }
}
