// Stand-in for System.Windows.Data (Silverlight for Windows Phone 7.1): plain bindings. A binding
// reads its path from the element's inherited DataContext, follows
// INotifyPropertyChanged, and with Mode=TwoWay writes back what the element's code reports.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace System.Windows.Data
{
    public enum BindingMode
    {
        OneWay,
        TwoWay
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public class PropertyPath
    {
        public PropertyPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class Binding
    {
        object source;
        INotifyPropertyChanged listened;
        PropertyChangedEventHandler listener;

        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; }
        public IValueConverter Converter { get; set; }

        static PropertyInfo TargetProperty(FrameworkElement element, DependencyProperty dp)
        {
            return element.GetType().GetProperty(dp.Name, BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>The source's property the path names; null for "{Binding}".</summary>
        PropertyInfo Resolve()
        {
            if (Path == null || string.IsNullOrEmpty(Path.Path) || source == null)
                return null;
            // Only a single property name resolves here. A dotted or indexed path such as
            // Item.Title finds no property, so the target receives null and no change is followed,
            // whereas Silverlight walks each step of the path.
            return source.GetType().GetProperty(Path.Path);
        }

        internal void Attach(FrameworkElement element, DependencyProperty dp)
        {
            Detach();
            source = element.DataContext;
            Update(element, dp);
            listened = Resolve() != null ? source as INotifyPropertyChanged : null;
            if (listened != null)
            {
                listener = (s, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == Path.Path)
                    {
                        if (element.CheckAccess())
                            Update(element, dp);
                        else
                            element.Dispatcher.BeginInvoke(() => Update(element, dp));
                    }
                };
                listened.PropertyChanged += listener;
            }
        }

        internal void Detach()
        {
            if (listened != null)
                listened.PropertyChanged -= listener;
            listened = null;
            listener = null;
        }

        void Update(FrameworkElement element, DependencyProperty dp)
        {
            var p = Resolve();
            object value = p != null ? p.GetValue(source, null) : (Path == null || string.IsNullOrEmpty(Path.Path) ? source : null);
            if (Converter != null)
                value = Converter.Convert(value, dp.PropertyType, null, CultureInfo.CurrentCulture);
            value = ConvertTo(value, dp.PropertyType);
            var target = TargetProperty(element, dp);
            if (target != null && target.CanWrite)
                target.SetValue(element, value, null);
            else
                element.SetValue(dp, value);
        }

        internal void WriteBack(FrameworkElement element, DependencyProperty dp)
        {
            if (Mode != BindingMode.TwoWay)
                return;
            var p = Resolve();
            if (p == null || !p.CanWrite)
                return;
            var target = TargetProperty(element, dp);
            object value = target != null ? target.GetValue(element, null) : element.GetValue(dp);
            p.SetValue(source, ConvertTo(value, p.PropertyType), null);
        }

        static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string))
                return value.ToString();
            // a path bound to Image.Source becomes an image of that uri, as the phone converts it
            if (type == typeof(System.Windows.Media.ImageSource) && (value is string || value is Uri))
                return new System.Windows.Media.Imaging.BitmapImage(value as Uri ?? new Uri((string)value, UriKind.RelativeOrAbsolute));
            return value;
        }
    }
}
