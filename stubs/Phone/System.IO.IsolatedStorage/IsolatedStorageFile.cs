// Stand-in for System.IO.IsolatedStorage.IsolatedStorageFile, IsolatedStorageFileStream and IsolatedStorageException of
// the Windows Phone 7.1 SDK: the application's store is the folder PhoneStandIn.Storage.Root. Paths take
// '\' and '/' alike, a leading '/' is allowed, names match regardless of case as on the phone.
using System.Linq;
using PhoneStandIn;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageFile : IDisposable
    {
        private static readonly EnumerationOptions Matching = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, MatchType = MatchType.Win32 };

        private IsolatedStorageFile()
        {
        }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            Storage.EnsureShared();
            return new IsolatedStorageFile();
        }

        /// <summary>The store holds no handle of its own; its streams close themselves.</summary>
        public void Dispose()
        {
        }

        public long AvailableFreeSpace
        {
            get { return new DriveInfo(Storage.Root).AvailableFreeSpace; }
        }

        /// <summary>The full path of a store path (the root is read at each call).</summary>
        internal static string Map(string path)
        {
            string full = Storage.Root;
            foreach (string part in (path ?? "").Split('/', '\\'))
            {
                if (part.Length == 0 || part == ".")
                    continue;
                if (part == "..")
                    throw new ArgumentException("Path must stay inside isolated storage: " + path);
                string next = Path.Combine(full, part);
                if (!Path.Exists(next) && Directory.Exists(full))
                    next = Directory.EnumerateFileSystemEntries(full).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase)) ?? next;
                full = next;
            }
            return full;
        }

        public bool FileExists(string path)
        {
            return File.Exists(Map(path));
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(Map(path));
        }

        public void CreateDirectory(string dir)
        {
            Directory.CreateDirectory(Map(dir));
        }

        public void DeleteDirectory(string dir)
        {
            // A missing or non-empty directory throws exceptions of the IOException family here,
            // whereas the phone throws IsolatedStorageException.
            Directory.Delete(Map(dir));
        }

        /// <summary>As on the phone, a file that isn't there can't be deleted.</summary>
        public void DeleteFile(string file)
        {
            if (!File.Exists(Map(file)))
                throw new IsolatedStorageException("Unable to delete file.");
            File.Delete(Map(file));
        }

        public void MoveFile(string sourceFileName, string destinationFileName)
        {
            File.Move(Map(sourceFileName), Map(destinationFileName));
        }

        public void CopyFile(string sourceFileName, string destinationFileName, bool overwrite)
        {
            File.Copy(Map(sourceFileName), Map(destinationFileName), overwrite);
        }

        public IsolatedStorageFileStream CreateFile(string path)
        {
            return OpenFile(path, FileMode.Create);
        }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode)
        {
            // FileMode.Append with ReadWrite access makes FileStream throw ArgumentException here,
            // whereas the phone's OpenFile(path, mode) opens Append with Write access.
            return OpenFile(path, mode, FileAccess.ReadWrite);
        }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access)
        {
            return new IsolatedStorageFileStream(Map(path), mode, access);
        }

        public string[] GetFileNames()
        {
            return GetFileNames("*");
        }

        public string[] GetFileNames(string searchPattern)
        {
            return Search(searchPattern, false);
        }

        public string[] GetDirectoryNames()
        {
            return GetDirectoryNames("*");
        }

        public string[] GetDirectoryNames(string searchPattern)
        {
            return Search(searchPattern, true);
        }

        private static string[] Search(string searchPattern, bool directories)
        {
            // A null pattern throws NullReferenceException here, not the ArgumentNullException the
            // phone throws.
            string pattern = searchPattern.Replace('\\', '/');
            int slash = pattern.LastIndexOf('/');
            string dir = Map(slash < 0 ? "" : pattern.Substring(0, slash));
            pattern = pattern.Substring(slash + 1);
            if (!Directory.Exists(dir))
                return new string[0];
            string[] found = directories ? Directory.GetDirectories(dir, pattern, Matching) : Directory.GetFiles(dir, pattern, Matching);
            return found.Select(Path.GetFileName).ToArray();
        }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        /// <summary>
        /// Sharing is always FileShare.None, so even two read-only streams on one file collide
        /// here, whereas the phone opens read-only streams with FileShare.Read.
        /// </summary>
        internal IsolatedStorageFileStream(string fullPath, FileMode mode, FileAccess access)
            : base(fullPath, mode, access, FileShare.None)
        {
        }
    }

    public class IsolatedStorageException : Exception
    {
        public IsolatedStorageException(string message) : base(message)
        {
        }
    }
}
