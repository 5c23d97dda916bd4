// Stand-in for System.Windows.Media.ImageSource and System.Windows.Media.Imaging (Silverlight for
// Windows Phone 7.1): images are neither decoded nor drawn.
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
    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
        }

        public void SetSource(Stream streamSource)
        {
        }
    }
}
