/*
 * Turns a bound Color into a new SolidColorBrush of that color; other values give null, and
 * ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace WelbeNex.WP7.Controls
{
    public class ColorToBrushConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A struct can't be used with as, hence is plus cast.
            if (value is Color)
            {
                Color c = (Color)value;
                return new SolidColorBrush(c);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
