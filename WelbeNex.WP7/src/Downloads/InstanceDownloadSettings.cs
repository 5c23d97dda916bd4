/*
 * Keeps runtime download state that is not in the serialized settings: the Dropbox client and app
 * keys, the queue collection, the allowed extensions and the current network type. The network
 * name starts as "Unknown". It is refreshed at construction and on every network address change.
 * Each refresh is looked up on a background task and stored through Network, which notifies only
 * when the value actually changes.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;

namespace WelbeNex.WP7.Downloads
{
    public class InstanceDownloadSettings : SettingsBase<InstanceDownloadSettings>
    {
        public DropboxClient WhichDropbox { get; set; }
        public string DropBoxAppKey { get; set; }
        public string DropBoxAppSecret { get; set; }
        public string Name { get; set; }
        public Stream Stream { get; set; }

        public ObservableCollection<DownloadQueueItem> _queueItems = new ObservableCollection<DownloadQueueItem>();

        public ObservableCollection<DownloadQueueItem> QueueItems
        {
            get { return _queueItems; }
            set { _queueItems = value; }
        }

        public string[] ValidExtensions { get; set; }

        public bool CheckForValidExtension(string filename)
        {
            // No list, or an empty one, lets every filename pass. Otherwise the test is a
            // case-insensitive suffix match: with { ".mp3", ".zip" }, "Tale.ZIP" passes and
            // "tale.txt" fails. Entries are used as given, without trimming.
            if (ValidExtensions == null || ValidExtensions.Length == 0)
            {
                return true;
            }
            foreach (String s in ValidExtensions)
            {
                if (filename.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private string _network = "Unknown";

        public InstanceDownloadSettings()
        {
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            setNetwork();
        }

        private async void setNetwork()
        {
            // The interface-type query runs on a pool thread. The code after await resumes on the
            // caller's synchronization context when there is one.
            string name = await System.Threading.Tasks.TaskEx.Run<string>(() =>
                {
                    return Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType.ToString();
                });
           
            // The lock is taken on this object, so concurrent updates share one lock.
            lock (this)
            {
                Network = name;
            }
        }


        void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            setNetwork();
        } 

        public string Network
        {
            get
            {
                return _network;
            }
            set
            {
                if (_network != value)
                {
                    _network = value;
                    NotifyPropertyChanged("Network");
                }
            }
        }
    }
}
