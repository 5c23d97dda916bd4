/*
 * Exposes SharpBox cloud storage operations as Tasks so callers can await them. The two OpenAsync
 * overloads adapt the Begin/End callback pattern through a TaskCompletionSource. The other async
 * helpers run blocking SharpBox calls on a worker through TaskEx.Run. GetFullPath is synchronous
 * and builds a slash-separated path by walking an entry's parent links.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using AppLimit.CloudComputing.SharpBox;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;

namespace WelbeNex.WP7.Downloads
{
    public static class SharpBoxAsyncExtensions
    {
        public static Task<ICloudStorageAccessToken> OpenAsync(this CloudStorage storage, DropBoxConfiguration config, DropBoxCredentials cred)
        {
            var tcs = new TaskCompletionSource<ICloudStorageAccessToken>();
            storage.BeginOpenRequest((iar) =>
            {
                try
                {
                    // If EndOpenRequest throws, the exception is passed to the task through
                    // TrySetException, so whoever awaits the task sees the failure.
                    tcs.SetResult(storage.EndOpenRequest(iar));
                }
                catch (Exception x) { tcs.TrySetException(x); }
            }, config, cred);
            return tcs.Task;
        }

        /// <summary>
        /// Works the same as the credentials overload, but it opens the storage with an access
        /// token that was obtained earlier instead of with credentials.
        /// </summary>
        public static Task<ICloudStorageAccessToken> OpenAsync(this CloudStorage storage, DropBoxConfiguration config, ICloudStorageAccessToken token)
        {
            var tcs = new TaskCompletionSource<ICloudStorageAccessToken>();
            storage.BeginOpenRequest((iar) =>
            {
                try
                {
                    tcs.SetResult(storage.EndOpenRequest(iar));
                }
                catch (Exception x) { tcs.TrySetException(x); }
            }, config, token);
            return tcs.Task;
        }

        public static async Task<ICloudDirectoryEntry> GetRootAsync(this CloudStorage storage)
        {
            return await TaskEx.Run(() => { return storage.GetRoot(); });
        }

        public static async Task<List<ICloudFileSystemEntry>> GetChildrenAsync(this ICloudDirectoryEntry directory)
        {
            return await TaskEx.Run(() => { 
                var result = new List<ICloudFileSystemEntry>();
                // The entries are copied into a List on the worker, so the caller gets a completed
                // collection and does not enumerate the directory itself.
                foreach (ICloudFileSystemEntry i in directory)
                {
                    result.Add(i);
                }
                return result;
            });
        }

        public static string GetFullPath(this ICloudFileSystemEntry entry)
        {
            string path = entry.Name;
            // Parents are prefixed until a parent has no parent or its name is empty, and that
            // parent is not included. Example: "a.txt" whose parent is "docs", whose parent is
            // named "", gives "docs/a.txt".
            while (entry.Parent != null && entry.Parent.Name != "")
            {
                entry = entry.Parent;
                path = entry.Name + "/" + path;
            }
            return path;
        }

        public static async Task<Uri> GetFileSystemObjectUrlAsync(this CloudStorage storage, string path, ICloudDirectoryEntry parent)
        {
            return await TaskEx.Run(() => { return storage.GetFileSystemObjectUrl(path, parent); });
        }

        public static async Task UploadFileAsync(this CloudStorage storage, Stream uploadDataStream, string targetFileName, ICloudDirectoryEntry targetContainer)
        {
            // The stream is used on the worker thread, so the caller must keep it open until the
            // returned task completes.
            await TaskEx.Run(()=> { storage.UploadFile(uploadDataStream, targetFileName, targetContainer); });
        }

        public static async Task<ICloudDirectoryEntry> GetFolderAsync(this CloudStorage storage, string path)
        {
            return await TaskEx.Run(() => { return storage.GetFolder(path); });
        }
    }
}
