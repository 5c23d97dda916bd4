/*
 * Hands a bound string to Helpers.GetBitmapImage and returns whatever it gives; a non-string value
 * reaches it as null through the as cast, and ConvertBack throws.
 */
using System;
using System.Windows.Data;

namespace WelbeNex.WP7.Controls
{
    public class CoverImageConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string uri = value as string;
            return Helpers.GetBitmapImage(uri);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
