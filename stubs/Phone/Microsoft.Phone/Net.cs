// Stand-in for Microsoft.Phone.Net.NetworkInformation of the Windows Phone 7.1 SDK: the phone's
// connection type, read from the machine's network interfaces.
using System.Linq;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None = 0,
        Ethernet = 6,
        Wireless80211 = 71
    }

    public static class NetworkInterface
    {
        public static NetworkInterfaceType NetworkInterfaceType
        {
            get { return GetInternetInterface(); }
        }

        public static NetworkInterfaceType GetInternetInterface()
        {
            var up = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                    && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .ToList();
            if (up.Count == 0)
                return NetworkInterfaceType.None;
            // Any other interface that is up counts as Ethernet; the SDK enum's mobile broadband
            // values never come back.
            return up.Any(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                ? NetworkInterfaceType.Wireless80211
                : NetworkInterfaceType.Ethernet;
        }
    }
}
