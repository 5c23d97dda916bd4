// Stand-in for System.Windows.Data (Silverlight for Windows Phone 7.1): plain bindings. A binding
// reads its path from the element's inherited DataContext (or its Source), follows
// INotifyPropertyChanged, and with Mode=TwoWay writes back what the element's code reports.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace System.Windows.Data
{
    public enum BindingMode
    {
        OneWay,
        OneTime,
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

    public class BindingExpressionBase
    {
    }

    public class Binding
    {
        object source;
        INotifyPropertyChanged listened;
        PropertyChangedEventHandler listener;

        public Binding() { }

        public Binding(string path)
        {
            Path = new PropertyPath(path);
        }

        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }

        static PropertyInfo TargetProperty(FrameworkElement element, DependencyProperty dp)
        {
            return element.GetType().GetProperty(dp.Name, BindingFlags.Public | BindingFlags.Instance);
        }

        object SourceObject(FrameworkElement element)
        {
            return Source ?? element.DataContext;
        }

        /// <summary>The object that holds the path's last property, and that property.</summary>
        PropertyInfo Resolve(object root, out object owner)
        {
            owner = root;
            if (Path == null || string.IsNullOrEmpty(Path.Path) || Path.Path == ".")
                return null;
            string[] parts = Path.Path.Split('.');
            for (int i = 0; i < parts.Length - 1 && owner != null; i++)
            {
                var p = owner.GetType().GetProperty(parts[i]);
                owner = p == null ? null : p.GetValue(owner, null);
            }
            return owner == null ? null : owner.GetType().GetProperty(parts[parts.Length - 1]);
        }

        internal void Attach(FrameworkElement element, DependencyProperty dp)
        {
            Detach(element, dp);
            source = SourceObject(element);
            Update(element, dp);
            object owner;
            Resolve(source, out owner);
            listened = owner as INotifyPropertyChanged;
            if (listened != null && Mode != BindingMode.OneTime)
            {
                listener = (s, e) =>
                {
                    string last = Path == null ? null : Path.Path.Substring(Path.Path.LastIndexOf('.') + 1);
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == last)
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

        internal void Detach(FrameworkElement element, DependencyProperty dp)
        {
            if (listened != null)
                listened.PropertyChanged -= listener;
            listened = null;
            listener = null;
        }

        void Update(FrameworkElement element, DependencyProperty dp)
        {
            object owner;
            var p = Resolve(source, out owner);
            object value = p != null ? p.GetValue(owner, null) : (Path == null || string.IsNullOrEmpty(Path.Path) || Path.Path == "." ? source : null);
            if (Converter != null)
                value = Converter.Convert(value, dp.PropertyType, ConverterParameter, CultureInfo.CurrentCulture);
            value = ConvertTo(value, dp.PropertyType);
            var target = TargetProperty(element, dp);
            if (target != null && target.CanWrite)
                target.SetValue(element, value, null);
            else
                element.SetValue(dp, value);
        }

        /// <summary>Writes the element's value back to the source (TwoWay bindings).</summary>
        internal void WriteBack(FrameworkElement element, DependencyProperty dp)
        {
            if (Mode != BindingMode.TwoWay)
                return;
            object owner;
            var p = Resolve(source, out owner);
            if (p == null || !p.CanWrite)
                return;
            var target = TargetProperty(element, dp);
            object value = target != null ? target.GetValue(element, null) : element.GetValue(dp);
            if (Converter != null)
                value = Converter.ConvertBack(value, p.PropertyType, ConverterParameter, CultureInfo.CurrentCulture);
            p.SetValue(owner, ConvertTo(value, p.PropertyType), null);
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string))
                return value.ToString();
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying.IsEnum && value is string)
                return Enum.Parse(underlying, (string)value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(underlying))
                return System.Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
            // a path bound to Image.Source becomes an image of that uri, as the phone converts it
            if (type == typeof(System.Windows.Media.ImageSource) && (value is string || value is Uri))
                return new System.Windows.Media.Imaging.BitmapImage(value as Uri ?? new Uri((string)value, UriKind.RelativeOrAbsolute));
            return value;
        }
    }
}
