// A short example of the BoxFiles library: signs in to Dropbox with e-mail and password, lists a
// folder (folders marked with /) and downloads its first file into isolated storage. The client
// answers through its events, on a worker thread, so each step waits for one of them.
// Usage: dotnet run --project examples/BoxFiles -- <e-mail> <password> [folder] [storage folder]
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using BoxFiles;
using PhoneStandIn;

namespace BoxFilesExample
{
    public static class Program
    {
        static readonly AutoResetEvent answered = new AutoResetEvent(false);
        static string error;

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: BoxFilesExample <e-mail> <password> [folder] [storage folder]");
                return;
            }
            if (args.Length > 3)
                Storage.Root = args[3];
            var client = new DropBoxClient("example-app-key", "example-app-secret");
            MetaData folder = null;
            string downloaded = null;
            client.DropBoxError += message => { error = message; answered.Set(); };
            client.TokenReceived += () => answered.Set();
            client.FolderMetadata += data => { folder = data; answered.Set(); };
            client.FileDownloaded += file => { downloaded = file; answered.Set(); };

            client.getToken(args[0], args[1]);
            if (!Answered("sign in"))
                return;
            Console.WriteLine("Signed in as " + args[0]);

            client.getFolderFiles(args.Length > 2 ? args[2] : "");
            if (!Answered("list"))
                return;
            Console.WriteLine("Folder " + (folder.Path == "" ? "/" : folder.Path) + ":");
            foreach (DropBoxItem item in folder.Contents)
                Console.WriteLine("  " + (item.IsDir ? item.Path + "/" : item.Path + "  (" + item.Size + ")"));

            DropBoxItem first = folder.Contents.FirstOrDefault(i => !i.IsDir);
            if (first == null)
                return;
            IsolatedStorageFile.GetUserStoreForApplication().CreateDirectory("downloads");
            client.getFile(first.Path.Substring(first.Path.LastIndexOf('/') + 1), folder.Path, "downloads");
            if (!Answered("download"))
                return;
            Console.WriteLine("Downloaded " + first.Path + " to " + Path.Combine(Storage.Root, downloaded.TrimStart('/')));
        }

        static bool Answered(string step)
        {
            error = null;
            if (!answered.WaitOne(30000))
                error = "no answer";
            if (error != null)
                Console.WriteLine(step + " failed: " + error);
            return error == null;
        }
    }
}
