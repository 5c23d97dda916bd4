// Stand-in for the phone's application storage location: the folder that holds this run's isolated
// storage (WP7_STORAGE, else a new temporary folder per process). Setting Root switches storage.
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace PhoneStandIn
{
    public static class Storage
    {
        private static readonly object sync = new object();
        private static string root;

        public static string Root
        {
            get
            {
                lock (sync)
                {
                    if (root == null)
                    {
                        string path = Environment.GetEnvironmentVariable("WP7_STORAGE");
                        root = string.IsNullOrEmpty(path) ? Directory.CreateTempSubdirectory("wp7storage-").FullName : Path.GetFullPath(path);
                        EnsureShared();
                    }
                    return root;
                }
            }
            set
            {
                lock (sync)
                {
                    root = Path.GetFullPath(value);
                    EnsureShared();
                }
                IsolatedStorageSettings.Reload();
            }
        }

        /// <summary>The folders phone storage always has.</summary>
        internal static void EnsureShared()
        {
            foreach (string dir in new[] { "ShellContent", "transfers", "media" })
            {
                Directory.CreateDirectory(Path.Combine(root ?? Root, "shared", dir));
            }
        }
    }
}
