// Stand-in for Microsoft.Phone.BackgroundTransfer of the Windows Phone 7.1 SDK: the request
// objects and the service's list of requests (queued, waiting).
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferStatus
    {
        None,
        Transferring,
        Waiting,
        Completed
    }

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

    public sealed class BackgroundTransferRequest
    {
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

        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;
        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;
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

        public static void Add(BackgroundTransferRequest request)
        {
            lock (requests)
            {
                if (requests.Contains(request))
                    throw new InvalidOperationException("The request has already been submitted.");
                requests.Add(request);
            }
            request.TransferStatus = TransferStatus.Waiting;
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            lock (requests)
                requests.Remove(request);
        }
    }
}
