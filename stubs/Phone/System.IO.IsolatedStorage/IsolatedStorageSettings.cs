// Stand-in for System.IO.IsolatedStorage.IsolatedStorageSettings of the Windows Phone 7.1 SDK: the
// application's key/value settings, kept in memory and written by Save to "__ApplicationSettings"
// in the store's root (JSON: per key the value's type name and the value), read back by later runs.
using System.Collections.Generic;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static readonly object sync = new object();
        private static IsolatedStorageSettings application;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (sync)
                {
                    if (application == null)
                    {
                        application = new IsolatedStorageSettings();
                        application.Load();
                    }
                    return application;
                }
            }
        }

        public object this[string key]
        {
            get { lock (sync) return values[key]; }
            set { lock (sync) values[key] = value; }
        }

        public bool Contains(string key)
        {
            lock (sync) return values.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            lock (sync) return values.Remove(key);
        }

        /// <summary>
        /// Nothing reaches the file unless Save is called, whereas the phone also saves the
        /// settings when the application exits. Values go through System.Text.Json rather than the
        /// phone's DataContractSerializer, so a type comes back only as far as System.Text.Json can
        /// read it back.
        /// </summary>
        public void Save()
        {
            lock (sync)
            {
                var stored = new Dictionary<string, Entry>();
                foreach (KeyValuePair<string, object> pair in values)
                {
                    Type type = pair.Value == null ? null : pair.Value.GetType();
                    stored[pair.Key] = new Entry
                    {
                        Type = type == null ? null : type.FullName + ", " + type.Assembly.GetName().Name,
                        Value = JsonSerializer.SerializeToElement(pair.Value, type ?? typeof(object))
                    };
                }
                string path = IsolatedStorageFile.Map(FileName);
                File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(stored));
                File.Move(path + ".tmp", path, true);
            }
        }

        /// <summary>Storage switched: the settings are those of the new root.</summary>
        internal static void Reload()
        {
            lock (sync)
            {
                if (application != null)
                {
                    application.values.Clear();
                    application.Load();
                }
            }
        }

        private void Load()
        {
            string path = IsolatedStorageFile.Map(FileName);
            if (!File.Exists(path))
                return;
            foreach (KeyValuePair<string, Entry> pair in JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllBytes(path)))
            {
                Type type = pair.Value.Type == null ? null : Type.GetType(pair.Value.Type);
                if (pair.Value.Type == null || type != null)
                    values[pair.Key] = type == null ? null : pair.Value.Value.Deserialize(type);
            }
        }

        private sealed class Entry
        {
            public string Type { get; set; }
            public JsonElement Value { get; set; }
        }
    }
}
