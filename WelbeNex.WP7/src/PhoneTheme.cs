/*
 * Reads the platform theme resources from the application's resource dictionary once and exposes
 * them through one lazily created shared instance. The private constructor calls getColor for each
 * brush key, which falls back to a fixed color when the key is absent. It then reads the thickness
 * and opacity entries directly and works out the two overlay colors from the background's red
 * channel. Values are captured only at construction, so later changes to the resources are not
 * seen, and Current must first be read once Application.Current exists.
 */
using System;
using System.Windows.Media;
using System.Windows;
namespace WelbeNex.WP7
{
    public class PhoneTheme
    {

        #region Singleton
        /// <summary>
        /// Guards creation so that concurrent first reads of Current produce a single instance.
        /// </summary>
        static readonly object currentLock = new object();
        private static PhoneTheme _current;
        public static PhoneTheme Current
        {
            get
            {
                // The outer check skips locking once the instance exists; the inner check stops a
                // thread that waited on the lock from building a second one.
                if (_current == null)
                {
                    lock (currentLock)
                    {
                        if (_current == null)
                            _current = new PhoneTheme();
                    }
                }
                return _current;
            }
        }
        #endregion

        public Color PhoneBackgroundColor { get; private set; }

        public Color PhoneForegroundColor { get; private set; }

        public Color PhoneInactiveColor { get; private set; }

        public Color PhoneDisabledColor { get; private set; }

        public Color PhoneSubtleColor { get; private set; }

        public Color PhoneAccentColor { get; private set; }

        public Color PhoneContrastBackgroundColor { get; private set; }

        public Color PhoneContrastForegroundColor { get; private set; }

        public Color PhoneTextBoxColor { get; private set; }

        public Color PhoneBorderColor { get; private set; }

        public Color PhoneSemitransparentColor { get; private set; }

        public Color PhoneChromeColor { get; private set; }

        public Color ImageOverlay { get; private set; }

        public Color ContrastImageOverlay { get; private set; }

        public Thickness PhoneBorderThickness { get; private set; }

        public bool DarkTheme { get; private set; }

        /// <summary>
        /// The entry is cast to SolidColorBrush, so a resource of another brush type under that key
        /// throws InvalidCastException instead of returning the default.
        /// </summary>
        private Color getColor(string resourceName, Color defaultColor)
        {
            if (Application.Current.Resources.Contains(resourceName))
            {
                var brush = (SolidColorBrush)Application.Current.Resources[resourceName];
                return brush.Color;
            }
            return defaultColor;
        }
        private PhoneTheme()
        {
            // Each default applies only when its key is missing; for example, with no accent brush
            // the accent becomes ARGB 255,27,161,226.
            PhoneAccentColor = getColor("PhoneAccentBrush", Color.FromArgb(255, 27, 161, 226));
            PhoneForegroundColor = getColor("PhoneForegroundBrush", Color.FromArgb(255, 255, 255, 255));
            PhoneBackgroundColor = getColor("PhoneBackgroundBrush", Color.FromArgb(255, 0, 0, 0));
            PhoneContrastBackgroundColor = getColor("PhoneContrastBackgroundBrush", Color.FromArgb(255, 255, 255, 255));
            PhoneContrastForegroundColor = getColor("PhoneContrastForegroundBrush", Color.FromArgb(255, 0, 0, 0));
            PhoneInactiveColor = getColor("PhoneInactiveBrush", Color.FromArgb(51, 51, 51, 51));
            PhoneDisabledColor = getColor("PhoneDisabledBrush", Color.FromArgb(102, 102, 102, 102));
            PhoneSubtleColor = getColor("PhoneSubtleBrush", Color.FromArgb(0, 0, 0, 0));
            PhoneTextBoxColor = getColor("PhoneTextBoxBrush", Color.FromArgb(204, 204, 204, 204));
            PhoneBorderColor = getColor("PhoneBorderBrush", Color.FromArgb(191, 255, 255, 255));
            PhoneSemitransparentColor = getColor("PhoneSemitransparentBrush", Color.FromArgb(170, 0, 0, 0));
            PhoneChromeColor = getColor("PhoneChromeBrush", Color.FromArgb(255, 31, 31, 31));

            // Falls back to a uniform thickness of 3 on every side.
            if (Application.Current.Resources.Contains("PhoneBorderThickness"))
                PhoneBorderThickness = (Thickness)Application.Current.Resources["PhoneBorderThickness"];
            else
                PhoneBorderThickness = new Thickness(3);

            // A present entry is unboxed to double?, so a stored null becomes null and a boxed
            // non-double throws; a missing key yields 1.
            double? darkThemeOpacity = Application.Current.Resources.Contains("PhoneDarkThemeOpacity") ? (double?)Application.Current.Resources["PhoneDarkThemeOpacity"] : 1;
            // Null counts as 1, so DarkTheme is true only for an opacity of exactly 1, or none;
            // for example, 0 gives false.
            DarkTheme = (darkThemeOpacity ?? 1) == 1;

            // With a black background (R 0), ImageOverlay is fully transparent and the contrast
            // overlay has alpha 51. With a white one (R 255), the roles swap and
            // ContrastImageOverlay has alpha 0.
            if (PhoneBackgroundColor.R < 170)
            {
                ImageOverlay = Color.FromArgb(0, 51, 51, 51);
                ContrastImageOverlay = Color.FromArgb(51, 51, 51, 51);
            }
            else
            {
                ImageOverlay = Color.FromArgb(51, 51, 51, 51);
                ContrastImageOverlay = Color.FromArgb(0, 51, 0, 0);
            }
        }
    }
}
