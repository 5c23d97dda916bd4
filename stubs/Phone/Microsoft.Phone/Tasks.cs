// Stand-in for Microsoft.Phone.Tasks of the Windows Phone 7.1 SDK: a task's Show() hands over to
// the phone, which here prints what it would open and records it (PhoneStandIn.PhoneHost.Tasks).
namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType
    {
        Applications = 1
    }

    public sealed class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }

        public void Show()
        {
            PhoneStandIn.PhoneHost.ShowTask("EmailComposeTask to=" + To + " subject=" + Subject);
        }
    }

    public sealed class MarketplaceDetailTask
    {
        public MarketplaceContentType ContentType { get; set; }
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            PhoneStandIn.PhoneHost.ShowTask("MarketplaceDetailTask " + ContentType + " " + ContentIdentifier);
        }
    }
}
