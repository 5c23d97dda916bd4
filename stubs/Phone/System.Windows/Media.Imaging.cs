// Stand-in for System.Windows.Media.ImageSource and System.Windows.Media.Imaging (Silverlight for
// Windows Phone 7.1): images keep their source uri or the bytes read from their stream; nothing is
// decoded or drawn.
using System;
using System.IO;

namespace System.Windows.Media
{
    public abstract class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        internal byte[] Data { get; private set; }

        public void SetSource(Stream streamSource)
        {
            var copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Data = copy.ToArray();
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }
}
