// Stand-in for Microsoft.Xna.Framework.GamerServices.Guide (XNA on Windows Phone 7.1): the
// message box is shown by the phone host, which prints it and answers it (first button unless a
// test set the next answer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None
    }

    public static class Guide
    {
        public static bool IsVisible { get; private set; }

        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            var labels = buttons.ToArray();
            if (labels.Length < 1 || labels.Length > 2)
                throw new ArgumentException("A message box has one or two buttons.", "buttons");
            int? answer = PhoneStandIn.PhoneHost.ShowMessage(title, text, labels);
            var result = new TaskCompletionSource<int?>(state);
            result.SetResult(answer);
            if (callback != null)
                ThreadPool.QueueUserWorkItem(_ => callback(result.Task));
            return result.Task;
        }
    }
}
