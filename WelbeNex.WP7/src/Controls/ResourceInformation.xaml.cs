using System;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Info;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using System.Threading.Tasks;

namespace WelbeNex.WP7.Controls
{
    public partial class ResourceInformation : UserControl
    {
        public ResourceInformation()
        {
            InitializeComponent();

            // "{0:N}" groups digits and adds two decimals, so 1234567 bytes shows as
            // "1,234,567.00" under an en-US culture.
            miTotal.Text = string.Format("{0:N}", DeviceStatus.DeviceTotalMemory);
            miApp.Text = string.Format("{0:N}", DeviceStatus.ApplicationCurrentMemoryUsage);

            IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication();
            tbAvailStorage.Text = string.Format("{0:N}", isf.AvailableFreeSpace);
            tbUsedStorage.Text = string.Format("{0:N}", Helpers.GetUsedIsolatedStorage());
            // The network type is refreshed every time the device's address changes while the
            // control is shown, as well as once at start-up and each time it is shown again.
            Loaded += (s, e) => { NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged); setNetwork(); };
            Unloaded += (s, e) => NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            setNetwork();
        }

        private async void setNetwork()
        {
            // The interface type is read on a worker task, so the caller does not wait for it.
            string networkType = await TaskEx.Run(() => Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType.ToString());
            
            lock (tbNetwork)
            {
                tbNetwork.Text = networkType;
            }
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // The event comes on a worker thread; setNetwork starts on the UI thread so that its
            // await comes back there to set the text.
            Dispatcher.BeginInvoke(() => setNetwork());
        }
    }
}
