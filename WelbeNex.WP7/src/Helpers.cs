/*
 * Utility methods for the phone app. GetBitmapImage loads an image from isolated storage.
 * SetTransition attaches turnstile navigation animations to a page. GetUsedIsolatedStorage totals
 * the bytes of every file in the application store by walking its folders recursively.
 */
using System.IO;
using WelbeNex.WP7.Downloads;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Controls;


namespace WelbeNex.WP7
{
    public static class Helpers
    {

        public static BitmapImage GetBitmapImage(string path)
        {
            var iso = IsolatedStorageFile.GetUserStoreForApplication();
            // When the file is absent the method returns null, so callers must handle a missing
            // image.
            if (iso.FileExists(path))
            {
                IsolatedStorageFileStream file = iso.OpenFile(path, FileMode.Open);
                // The whole file is read into a byte array and the file stream is closed before
                // decoding, so the bitmap reads from an in-memory copy rather than from the open
                // file.
                byte[] bytes = new byte[file.Length];
                file.Read(bytes, 0, bytes.Length);
                file.Close();

                var source = new BitmapImage();
                System.IO.MemoryStream inputstream = new System.IO.MemoryStream(bytes);
                source.SetSource(inputstream);
                return source;
            }
            return null;
        }

        public static void SetTransition(PhoneApplicationPage page)
        {
            // Each direction has its own mode. Forward and backward navigation both animate on
            // entry here and on exit below.
            NavigationInTransition niTran = new NavigationInTransition()
            {
                Forward = new TurnstileTransition()
                {
                    Mode = TurnstileTransitionMode.ForwardIn
                },
                Backward = new TurnstileTransition()
                {
                    Mode = TurnstileTransitionMode.BackwardIn
                }
            };

            NavigationOutTransition noTran = new NavigationOutTransition()
            {
                Forward = new TurnstileTransition()
                {
                    Mode = TurnstileTransitionMode.ForwardOut
                },
                Backward = new TurnstileTransition()
                {
                    Mode = TurnstileTransitionMode.BackwardOut
                }
            };


            // This only attaches the transitions to the page. The DropBoxCredentials constructor
            // calls it right after InitializeComponent.
            TransitionService.SetNavigationInTransition(page, niTran);
            TransitionService.SetNavigationOutTransition(page, noTran);
        }

        // Return the number of bytes used in isolated storage.
        public static long GetUsedIsolatedStorage()
        {
            // Obtain the virtual store for the application.
            IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

            // Calculate the current storage status.
            var result = getFolderSize(iso, "");

            return result;
        }

        // This method recursively accesses the directories in
        // isolated storage to determine the used space.
        private static long getFolderSize(IsolatedStorageFile iso, string name)
        {
            long result = 0;

            string subFolderSearchPattern = name + "/*";
            string[] currentSubFolders = iso.GetDirectoryNames(subFolderSearchPattern);

            // Add up the file sizes in the subfolders.
            foreach (string s in currentSubFolders)
            {
                string path = System.IO.Path.Combine(name, s);
                // Each level of nested folders adds one level of recursion. A subfolder's total
                // includes everything below it.
                result += getFolderSize(iso, path);
            }

            // Add up the file sizes in the current folder.
            string currentFilesPattern = name + "/*";
            string[] currentFiles = iso.GetFileNames(currentFilesPattern);
            foreach (string p in currentFiles)
            {
                IsolatedStorageFileStream isoFileStream = iso.OpenFile(
                    System.IO.Path.Combine(name, p), FileMode.Open);
                // Sizes are read from each opened stream's Length, so only file contents are
                // counted and not any overhead for the folders.
                result += isoFileStream.Length;
                isoFileStream.Close();
            }

            return result;
        }
    }
}
