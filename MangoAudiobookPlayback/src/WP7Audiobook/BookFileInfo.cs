using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Data.Linq.Mapping;

namespace WP7Audiobook
{
    /// <summary>
    /// Information about a book file.
    /// </summary>
    [Table]
    public class BookFileInfo : MyTable
    {
        /// <summary>
        /// Generated on insert and synced back by AutoSync, so the value is valid only after
        /// SubmitChanges; Download.BookFileId refers to it.
        /// </summary>
        private int _bookFileId;
        /// <summary>
        /// Book File Id
        /// </summary>
        [Column(DbType = "INT NOT NULL Identity", AutoSync = AutoSync.OnInsert, IsDbGenerated = true, CanBeNull = false, IsPrimaryKey = true)]
        public int BookFileId 
        {
            get { return _bookFileId; }
            set { this.UpdateValue<int>("BookFileId", ref _bookFileId, value); }
        }

        /// <summary>
        /// A plain int with no association attribute, so the database keeps no link to BookInfo and
        /// deleting a book leaves these rows in place.
        /// </summary>
        private int _bookId;
        /// <summary>
        /// Book id that the file references.
        /// </summary>
        [Column(CanBeNull=false)]
        public int BookId
        {
            get { return _bookId; }
            set { this.UpdateValue<int>("BookId", ref _bookId, value); }
        }

        private string _fileName;
        /// <summary>
        /// File name on the local file system.
        /// </summary>
        [Column(CanBeNull = false)]
        public string FileName
        {
            get { return _fileName; }
            set { this.UpdateValue<string>("FileName", ref _fileName, value); }
        }

        /// <summary>
        /// Its meaning changes once the download finishes, so read Downloaded before deciding
        /// whether this is a remote or a local path.
        /// </summary>
        private string _source;
        /// <summary>
        /// This is where the file will be downloaded to.  After downloaded, it will be updated with the local path in isolated storage that the file is located at.
        /// </summary>
        [Column(CanBeNull = false)]
        public string Source
        {
            get { return _source; }
            set { this.UpdateValue<string>("Source", ref _source, value); }
        }

        private string _originalSource;
        /// <summary>
        /// This is where the file will be downloaded from.
        /// </summary>
        [Column(CanBeNull = false)]
        public string OriginalSource
        {
            get { return _originalSource; }
            set { this.UpdateValue<string>("OriginalSource", ref _originalSource, value); }
        }

        private bool _downloaded;
        /// <summary>
        /// A bool indicating if the file has been downloaded.
        /// </summary>
        [Column(CanBeNull = false)]
        public bool Downloaded
        {
            get { return _downloaded; }
            set { this.UpdateValue<bool>("Downloaded", ref _downloaded, value); }
        }

        /// <summary>
        /// Starts at -1 so an unassigned position is distinct from the first entry at 0.
        /// </summary>
        private int _index = -1;
        /// <summary>
        /// This is the ID of the file in the book file list.
        /// </summary>
        [Column(CanBeNull = false)]
        public int Index 
        {
            get { return _index; }
            set { this.UpdateValue<int>("Index", ref _index, value); }
        }

        private string _description;
        /// <summary>
        /// Description of the file
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        [Column(CanBeNull=false)]
        public string Description 
        {
            get { return _description; }
            set { this.UpdateValue<string>("Description", ref _description, value); }
        }

        /// <summary>
        /// Mapped with CanBeNull=false even though the type is nullable, so storing null fails on
        /// write; it starts at 0 for that reason.
        /// </summary>
        private double? _totalSeconds = 0;
        /// <summary>
        /// This is the total number of seconds in the file.
        /// </summary>
        [Column(CanBeNull=false)]
        public double? TotalSeconds 
        {
            get { return _totalSeconds; }
            set { this.UpdateValue<double?>("TotalSeconds", ref _totalSeconds, value); }
        }
    }
}
