/*
 * Picks an icon for a SkyDrive list entry from its LiveObjectType: Parent gets the back icon,
 * Album and Folder the folder icon, and every other type, including audio and video, the save
 * icon. Values of any other type give null; ConvertBack throws.
 */
using System;
using System.Windows.Data;
using SkydriveSDK;
using System.Windows.Media.Imaging;

namespace WelbeNex.WP7.Controls
{
    public class SkydriveTypeConverter : IValueConverter
    {
        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is LiveObjectType)
            {
                LiveObjectType type = (LiveObjectType)value;
                string uri = null;
                switch (type)
                {
                    case LiveObjectType.Parent:
                        uri = "/images/dark/appbar.back.rest.png";
                        break;
                    case LiveObjectType.Album:
                    case LiveObjectType.Folder:
                        uri = "/images/dark/appbar.folder.rest.png";
                        break;
                    default:
                        uri = "/images/dark/appbar.save.rest.png";
                        break;
                }
                // Each call makes a new BitmapImage from a relative Uri rather than reusing one.
                return new BitmapImage(new Uri(uri, UriKind.Relative));
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
