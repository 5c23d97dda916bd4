/*
 * Slider that resets its clip whenever its size changes. The clip is its own bounds widened by 12
 * pixels at each end of its orientation axis, and it also takes a margin from the application
 * resources when one is defined.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WP7Audiobook
{
    public class PhoneSlider : Slider
    {
        public PhoneSlider()
        {
            this.SizeChanged += new SizeChangedEventHandler(PhoneSlider_SizeChanged);
        }

        void PhoneSlider_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero width or height skips the update, so no empty clip is set.
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                Rect rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
                if (this.Orientation == Orientation.Horizontal)
                {
                    // For example, a width of 400 gives a clip running from -12 to 412 (width
                    // 424). Content up to 12 pixels past either end stays visible, while anything
                    // beyond the height is cut off.
                    rect.X -= 12;
                    rect.Width += 24;


                    object temp = Application.Current.Resources["PhoneHorizontalMargin"];
                    if (temp != null)
                    {
                        // The resource is assumed to be a Thickness, and a null lookup leaves
                        // Margin unchanged.
                        Margin = (Thickness)temp;
                    }

                }
                else
                {
                    rect.Y -= 12;
                    rect.Height += 24;

                    object temp = Application.Current.Resources["PhoneVerticalMargin"];
                    if (temp != null)
                    {
                        Margin = (Thickness)temp;
                    }
                }

                Clip = new RectangleGeometry { Rect = rect };
            }
        }
    }
}
