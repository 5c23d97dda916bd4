using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ComponentModel;
using System.Windows;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Data.Linq;
using System.Reflection;
using System.Collections;
using System.Runtime.Serialization;

namespace WP7Audiobook
{
    public class BookDataContext : DataContext
    {
        
        public static string DBConnectionString = "Data Source=isostore:/Books.sdf";
        private const int LatestSchemaVersion = 5;

        public const double ProgramVersion = 1.7;

        public Table<AppSettings_New> Settings;
        public Table<BookInfo> Books;
        public Table<BookFileInfo> BookFiles;
        public Table<Download> Downloads;


        /// <summary>
        /// Runs once per process before first use: creates the database, applies column upgrades by
        /// schema version, stamps the latest version and ensures one settings row exists.
        /// </summary>
        static BookDataContext()
        {
            
            using (BookDataContext db = new BookDataContext(DBConnectionString))
            {
                DatabaseSchemaUpdater dbUpdater;
                if (!db.DatabaseExists())
                {
                    db.CreateDatabase();

                    {
                        dbUpdater = db.CreateDatabaseSchemaUpdater();
                        // A freshly created database already has every column, so it is stamped
                        // with the latest version and skips the upgrades below.
                        dbUpdater.DatabaseSchemaVersion = LatestSchemaVersion;
                        dbUpdater.Execute();

                    }
                }


                DatabaseSchemaUpdater updater = db.CreateDatabaseSchemaUpdater();
                int ver = updater.DatabaseSchemaVersion;
                // Upgrade steps are keyed on the version read once above; AddColumn failures are
                // swallowed, so a column that already exists does not stop the upgrade.
                if (ver == 0) //update from 1.5 to 1.6
                {
                    try
                    {
                        updater.AddColumn<AppSettings_New>("HideMediaPageTitle");
                    }
                    catch { }
                }
                if (ver <= 3) //Updating database from 1.6 to 1.6.1
                {
                    try
                    {
                        updater.AddColumn<Download>("Size");
                    }
                    catch (Exception ex)
                    { }
                    updater.Execute();
                }


                // Versions 0 to 4 all get these columns, and existing settings get a skip back of
                // 7 (and from version 0 a shown media page title). Settings are read only here, once
                // every column they map exists.
                if (ver <=4 ) //Updating database from 1.6.2 to 1.7
                {
                    try
                    {
                        updater.AddColumn<AppSettings_New>("LastVersion");
                        updater.AddColumn<AppSettings_New>("SkipBackDuration");
                    }
                    catch (Exception ex) { }
                    updater.Execute();
                    AppSettings_New s = db.Settings.FirstOrDefault();
                    if (s != null)
                        s.SkipBackDuration = 7;
                    if (s != null && ver == 0)
                        s.HideMediaPageTitle = false;
                    db.SubmitChanges();
                }
                

                // A fresh updater reads the version after the Execute calls above before stamping
                // the latest one.
                updater = db.CreateDatabaseSchemaUpdater();
                if (updater.DatabaseSchemaVersion < LatestSchemaVersion)
                {
                    updater.DatabaseSchemaVersion = LatestSchemaVersion;
                    updater.Execute();
                }

                //ADD in the settings table if it doesn't exist
                if (db.Settings.Count() == 0)
                {
                    AppSettings_New s = new AppSettings_New()
                    {
                        DebugIsTrial = false,
                        DisableExitPrompt = false,
                        DownloadsPaused = false,
                        HideMediaControls = false,
                        SkipLength = 0,
                        HideMediaPageTitle = false,
                        SkipBackDuration = 7,
                        LastVersion = ProgramVersion
                    };
                    db.Settings.InsertOnSubmit(s);
                    db.SubmitChanges();
                }

            }

        }

        /// <summary>
        /// Copies every public property by reflection, so both objects must be of a type whose
        /// properties are all readable and writable.
        /// </summary>
        void CopyProperties<T>(T copyFrom,T copyTo)
        {
            foreach (PropertyInfo info in copyFrom.GetType().GetProperties())
            {
                info.SetValue(copyTo, info.GetValue(copyFrom, null), null);
            }
        }
        public BookDataContext() : base(DBConnectionString) { }
        private BookDataContext(string connectionString) : base(connectionString) { }

        public Table<BookInfo> BooksAsProperty
        {
            get
            {
                return this.Books;
            }
        }

        /// <summary>
        /// Gets one book based on the primary key BookId
        /// </summary>
        /// <param name="BookId"></param>
        /// <returns></returns>
        public BookInfo GetBook(int BookId)
        {
            return Books.Where(b => b.BookId == BookId).FirstOrDefault();
        }

        /// <summary>
        /// Gets a list of files for a book.
        /// </summary>
        /// <param name="BookId"></param>
        /// <returns></returns>
        public List<BookFileInfo> GetFilesForBook(int BookId)
        {
            return BookFiles.Where(bf => bf.BookId == BookId).OrderBy(bf => bf.Index).ToList();
        }

        /// <summary>
        /// Creates a new book in the Books table based on a folder named Source.
        /// </summary>
        /// <param name="Source"></param>
        /// <returns></returns>
        public BookInfo CreateBook(string Source)
        {
            BookInfo findBook = Books.Where(b => b.Source == Source).FirstOrDefault();
            if (findBook != null)
                return findBook;

            // The new book is not inserted; the caller must add it to the table before submitting.
            return new BookInfo()
            {
                Source = Source,
                LastPlayed = DateTime.Now
            };



        }

        /// <summary>
        /// Returns the current book in the main settings table
        /// </summary>
        /// <returns></returns>
        public BookInfo GetCurrentBook()
        {

            // Throws when the settings table is empty; returns null when BookToPlay matches no
            // book.
            AppSettings_New s = Settings.First();

            return Books.Where(b => b.BookId == s.BookToPlay).FirstOrDefault();

        }

        /// <summary>
        /// The change set is taken before submitting because afterwards it is empty; events fire
        /// only after a successful submit.
        /// </summary>
        public void SubmitChanges()
        {
            ChangeSet cs = GetChangeSet();
            base.SubmitChanges();
            processChanges(cs);
            

        }

        /// <summary>
        /// This overload bypasses the change notification done by SubmitChanges().
        /// </summary>
        public override void SubmitChanges(ConflictMode failureMode)
        {
            base.SubmitChanges(failureMode);
        }

        private static void addChanges(IList<object> changeList, List<String> changed)
        {
            foreach (object o in changeList)
            {
                // The entity type name is reported as the table name, once per type even when
                // several rows changed.
                string type = o.GetType().Name;

                if (!changed.Contains(type))
                    changed.Add(type);

            }
        }

        private static void processChanges(ChangeSet cs)
        {
            List<String> changed = new List<string>();

            addChanges(cs.Inserts, changed);
            addChanges(cs.Updates, changed);
            addChanges(cs.Deletes, changed);

            // Raised with a null sender because the event is static.
            foreach (String t in changed)
            {
                if (TableChanged != null)
                    TableChanged(null, new ChangedTableEventArgs(t));
            }

        }

        public static event EventHandler<ChangedTableEventArgs> TableChanged;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private static AppSettings_New _activeSettings = null;
        /// <summary>
        /// Loaded once and cached for the process; a settings row written later is not re-read
        /// here.
        /// </summary>
        public static AppSettings_New ActiveSettings
        {
            get
            {
                if (_activeSettings == null)
                {
                    using (BookDataContext db = new BookDataContext())
                    {
                        _activeSettings = db.Settings.FirstOrDefault();
                    }
                }
                return _activeSettings;
            }
        }

        /// <summary>
        /// Writes the cached settings back over the database row; ActiveSettings must already have
        /// been loaded.
        /// </summary>
        public static void UpdateSettings()
        {
            using (BookDataContext db = new BookDataContext())
            {
                AppSettings_New currentSettings = db.Settings.FirstOrDefault();
                db.CopyProperties(_activeSettings, currentSettings);
                db.SubmitChanges();
            }
        }

    }

    public class ChangedTableEventArgs : EventArgs
    {
        public string TableName { get; set; }


        public ChangedTableEventArgs(string TableName)
        {
            this.TableName = TableName;
        }
    }

    
    [DataContract]
    public abstract class NotifySettingsBase : INotifyPropertyChanged
    {
        /// <summary>
        /// This call will notify all subscribers that the value has changed
        /// </summary>
        /// <param name="PropertyName">The name of the property that changed.</param>
        protected void NotifyPropertyChanged(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// This call will notify all subscribers that the value has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// This method updates the current value, but only posts a Notification when there's actually been a change
        /// </summary>
        /// <typeparam name="T">The type of value being assigned.</typeparam>
        /// <param name="name">The field name that's changing.</param>
        /// <param name="value">The new value that's being assigned to the field</param>
        /// <param name="current">The referenced variable that will be updated</param>
        protected void setValue<T>(string name, T value, ref T current)
        {
            // Notification is raised only on a real change, judged by object.Equals.
            if (!object.Equals(value, current))
            {
                // Referenced field assignment is general practice,
                // avoid overhead of looking up field by string value
                current = value;
                NotifyPropertyChanged(name);
            }
        }
    }

    
    public class MyTable : NotifySettingsBase, INotifyPropertyChanging
    {
        /// <summary>
        /// Updates the value and notifies any subscribers that the value is about to be updated.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Name"></param>
        /// <param name="current"></param>
        /// <param name="newValue"></param>
        protected void UpdateValue<T>(string Name, ref T current, T newValue)
        {           

            // PropertyChanging fires before the assignment and PropertyChanged after, the order
            // LINQ to SQL change tracking expects.
            if (!object.Equals(current, newValue))
            {
                NotifyPropertyChanging(Name);
                
                current = newValue;
                NotifyPropertyChanged(Name);
            }

        }

        public event PropertyChangingEventHandler PropertyChanging;

        protected void NotifyPropertyChanging(string PropertyName)
        {
            
            if (PropertyChanging != null)
            {
                PropertyChanging(this, new PropertyChangingEventArgs(PropertyName));
            }


        }
    }

}
