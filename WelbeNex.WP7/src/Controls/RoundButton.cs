/*
 * A PressAndHoldButton whose look comes from its XAML part; its Tap and hold events are inherited
 * unchanged.
 */
using Microsoft.Phone.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WelbeNex.WP7.Controls
{
    public partial class RoundButton : PressAndHoldButton
    {
        public RoundButton():base()
        {
            InitializeComponent();
        }
    }
}
