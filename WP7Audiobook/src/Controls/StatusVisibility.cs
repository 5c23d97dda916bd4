/*
 * A one-way binding converter from a background transfer's status to a visibility. It collapses
 * the element only while the transfer is Transferring and shows it for every other status. A value
 * that is not a TransferStatus converts to null. ConvertBack always throws, so bindings using it
 * in two-way mode fail on write-back.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using System.Windows.Data;

using Microsoft.Phone.BackgroundTransfer;

namespace WP7Audiobook.Controls
{
    public class StatusVisibility : IValueConverter
    {
        // convert from transfer status to visibility
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is TransferStatus)
            {
                var status = (TransferStatus)value;
                switch (status)
                {
                    case (TransferStatus.Transferring):
                        return Visibility.Collapsed;
                    // Every status except Transferring counts as visible, including paused,
                    // waiting and completed.
                    default:
                        return Visibility.Visible;
                }
            }

            return null;
        }

        // if someone tries to convert back, warn them!
        public object ConvertBack(object value, Type targetType,
object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
