using System;
using System.Linq;
using System.Data.Linq.Mapping;

namespace WP7Audiobook
{
    /// <summary>
    /// Information about a download.
    /// </summary>
    [Table]
    public class Download : MyTable
    {
        private int _downloadid;
        /// <summary>
        /// The ID of the download.
        /// </summary>
        [Column(DbType = "INT NOT NULL Identity", AutoSync = AutoSync.OnInsert, IsDbGenerated = true, CanBeNull = false, IsPrimaryKey = true)]
        public int DownloadId
        {
            get { return _downloadid; }
            set { this.UpdateValue<int>("DownloadId", ref _downloadid, value); }
        }

        private string _uri;
        /// <summary>
        /// The URI of the file that we want to download from the internet.
        /// </summary>
        /// <value>
        /// The URI.
        /// </value>
        [Column(CanBeNull = false)]
        public string Uri
        {
            get { return _uri; }
            set { this.UpdateValue<string>("Uri", ref _uri, value); }
        }

        private string _destination;
        /// <summary>
        /// The destination that we want to save the file to in isolated storage.
        /// </summary>
        /// <value>
        /// The destination.
        /// </value>
        [Column(CanBeNull = false)]
        public string Destination
        {
            get { return _destination; }
            set { this.UpdateValue<string>("Destination", ref _destination, value); }
        }

        /// <summary>
        /// DbType INT stores the enum as its number, so the numeric values in DownloadStatus must
        /// stay fixed once rows exist.
        /// </summary>
        private DownloadStatus _status;
        /// <summary>
        /// The status of the download.
        /// </summary>
        [Column(CanBeNull = false, DbType="INT")]
        public DownloadStatus Status
        {
            get { return _status; }
            set { this.UpdateValue<DownloadStatus>("Status", ref _status, value); }
        }

        /// <summary>
        /// BookFileId and BookId are plain ints with no association, so the code that creates and
        /// deletes rows must keep them consistent.
        /// </summary>
        private int _bookFileId;
        /// <summary>
        /// The ID of the book file that this is tied to.
        /// </summary>
        [Column(CanBeNull = false)]
        public int BookFileId
        {
            get { return _bookFileId; }
            set { this.UpdateValue<int>("BookFileId", ref _bookFileId, value); }
        }

        private int _bookId;
        /// <summary>
        /// The book id that this is tied to.
        /// </summary>
        [Column(CanBeNull = false)]
        public int BookId
        {
            get { return _bookId; }
            set { this.UpdateValue<int>("BookId", ref _bookId, value); }
        }

        /// <summary>
        /// 0 is the default for a size not yet known; rows that exist when the upgrade adds the
        /// column get it too, as the property is a non-nullable long.
        /// </summary>
        private long _size = 0;
        /// <summary>
        /// The size of the file (bytes).
        /// </summary>
        [Column(DbType = "BIGINT NOT NULL DEFAULT 0", CanBeNull = false)]
        public long Size
        {
            get { return _size; }
            set { this.UpdateValue<long>("Size", ref _size, value); }
        }
    }

    /// <summary>
    /// Indicates the current status of a download.
    /// </summary>
    public enum DownloadStatus
    {
        /// <summary>
        /// Not yet processed.
        /// </summary>
        New = 0,

        /// <summary>
        /// Download currently in progress.
        /// </summary>
        InProgress = 1,

        /// <summary>
        /// Download completed successfully.
        /// </summary>
        Completed = 2,

        /// <summary>
        /// Download failed with an error.
        /// </summary>
        Error = 3
    };
}
