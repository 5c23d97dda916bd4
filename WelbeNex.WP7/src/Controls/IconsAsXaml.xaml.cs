/*
 * Hosts icons defined in XAML; the code only loads the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelbeNex.WP7.Controls
{
    public partial class IconsAsXaml : UserControl
    {
        public IconsAsXaml()
        {
            InitializeComponent();
        }
    }
}
