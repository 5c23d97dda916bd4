using System.Data.Linq.Mapping;

namespace WP7Audiobook
{
    /// <summary>
    /// App Settings.
    /// </summary>
    [Table]
    public class AppSettings_New : MyTable
    {
        /// <summary>
        /// Both this and LocalDownloadSettingsId carry IsPrimaryKey, so LINQ to SQL treats the pair
        /// as a composite key; identity lookups and updates match on both values.
        /// </summary>
        private int _settingsId;
        /// <summary>
        /// Settings Id.
        /// </summary>
        [Column(DbType = "INT NOT NULL Identity", AutoSync = AutoSync.OnInsert, IsDbGenerated = true, CanBeNull = false, IsPrimaryKey = true)]
        public int SettingsId
        {
            get { return _settingsId; }
            // Every setter goes through UpdateValue with the property name as a string, so
            // renaming a property means changing this literal too or change notification will name
            // the wrong member.
            set { this.UpdateValue<int>("SettingsId", ref _settingsId, value); }
        }

        private int _skipLength;
        /// <summary>
        /// Gets or sets the length of the skip.
        /// </summary>
        /// <value>
        /// The length of the skip.
        /// </value>
        [Column(CanBeNull = false)]
        public int SkipLength
        {
            get { return _skipLength; }
            set { this.UpdateValue<int>("SkipLength", ref _skipLength, value); }
        }

        private bool _downloadsPaused;
        /// <summary>
        /// Gets or sets a value indicating whether the downloads are paused.
        /// </summary>
        /// <value>
        ///   <c>true</c> if downloads are paused; otherwise, <c>false</c>.
        /// </value>
        [Column(CanBeNull = false)]
        public bool DownloadsPaused
        {
            get { return _downloadsPaused; }
            set { this.UpdateValue<bool>("DownloadsPaused", ref _downloadsPaused, value); }
        }

        private bool _hideMediaControls;
        /// <summary>
        /// Gets or sets a value indicating whether [media controls are hidden].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [hide media controls]; otherwise, <c>false</c>.
        /// </value>
        [Column(CanBeNull=false)]
        public bool HideMediaControls
        {
            get { return _hideMediaControls; }
            set { this.UpdateValue<bool>("HideMediaControls", ref _hideMediaControls, value); }
        }

        private bool _disableExitPrompt;
        /// <summary>
        /// Gets or sets a value indicating whether to prompt to exit.
        /// </summary>
        /// <value>
        ///   <c>true</c> if exit prompt is disabled; otherwise, <c>false</c>.
        /// </value>
        [Column(CanBeNull = false)]
        public bool DisableExitPrompt
        {
            get { return _disableExitPrompt; }
            set { this.UpdateValue<bool>("DisableExitPrompt", ref _disableExitPrompt, value); }
        }
        
        private bool _debugIsTrial;
        /// <summary>
        /// Gets or sets a value indicating whether [debug is trial].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [debug is trial]; otherwise, <c>false</c>.
        /// </value>
        [Column(CanBeNull = false)]
        public bool DebugIsTrial
        {
            get { return _debugIsTrial; }
            set { this.UpdateValue<bool>("DebugIsTrial", ref _debugIsTrial, value); }
        }

        private int _localDownloadSettingsId;
        /// <summary>
        /// Local Download Settings Id.
        /// </summary>
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public int LocalDownloadSettingsId
        {
            get { return _localDownloadSettingsId; }
            set { this.UpdateValue<int>("LocalDownloadSettingsId", ref _localDownloadSettingsId, value); }
        }

        private bool _debugMode;
        /// <summary>
        /// Indicates if debug mode is on or off.  If on, we suppress some exception handling so that when I'm debugging and stepping through code the exceptions will cause the debugger to break.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [debug mode]; otherwise, <c>false</c>.
        /// </value>
        [Column(CanBeNull = false)]
        public bool DebugMode
        {
            get { return _debugMode; }
            set { this.UpdateValue<bool>("DebugMode", ref _debugMode, value); }
        }

        private int _bookToPlay;
        /// <summary>
        /// This allows us to know which book we want to play when a secondary tile is accessed.
        /// </summary>
        /// <value>
        /// The book to play.
        /// </value>
        [Column(CanBeNull = false)]
        public int BookToPlay
        {
            get { return _bookToPlay; }
            set { this.UpdateValue<int>("BookToPlay", ref _bookToPlay, value); }
        }

        /// <summary>
        /// This backing field is public, so assigning it directly skips UpdateValue and the change
        /// goes unnoticed.
        /// </summary>
        public bool _screenLocked;
        /// <summary>
        /// Determines whether the screen is locked or not.  This is used to properly orient the screen on the media controls page.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [screen locked]; otherwise, <c>false</c>.
        /// </value>
        [Column(CanBeNull = false)]
        public bool ScreenLocked
        {
            get { return _screenLocked; }
            set { this.UpdateValue<bool>("ScreenLocked", ref _screenLocked, value); }
        }

        /// <summary>
        /// Nullable and CanBeNull=true, so rows stored before this column existed read back as
        /// null; callers must choose a default for null.
        /// </summary>
        private bool? _hideMediaPageTitle;
        /// <summary>
        /// This allows us to determine if we wish to show the page title on the media page or not.
        /// </summary>
        /// <value>
        /// The hide media page title.
        /// </value>
        [Column(CanBeNull=true)]
        public bool? HideMediaPageTitle 
        {
            get { return _hideMediaPageTitle; }
            set { this.UpdateValue<bool?>("HideMediaPageTitle", ref _hideMediaPageTitle, value); }
        }
        
        private string _downloadSettingsXml;
        /// <summary>
        /// Gets or sets the download settings XML.
        /// </summary>
        /// <value>
        /// The download settings XML.
        /// </value>
        [Column(CanBeNull=true)]
        public string DownloadSettingsXml
        {
            get { return _downloadSettingsXml; }
            set { this.UpdateValue<string>("DownloadSettingsXml", ref _downloadSettingsXml, value); }
        }

        /// <summary>
        /// Nullable like HideMediaPageTitle; null means no value was ever stored, which is distinct
        /// from zero.
        /// </summary>
        private int? _skipBackDuration;
        /// <summary>
        /// Used for skip back on resume functionality.
        /// </summary>
        /// <value>
        /// The duration of the skip back.
        /// </value>
        [Column(CanBeNull=true)]
        public int? SkipBackDuration 
        {
            get { return _skipBackDuration; }
            set { this.UpdateValue<int?>("SkipBackDuration", ref _skipBackDuration, value); }
        }

        /// <summary>
        /// Stored as a double, so version comparisons are numeric and only as exact as floating
        /// point allows.
        /// </summary>
        private double? _lastVersion;
        /// <summary>
        /// Gets or sets the last version.
        /// </summary>
        /// <value>
        /// The last version.
        /// </value>
        [Column(CanBeNull=true)]
        public double? LastVersion
        {
            get { return _lastVersion; }
            set { this.UpdateValue<double?>("LastVersion", ref _lastVersion, value); }
        }
    }
}
