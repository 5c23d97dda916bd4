/*
 * Shows one search result; the browser sets its DataContext to a LibrivoxBook and handles its
 * taps.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WP7Audiobook.Controls
{
    public partial class LibrivoxControl : UserControl
    {
        public LibrivoxControl()
        {
            InitializeComponent();
        }
    }
}
