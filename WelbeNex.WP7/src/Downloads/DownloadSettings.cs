/*
 * Holds download preferences and Dropbox credentials, which round-trip as XML through
 * DataContractSerializer, next to a separate runtime InstanceDownloadSettings object. Current is a
 * lazily created shared instance that CreateDownloadSettings or SetCurrentSettings can replace.
 * GetXmlString produces the text that CreateDownloadSettings reads back. The constructor is
 * private, so instances come from Current, SetCurrentSettings or the serializer. Save flushes the
 * application's IsolatedStorageSettings store and does not itself write this object.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Text;
using WelbeNex.WP7.Downloads;

namespace WelbeNex.WP7.Downloads
{
    [DataContract]
    public class DownloadSettings : NotifySettingsBase
    {
        #region Static Stuff

        private const string DownloadSettingsName = "DownloadSettings";
        private static DownloadSettings _current;
        /// <summary>
        /// Runtime-only settings, kept apart from the serialized Current and replaceable through
        /// the setter.
        /// </summary>
        private static InstanceDownloadSettings instance = new InstanceDownloadSettings();


        public static InstanceDownloadSettings Instance
        {
            get
            {
                return instance;
            }
            set
            {
                instance = value;
            }
        }

        public static void CreateDownloadSettings(string xml)
        {
            // Empty or whitespace XML leaves the current settings untouched. Malformed XML
            // surfaces as the serializer's exception before _current is assigned, so the old
            // settings stay in place.
            if (String.IsNullOrWhiteSpace(xml))
            {
                return;
            }

            DataContractSerializer serializer = new DataContractSerializer(typeof(DownloadSettings));
            MemoryStream stm = new MemoryStream(Encoding.UTF8.GetBytes(xml));
            stm.Position = 0;
            _current = serializer.ReadObject(stm) as DownloadSettings;
        }

        public String GetXmlString()
        {
            // Uses the runtime type, and only DataMember properties are written. SendZipToQueue is
            // not among them, so it resets to false after a round trip.
            DataContractSerializer serializer = new DataContractSerializer(this.GetType());
            MemoryStream stm = new MemoryStream();
            serializer.WriteObject(stm, this);
            byte[] b = stm.ToArray();
            return Encoding.UTF8.GetString(b, 0, b.Length);
        }

        public static DownloadSettings Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new DownloadSettings();
                }
                return _current;
            }
            private set
            {
                _current = value;
            }
        }

        /// <summary>
        /// A null argument is replaced by fresh settings and written back through ref, so the
        /// caller and Current end up holding the same object.
        /// </summary>
        public static void SetCurrentSettings(ref DownloadSettings Settings)
        {
            if (Settings != null)
            {
                _current = Settings;
            }
            else
            {
                _current = new DownloadSettings();
                Settings = _current;
            }
        }
        private DownloadSettings()
        {

        }
        #endregion

        public void Save()
        {
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        [DataMember]
        public bool DebugMode { get; set; }
        public bool SendZipToQueue { get; set; }

        private byte[] _dropBoxToken;
        [DataMember]
        public byte[] DropBoxToken
        {
            get
            {
                return _dropBoxToken;
            }
            set
            {
                setValue<byte[]>("DropBoxToken", value, ref _dropBoxToken);
            }
        }

        private bool _useDropbox = false;
        [DataMember]
        public bool UseDropbox
        {
            get
            {
                return _useDropbox;
            }
            set
            {
                setValue<bool>("UseDropbox", value, ref _useDropbox);
            }
        }

        private string _lastUrl;
        [DataMember]
        public string LastUrl
        {
            get
            {
                return _lastUrl;
            }
            set
            {
                setValue<string>("LastUrl", value, ref _lastUrl);
            }
        }

        [DataMember]
        public bool NavigateBackOnValidCredentials { get; set; }

        [DataMember]
        public string DropBoxUserSecret { get; set; }

        [DataMember]
        public string DropBoxUserToken { get; set; }

    }
}
