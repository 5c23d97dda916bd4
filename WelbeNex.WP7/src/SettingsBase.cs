/*
 * Gives each settings type T one shared instance, loaded from an isolated-storage file on first
 * use of Default and written back with Save. Static members belong to each closed generic type, so
 * every T has its own FileName, lock and cached instance. Default falls back to a new T when the
 * file is absent or its contents fail to deserialize.
 */
using System;
using System.IO.IsolatedStorage;
using System.IO;
using System.Runtime.Serialization;

namespace WelbeNex.WP7
{
    [DataContract]
    public abstract class SettingsBase<T> : NotifySettingsBase
        where T : class, new()
    {
        protected static string FileName { get; set; }


        static object lockObject = new object();
        private static T _default = null;

        public static T Default
        {
            get
            {
                lock (lockObject)
                {
                    if (_default == null)
                    {
                        // Creating and discarding a T runs its constructors, which gives them the
                        // chance to assign FileName before the check below.
                        System.Activator.CreateInstance<T>();
                        if (FileName == null)
                        {
                            throw new ArgumentException("FileName must be set before AppSettings can be loaded", FileName);
                        }

                        // Only SerializationException is absorbed here; isolated-storage errors
                        // still propagate out of Default.
                        try
                        {
                            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                            IsolatedStorageFile myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();

                            if (myIsolatedStorage.FileExists(FileName))
                            {
                                using (IsolatedStorageFileStream reader = myIsolatedStorage.OpenFile(FileName, FileMode.Open))
                                {
                                    object o = serializer.ReadObject(reader);
                                    _default = o as T;
                                }
                            }
                        }
                        catch (SerializationException)
                        {
                        }
                    }

                    if (_default == null)
                    {
                        _default = new T();
                    }
                    return _default;
                }
            }
        }

        /// <summary>
        /// Writes whichever instance it is called on, using that instance's runtime type, to the
        /// same FileName. It does not replace the cached Default.
        /// </summary>
        public void Save()
        {
            DataContractSerializer serializer = new DataContractSerializer(this.GetType());
            IsolatedStorageFile myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
            // CreateFile truncates or replaces the file. The stream is closed even if WriteObject
            // throws.
            using (IsolatedStorageFileStream writer = myIsolatedStorage.CreateFile(FileName))
            {
                serializer.WriteObject(writer, this);
            }
        }
    }
}
