// Stand-in for the Microsoft Advertising SDK for Windows Phone (Microsoft.Advertising.Mobile.UI):
// an ad area that shows no ads.
using System;
using System.Windows.Controls;

namespace Microsoft.Advertising
{
    public class AdErrorEventArgs : EventArgs
    {
    }
}

namespace Microsoft.Advertising.Mobile.UI
{
    public class AdControl : Control
    {
        public AdControl(string applicationId, string adUnitId, bool isAutoRefreshEnabled)
        {
        }

        public string Keywords { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool IsEngaged { get; private set; }

        public event EventHandler<AdErrorEventArgs> ErrorOccurred;
        public event EventHandler IsEngagedChanged;
    }
}
