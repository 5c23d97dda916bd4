// Stand-in for System.Windows.Media of Silverlight for Windows Phone 7.1: colours, brushes, fonts,
// clip geometry and the parent walk of VisualTreeHelper (over the element tree). Nothing is drawn.
namespace System.Windows
{
    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    /// <summary>
    /// Silverlight also has None (0) and Fill, with Uniform as 2; here Uniform is 0, so
    /// default(Stretch) is Uniform.
    /// </summary>
    public enum Stretch
    {
        Uniform,
        UniformToFill
    }

    public abstract class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public class FontFamily
    {
        public FontFamily(string familyName)
        {
        }
    }

    public abstract class Geometry : DependencyObject
    {
    }

    public sealed class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public static class VisualTreeHelper
    {
        /// <summary>
        /// Gives only FrameworkElement.Parent, and null for anything else; Silverlight walks the
        /// visual tree, template parts included.
        /// </summary>
        public static DependencyObject GetParent(DependencyObject reference)
        {
            var element = reference as FrameworkElement;
            return element == null ? null : element.Parent;
        }
    }
}
