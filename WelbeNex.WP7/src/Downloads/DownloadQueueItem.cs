/*
 * Describes one entry in the download queue, serialized with DataContractSerializer. Only the
 * DataMember properties (Source, Destination, Name, Status and OriginalSource) are written.
 * Started, Size, Progress, Tag and Error come back at their defaults after a round trip. Status
 * and Error go through setValue with their property names, while the rest are plain properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Runtime.Serialization;

namespace WelbeNex.WP7.Downloads
{
    [DataContract]
    public class DownloadQueueItem : NotifySettingsBase
    {
        private string _source;
        private string _status;
        private bool _error;
        [DataMember]
        public string Source
        {
            get
            {
                return _source;
            }
            set
            {
                if (_source != value)
                {
                    _source = value;
                    int indexOfSlash = value.LastIndexOf("/");
                    Name = _source.Substring(indexOfSlash + 1);
                }
            }
        }
        [DataMember]
        public string Destination { get; set; }
        public bool Started { get; set; }
        public Int64 Size { get; set; }
        [DataMember]
        public string Name { get; set; }
        public double Progress { get; set; }
        [DataMember]
        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                setValue<string>("Status", value, ref _status);
            }
        }
        public string Tag { get; set; }
        public bool Error
        {
            get
            {
                return _error;
            }
            set
            {
                setValue<bool>("Error", value, ref _error);
            }
        }
        [DataMember]
        public string OriginalSource { get; set; }

        public DownloadQueueItem()
        {
            this.Status = "Pending Download";
        }
        /// <summary>
        /// Assigning through the Source property fills Name as well.
        /// </summary>
        public DownloadQueueItem(string Source)
            : this()
        {
            this.Source = Source;
        }
    }
}
