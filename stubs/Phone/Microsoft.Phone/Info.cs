// Stand-in for Microsoft.Phone.Info of the Windows Phone 7.1 SDK: the device id (20 bytes, stable
// for a storage root) and memory figures taken from this process.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            if (propertyName != "DeviceUniqueId")
                throw new ArgumentOutOfRangeException("propertyName", propertyName, "Unknown device property.");
            return SHA1.HashData(Encoding.UTF8.GetBytes(PhoneStandIn.Storage.Root));
        }
    }

    public static class DeviceStatus
    {
        public static long DeviceTotalMemory
        {
            get { return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; }
        }

        public static long ApplicationCurrentMemoryUsage
        {
            get { return Environment.WorkingSet; }
        }
    }
}
