// Stand-in for Microsoft.Live.Controls (Live SDK 5.x for Windows Phone): SignInButton. The user's tap
// (touch up on it) signs in and raises SessionChanged with a connected session.
using System;
using System.Windows.Controls;

namespace Microsoft.Live.Controls
{
    public class SignInButton : Control
    {
        public string ClientId { get; set; }
        public string Scopes { get; set; }

        public event EventHandler<LiveConnectSessionChangedEventArgs> SessionChanged;

        public SignInButton()
        {
            MouseLeftButtonUp += (s, e) => SignIn();
        }

        void SignIn()
        {
            if (SessionChanged != null)
                SessionChanged(this, new LiveConnectSessionChangedEventArgs(new LiveConnectSession(LiveConnectSessionStatus.Connected)));
        }
    }
}
