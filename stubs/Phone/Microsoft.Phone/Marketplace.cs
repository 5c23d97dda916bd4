// Stand-in for Microsoft.Phone.Marketplace of the Windows Phone 7.1 SDK: the app's licence is a
// trial (unpaid) unless a test sets it otherwise with PhoneStandIn.PhoneHost.SetTrial.
namespace Microsoft.Phone.Marketplace
{
    public sealed class LicenseInformation
    {
        public bool IsTrial()
        {
            return PhoneStandIn.PhoneHost.Trial;
        }
    }
}
