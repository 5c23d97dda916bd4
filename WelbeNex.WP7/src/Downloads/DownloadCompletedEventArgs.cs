/*
 * Carries the details of a finished download to its handlers, starting unhandled, and reduces the
 * given path to its first segment.
 */
using System;
using System.IO;

namespace WelbeNex.WP7.Downloads
{
    public class DownloadCompletedEventArgs : EventArgs
    {
        #region Public Properties

        public Uri Source { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public Stream Stream { get; set; }
        public bool Handled { get; set; }
        public object Tag { get; set; }
        #endregion

        public DownloadCompletedEventArgs(Uri Source, string Path, string Name, Stream Stream, object Tag)
        {
            this.Name = Name;
            this.Path = Path;
            this.Stream = Stream;
            this.Source = Source;
            this.Handled = false;
            this.Tag = Tag;

            // Example: "/music/rock/a.mp3" loses its leading slash and is cut at the next one,
            // leaving "music"; a path without slashes stays whole, and null or empty is kept as
            // is.
            if (!string.IsNullOrEmpty(this.Path))
            {
                if (this.Path.StartsWith("/"))
                    this.Path = this.Path.Substring(1);

                int slashIndex = this.Path.IndexOf("/");
                if (slashIndex != -1)
                {
                    this.Path = this.Path.Substring(0, slashIndex);
                }
            }
        }
    }
}
