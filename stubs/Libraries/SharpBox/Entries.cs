// Stand-in for the file system entries of AppLimit SharpBox's WP7 storage provider: a Dropbox file
// or folder from its v0 metadata; a folder's children are fetched when first asked for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AppLimit.CloudComputing.SharpBox.StorageProvider.WP7
{
    internal class CloudFileEntry : ICloudFileSystemEntry
    {
        protected readonly CloudStorage Storage;
        internal readonly string Path;
        private ICloudDirectoryEntry parent;

        protected CloudFileEntry(CloudStorage storage, string path, ICloudDirectoryEntry parent)
        {
            Storage = storage;
            Path = path;
            this.parent = parent;
        }

        public string Name
        {
            get { return Path.Substring(Path.LastIndexOf('/') + 1); }
        }

        public long Length { get; private set; }

        // Null for the root "/"; otherwise the listing folder, or a folder made from the path.
        public ICloudDirectoryEntry Parent
        {
            get
            {
                if (parent == null && Path != "/")
                {
                    parent = new CloudDirectoryEntry(Storage, "/" + Path.Substring(0, Path.LastIndexOf('/')).Trim('/'), null);
                }
                return parent;
            }
        }

        internal static CloudFileEntry Create(CloudStorage storage, JObject metadata, CloudDirectoryEntry parent)
        {
            string path = "/" + ((string)metadata["path"] ?? "").Trim('/');
            CloudFileEntry entry;
            if ((bool?)metadata["is_dir"] == true)
            {
                var folder = new CloudDirectoryEntry(storage, path, parent);
                folder.Fill(metadata);
                entry = folder;
            }
            else
            {
                entry = new CloudFileEntry(storage, path, parent);
            }
            entry.Length = (long?)metadata["bytes"] ?? 0;
            return entry;
        }
    }

    internal class CloudDirectoryEntry : CloudFileEntry, ICloudDirectoryEntry
    {
        private List<ICloudFileSystemEntry> children;

        internal CloudDirectoryEntry(CloudStorage storage, string path, ICloudDirectoryEntry parent)
            : base(storage, path, parent)
        {
        }

        private List<ICloudFileSystemEntry> Listing
        {
            get
            {
                if (children == null)
                {
                    Fill(Storage.Metadata(Path));
                }
                return children ?? new List<ICloudFileSystemEntry>();
            }
        }

        internal void Fill(JObject metadata)
        {
            if (metadata != null && metadata["contents"] is JArray contents)
            {
                children = contents.Select(c => (ICloudFileSystemEntry)Create(Storage, (JObject)c, this)).ToList();
            }
        }

        // A name in this folder, or a relative path such as "docs/notes".
        public ICloudFileSystemEntry GetChild(string name)
        {
            ICloudFileSystemEntry entry = this;
            foreach (string part in name.Split('/').Where(p => p.Length > 0))
            {
                var folder = entry as CloudDirectoryEntry;
                entry = folder == null ? null : folder.Listing.FirstOrDefault(c => string.Equals(c.Name, part, StringComparison.OrdinalIgnoreCase));
            }
            return entry;
        }

        public IEnumerator<ICloudFileSystemEntry> GetEnumerator()
        {
            return Listing.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
