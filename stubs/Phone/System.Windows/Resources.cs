// Stand-in for System.Windows.Resources of Silverlight for Windows Phone 7.1: the namespace the
// project's files import (nothing of it is used; StreamResourceInfo keeps the namespace present).
using System.IO;

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }

        public Stream Stream { get; private set; }
        public string ContentType { get; private set; }
    }
}
