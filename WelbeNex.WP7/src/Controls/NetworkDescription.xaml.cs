/*
 * A control, collapsed at construction, that shows a network name from InstanceDownloadSettings.
 * When a PropertyChanged event names "Network", the handler copies that value into the tb text
 * block.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using WelbeNex.WP7.Downloads;

namespace WelbeNex.WP7.Controls
{
    /// <summary>
    /// Displays the current network status
    /// </summary>
    public class NetworkDescription : UserControl
    {
        InstanceDownloadSettings _settings;
        TextBlock tb;

        /// <summary>
        /// Constructor
        /// </summary>
        public NetworkDescription()
        {
            this.Visibility = Visibility.Collapsed;
        }

        void _settings_PropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
        {
            // Changes to any other property are ignored.
            if ( e.PropertyName == "Network" )
            {
                tb.Text = _settings.Network;
            }
        }
    }
}
