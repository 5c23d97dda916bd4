// Stand-in for System.Windows.MessageBox of Silverlight for Windows Phone 7.1: the phone host
// prints the message and answers it (OK unless a test set the next answer).
namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var buttons = button == MessageBoxButton.OK ? new[] { "ok" } : new[] { "ok", "cancel" };
            int? answer = PhoneStandIn.PhoneHost.ShowMessage(caption, messageBoxText, buttons);
            if (answer == null)
                return MessageBoxResult.None;
            return answer == 0 ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}
