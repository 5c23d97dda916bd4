// Stand-in for the phone's theme resources, which the phone merges into every app's
// Application.Resources: the dark theme with the blue accent, as the emulator starts. Only the
// keys the project reads are held.
using System.Windows.Media;

namespace System.Windows
{
    internal static class ThemeResources
    {
        internal static void AddTo(ResourceDictionary resources)
        {
            Brush(resources, "PhoneAccentBrush", 0xFF1BA1E2);
            Brush(resources, "PhoneForegroundBrush", 0xFFFFFFFF);
            Brush(resources, "PhoneBackgroundBrush", 0xFF000000);
            Brush(resources, "PhoneContrastBackgroundBrush", 0xFFFFFFFF);
            Brush(resources, "PhoneContrastForegroundBrush", 0xFF000000);
            Brush(resources, "PhoneInactiveBrush", 0x33FFFFFF);
            Brush(resources, "PhoneDisabledBrush", 0x66FFFFFF);
            Brush(resources, "PhoneSubtleBrush", 0x99FFFFFF);
            Brush(resources, "PhoneTextBoxBrush", 0xBFFFFFFF);
            Brush(resources, "PhoneBorderBrush", 0xBFFFFFFF);
            Brush(resources, "PhoneSemitransparentBrush", 0xAA000000);
            Brush(resources, "PhoneChromeBrush", 0xFF1F1F1F);
            resources["PhoneBorderThickness"] = new Thickness(3);
            resources["PhoneDarkThemeOpacity"] = 1.0;
        }

        static void Brush(ResourceDictionary resources, string key, uint argb)
        {
            resources[key] = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        }
    }
}
