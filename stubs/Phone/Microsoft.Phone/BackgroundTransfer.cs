// Stand-in for Microsoft.Phone.BackgroundTransfer of the Windows Phone 7.1 SDK: the service's list of
// requests and their transfers. Add starts a real HTTP download of RequestUri (PhoneStandIn.Network,
// so http_proxy is honoured) into DownloadLocation in isolated storage (shared/transfers/...),
// raising TransferProgressChanged and TransferStatusChanged: Transferring, then Completed (on a
// failure with TransferError and StatusCode set). Remove cancels. The phone is on Wi-Fi; a request
// that doesn't allow battery waits (Waiting) while it is on battery (PhoneStandIn.Power). As on the
// phone, a handler added on the UI thread is called there; others on the transfer's own thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Microsoft.Phone.BackgroundTransfer
{
    /// <summary>
    /// Four of the phone's statuses; its specific waiting states, such as waiting for external
    /// power, are missing, so a request held back by battery stays Waiting, and Paused and Unknown
    /// never occur.
    /// </summary>
    public enum TransferStatus
    {
        None,
        Transferring,
        Waiting,
        Completed
    }

    /// <summary>
    /// AllowCellular and AllowBattery on their own are missing; the only wait Run applies is for
    /// None while on battery.
    /// </summary>
    [Flags]
    public enum TransferPreferences
    {
        None = 0,
        AllowCellularAndBattery = 3
    }

    public sealed class BackgroundTransferEventArgs : EventArgs
    {
        internal BackgroundTransferEventArgs(BackgroundTransferRequest request)
        {
            Request = request;
        }

        public BackgroundTransferRequest Request { get; private set; }
    }

    /// <summary>
    /// Downloads by GET only: unlike the phone's request there is no Method, Headers or
    /// UploadLocation, so no uploads or other verbs.
    /// </summary>
    public sealed class BackgroundTransferRequest
    {
        readonly List<KeyValuePair<EventHandler<BackgroundTransferEventArgs>, SynchronizationContext>> statusHandlers = new List<KeyValuePair<EventHandler<BackgroundTransferEventArgs>, SynchronizationContext>>();
        readonly List<KeyValuePair<EventHandler<BackgroundTransferEventArgs>, SynchronizationContext>> progressHandlers = new List<KeyValuePair<EventHandler<BackgroundTransferEventArgs>, SynchronizationContext>>();
        internal readonly CancellationTokenSource Cancel = new CancellationTokenSource();

        public BackgroundTransferRequest(Uri requestUri, Uri downloadLocation)
        {
            RequestUri = requestUri;
            DownloadLocation = downloadLocation;
        }

        public Uri RequestUri { get; private set; }
        public Uri DownloadLocation { get; set; }
        public string Tag { get; set; }
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; internal set; }
        public Exception TransferError { get; internal set; }
        public long BytesReceived { get; internal set; }
        public long TotalBytesToReceive { get; internal set; }
        public int StatusCode { get; internal set; }

        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged
        {
            add { Subscribe(statusHandlers, value); }
            remove { Unsubscribe(statusHandlers, value); }
        }

        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged
        {
            add { Subscribe(progressHandlers, value); }
            remove { Unsubscribe(progressHandlers, value); }
        }

        static void Subscribe(List<KeyValuePair<EventHandler<BackgroundTransferEventArgs>, SynchronizationContext>> handlers, EventHandler<BackgroundTransferEventArgs> handler)
        {
            lock (handlers)
                handlers.Add(new KeyValuePair<EventHandler<BackgroundTransferEventArgs>, SynchronizationContext>(handler, SynchronizationContext.Current as DispatcherSynchronizationContext));
        }

        static void Unsubscribe(List<KeyValuePair<EventHandler<BackgroundTransferEventArgs>, SynchronizationContext>> handlers, EventHandler<BackgroundTransferEventArgs> handler)
        {
            lock (handlers)
            {
                int index = handlers.FindLastIndex(h => h.Key.Equals(handler));
                if (index >= 0)
                    handlers.RemoveAt(index);
            }
        }

        void Raise(List<KeyValuePair<EventHandler<BackgroundTransferEventArgs>, SynchronizationContext>> handlers)
        {
            KeyValuePair<EventHandler<BackgroundTransferEventArgs>, SynchronizationContext>[] now;
            lock (handlers)
                now = handlers.ToArray();
            var args = new BackgroundTransferEventArgs(this);
            foreach (var handler in now)
            {
                if (handler.Value != null)
                {
                    handler.Value.Post(_ => handler.Key(this, args), null);
                    continue;
                }
                try
                {
                    handler.Key(this, args);
                }
                catch (Exception ex)
                {
                    if (!Application.ReportUnhandled(ex))
                        Console.Error.WriteLine("Unhandled exception in a transfer handler: " + ex);
                }
            }
        }

        internal void SetStatus(TransferStatus status)
        {
            TransferStatus = status;
            Raise(statusHandlers);
        }

        /// <summary>
        /// The transfer: the service looks at its queue every quarter second (so a transfer never
        /// starts within the app's call to Add), waiting while the phone's power doesn't allow it.
        /// </summary>
        internal async Task Run()
        {
            CancellationToken token = Cancel.Token;
            try
            {
                do
                    await Task.Delay(250, token);
                while (TransferPreferences == TransferPreferences.None && !PhoneStandIn.Power.External);
                SetStatus(TransferStatus.Transferring);
                using (var message = new HttpRequestMessage(HttpMethod.Get, RequestUri))
                using (HttpResponseMessage response = await PhoneStandIn.Network.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
                {
                    StatusCode = (int)response.StatusCode;
                    response.EnsureSuccessStatusCode();
                    TotalBytesToReceive = response.Content.Headers.ContentLength ?? -1;
                    using (Stream body = await response.Content.ReadAsStreamAsync(token))
                    using (var file = new FileStream(IsolatedStorageFile.Map(DownloadLocation.OriginalString), FileMode.Create))
                    {
                        var buffer = new byte[65536];
                        int read;
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            file.Write(buffer, 0, read);
                            BytesReceived += read;
                            Raise(progressHandlers);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (token.IsCancellationRequested)
                    return;
                TransferError = ex;
            }
            SetStatus(TransferStatus.Completed);
        }
    }

    public static class BackgroundTransferService
    {
        static readonly List<BackgroundTransferRequest> requests = new List<BackgroundTransferRequest>();

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get
            {
                lock (requests)
                    return requests.ToArray();
            }
        }

        /// <summary>
        /// No check is made that DownloadLocation lies under shared/transfers, which the phone
        /// requires of every request.
        /// </summary>
        public static void Add(BackgroundTransferRequest request)
        {
            lock (requests)
            {
                if (requests.Contains(request))
                    throw new InvalidOperationException("The request has already been submitted.");
                requests.Add(request);
            }
            request.TransferStatus = TransferStatus.Waiting;
            Task.Run(request.Run);
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            lock (requests)
                requests.Remove(request);
            request.Cancel.Cancel();
        }
    }
}

namespace PhoneStandIn
{
    /// <summary>The phone's power source, which background transfers depend on: external unless a test unplugs it.</summary>
    public static class Power
    {
        static volatile bool external = true;

        public static bool External
        {
            get { return external; }
            set { external = value; }
        }
    }
}
