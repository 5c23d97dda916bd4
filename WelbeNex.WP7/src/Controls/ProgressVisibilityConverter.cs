/*
 * Shows a bound number as Visibility: any value above zero is Visible, while zero, negatives and
 * null (which Convert.ToInt64 reads as 0) are Collapsed; ConvertBack throws.
 */
using System;
using System.Windows.Data;
using System.Windows;
using WelbeNex.WP7.Downloads;

namespace WelbeNex.WP7.Controls
{
    public class ProgressVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unconvertible values throw here.
            long val = System.Convert.ToInt64(value);
            if (val > 0)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
