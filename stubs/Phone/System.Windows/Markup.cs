// Stand-in for System.Windows.Markup of Silverlight for Windows Phone 7.1 (with DataTemplate): the
// XAML loader behind Application.LoadComponent. It builds the element tree of an embedded XAML
// into the component: types from xmlns and tag, converted attribute values, content, collections,
// property elements, attached properties, events wired to the root's methods, x:Name for FindName,
// plain {Binding}s and {StaticResource} converters. Styles and theme resources are ignored.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows
{
    public class DataTemplate
    {
        readonly XElement content;
        readonly object root;
        readonly string file;

        internal DataTemplate(XElement content, object root, string file)
        {
            this.content = content;
            this.root = root;
            this.file = file;
        }

        /// <summary>A fresh element tree from the template; its events go to the component that loaded it.</summary>
        public DependencyObject LoadContent()
        {
            return (DependencyObject)new XamlLoader.Builder(root, file, null).Create(content);
        }
    }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The line number goes only into the message text (see Builder.Error), whereas Silverlight's
    /// XamlParseException also exposes LineNumber and LinePosition properties.
    /// </summary>
    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }

        public XamlParseException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class XamlLoader
    {
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        const string X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        static readonly object NotConvertible = new object();

        public static void Load(object component, Uri resourceLocator)
        {
            string file;
            var doc = Read(resourceLocator, component.GetType().Assembly, out file);
            new Builder(component, file, component as FrameworkElement).Fill(component, doc.Root);
        }

        /// <summary>The x:Class type of an embedded XAML ("/Assembly;component/Pages/X.xaml", "/Pages/X.xaml"), or null.</summary>
        internal static Type ClassOf(Uri uri, Assembly assembly)
        {
            string file;
            var doc = Read(uri, assembly, out file);
            var cls = (string)doc.Root.Attribute(XName.Get("Class", X));
            return cls == null ? null : AssemblyOf(uri, assembly).GetType(cls);
        }

        static Assembly AssemblyOf(Uri uri, Assembly fallback)
        {
            string path = uri.OriginalString.TrimStart('/');
            int component = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (component < 0)
                return fallback;
            string name = path.Substring(0, component);
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                ?? Assembly.Load(name);
        }

        static XDocument Read(Uri uri, Assembly fallback, out string file)
        {
            var assembly = AssemblyOf(uri, fallback);
            string path = uri.OriginalString.Split('?', '#')[0].TrimStart('/');
            int component = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (component >= 0)
                path = path.Substring(component + 11);
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase));
            file = assembly.GetName().Name + ";component/" + path;
            if (resource == null)
                throw new XamlParseException("No XAML resource '" + path + "' in " + assembly.GetName().Name);
            using (var stream = assembly.GetManifestResourceStream(resource))
                return XDocument.Load(stream, LoadOptions.SetLineInfo);
        }

        static Type FindType(string ns, string name)
        {
            lock (types)
            {
                Type type;
                string key = ns + ":" + name;
                if (types.TryGetValue(key, out type))
                    return type;
                if (ns == Presentation)
                    type = typeof(XamlLoader).Assembly.GetExportedTypes()
                        .FirstOrDefault(t => t.Name == name && t.Namespace != null && t.Namespace.StartsWith("System.Windows"));
                else if (ns.StartsWith("clr-namespace:"))
                {
                    string full = ns.Substring(14).Split(';')[0] + "." + name;
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                        if ((type = a.GetType(full)) != null)
                            break;
                }
                return types[key] = type;
            }
        }

        static object Convert(string s, Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(string) || t == typeof(object))
                return s;
            if (t.IsEnum)
                return Enum.Parse(t, s, true);
            if (t == typeof(bool))
                return bool.Parse(s);
            if (t.IsPrimitive)
                return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
            if (t == typeof(Uri))
                return new Uri(s, UriKind.RelativeOrAbsolute);
            if (t == typeof(Thickness))
            {
                var n = s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            // Only "Auto" and "*" convert. A pixel value such as "100" or a weighted star such as
            // "2*" gives NotConvertible, so SetMember leaves the property unset, whereas
            // Silverlight parses both.
            if (t == typeof(GridLength))
                return s == "Auto" ? GridLength.Auto : s == "*" ? new GridLength(1, GridUnitType.Star) : NotConvertible;
            // Only a color name known to System.Drawing.Color converts. A hex value such as
            // "#FF0000" gives NotConvertible and the brush stays unset, whereas Silverlight
            // accepts hex colors.
            if (t.IsAssignableFrom(typeof(SolidColorBrush)))
            {
                var known = typeof(System.Drawing.Color).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (known == null)
                    return NotConvertible;
                uint argb = (uint)((System.Drawing.Color)known.GetValue(null)).ToArgb();
                return new SolidColorBrush(Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            }
            // Only TimeSpan text parses. "Automatic" and "Forever", which Silverlight accepts for
            // a Duration, make TimeSpan.Parse throw, and ConvertFor then reports a
            // XamlParseException.
            if (t == typeof(Duration))
                return new Duration(TimeSpan.Parse(s, CultureInfo.InvariantCulture));
            if (t == typeof(PropertyPath))
                return new PropertyPath(s);
            return NotConvertible;
        }

        static PropertyInfo Property(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0)
                    return p;
            }
            return null;
        }

        static EventInfo Event(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var e = t.GetEvent(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (e != null)
                    return e;
            }
            return null;
        }

        static bool Settable(PropertyInfo p)
        {
            return p != null && p.SetMethod != null && p.SetMethod.IsPublic;
        }

        /// <summary>"{Kind args}" gives Kind and args; null for a plain value (also "{}...").</summary>
        static string Extension(string value, out string argument)
        {
            argument = null;
            value = value.Trim();
            if (!value.StartsWith("{") || value.StartsWith("{}") || !value.EndsWith("}"))
                return null;
            string body = value.Substring(1, value.Length - 2).Trim();
            int space = body.IndexOfAny(new[] { ' ', ',' });
            argument = space < 0 ? "" : body.Substring(space + 1).Trim();
            return space < 0 ? body : body.Substring(0, space);
        }

        /// <summary>Splits "Path, Mode=TwoWay, Converter={StaticResource k}" at the top-level commas.</summary>
        static List<string> Arguments(string s)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i <= s.Length; i++)
            {
                if (i == s.Length || (s[i] == ',' && depth == 0))
                {
                    if (s.Substring(start, i - start).Trim().Length > 0)
                        parts.Add(s.Substring(start, i - start).Trim());
                    start = i + 1;
                }
                else if (s[i] == '{')
                    depth++;
                else if (s[i] == '}')
                    depth--;
            }
            return parts;
        }

        internal class Builder
        {
            readonly object root;
            readonly string file;
            FrameworkElement scope;
            readonly List<object> parents = new List<object>();

            internal Builder(object root, string file, FrameworkElement scope)
            {
                this.root = root;
                this.file = file;
                this.scope = scope;
            }

            Exception Error(XObject at, string message, Exception inner = null)
            {
                return new XamlParseException(file + " line " + ((IXmlLineInfo)at).LineNumber + ": " + message, inner);
            }

            Type TypeOf(XElement e, XName name)
            {
                var type = FindType(name.NamespaceName, name.LocalName);
                if (type == null)
                    throw Error(e, "unknown type <" + name.LocalName + "> in xmlns '" + name.NamespaceName + "'");
                return type;
            }

            internal object Create(XElement e)
            {
                var type = TypeOf(e, e.Name);
                if (type == typeof(DataTemplate))
                    return new DataTemplate(e.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains(".")), root, file);
                if (type == typeof(string))
                    return e.Value.Trim();
                object obj;
                try
                {
                    obj = Activator.CreateInstance(type);
                }
                catch (TargetInvocationException ex)
                {
                    if (ex.InnerException is XamlParseException)
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw Error(e, "creating " + type.FullName + " failed: " + ex.InnerException.Message, ex.InnerException);
                }
                catch (MissingMethodException ex)
                {
                    throw Error(e, type.FullName + " has no public parameterless constructor", ex);
                }
                Fill(obj, e);
                return obj;
            }

            internal void Fill(object obj, XElement e)
            {
                if (parents.Count == 0 && scope == null)
                    scope = obj as FrameworkElement;
                parents.Add(obj);
                string name = (string)e.Attribute(XName.Get("Name", X));
                if (name != null)
                {
                    var p = Property(obj.GetType(), "Name");
                    if (Settable(p) && p.PropertyType == typeof(string))
                        p.SetValue(obj, name);
                    if (scope != null && scope != obj)
                        scope.RegisterNameInScope(name, obj);
                }
                foreach (var a in e.Attributes())
                {
                    if (a.IsNamespaceDeclaration)
                        continue;
                    string ns = a.Name.NamespaceName;
                    if (ns != "" && ns != Presentation && !ns.StartsWith("clr-namespace:"))
                        continue;
                    int dot = a.Name.LocalName.IndexOf('.');
                    if (dot < 0)
                        SetMember(obj, a.Name.LocalName, a.Value, a);
                    else
                    {
                        var owner = TypeOf(e, XName.Get(a.Name.LocalName.Substring(0, dot), ns == "" ? e.GetDefaultNamespace().NamespaceName : ns));
                        SetAttached(obj, owner, a.Name.LocalName.Substring(dot + 1), a.Value, a);
                    }
                }
                var content = new List<KeyValuePair<object, XElement>>();
                foreach (var child in e.Elements())
                {
                    int dot = child.Name.LocalName.IndexOf('.');
                    if (dot < 0)
                    {
                        content.Add(new KeyValuePair<object, XElement>(Create(child), child));
                        continue;
                    }
                    var owner = TypeOf(child, XName.Get(child.Name.LocalName.Substring(0, dot), child.Name.NamespaceName));
                    string member = child.Name.LocalName.Substring(dot + 1);
                    var values = child.Elements().Select(c => new KeyValuePair<object, XElement>(Create(c), c)).ToList();
                    var property = owner.IsInstanceOfType(obj) ? Property(obj.GetType(), member) : null;
                    if (property != null)
                        Add(obj, property, values, child);
                    else if (values.Count == 1)
                        SetAttached(obj, owner, member, values[0].Key, child);
                    else
                        throw Error(child, "property element <" + child.Name.LocalName + "> needs one value here");
                }
                if (content.Count > 0)
                {
                    var attribute = (ContentPropertyAttribute)Attribute.GetCustomAttribute(obj.GetType(), typeof(ContentPropertyAttribute), true);
                    if (attribute == null)
                        throw Error(e, obj.GetType().FullName + " takes no content (no [ContentProperty])");
                    Add(obj, Property(obj.GetType(), attribute.Name), content, e);
                }
                parents.RemoveAt(parents.Count - 1);
            }

            void Add(object obj, PropertyInfo property, List<KeyValuePair<object, XElement>> values, XElement at)
            {
                if (values.Count == 1 && Settable(property)
                    && (values[0].Key == null || property.PropertyType.IsInstanceOfType(values[0].Key)))
                {
                    Set(obj, property, values[0].Key, at);
                    return;
                }
                var target = property.GetValue(obj);
                if (target == null)
                    throw Error(at, obj.GetType().Name + "." + property.Name + " is null and cannot take " + values.Count + " value(s)");
                AddItems(target, values, at);
            }

            void AddItems(object target, List<KeyValuePair<object, XElement>> values, XElement at)
            {
                foreach (var v in values)
                {
                    try
                    {
                        var dictionary = target as IDictionary;
                        var list = target as IList;
                        if (dictionary != null)
                        {
                            object key = (string)v.Value.Attribute(XName.Get("Key", X)) ?? (string)v.Value.Attribute(XName.Get("Name", X));
                            dictionary[key ?? v.Key.GetType()] = v.Key;
                        }
                        else if (list != null)
                            list.Add(v.Key);
                        else
                            throw Error(v.Value, target.GetType().FullName + " cannot take " + (v.Key == null ? "null" : v.Key.GetType().Name));
                    }
                    catch (Exception ex) when (!(ex is XamlParseException))
                    {
                        var inner = ex is TargetInvocationException ? ex.InnerException : ex;
                        throw Error(v.Value, "adding " + (v.Key == null ? "null" : v.Key.GetType().Name) + " to " + target.GetType().Name + " failed: " + inner.Message, inner);
                    }
                }
            }

            void Set(object obj, PropertyInfo property, object value, XObject at)
            {
                try
                {
                    property.SetValue(obj, value);
                }
                catch (TargetInvocationException ex)
                {
                    throw Error(at, "setting " + obj.GetType().Name + "." + property.Name + " failed: " + ex.InnerException.Message, ex.InnerException);
                }
                catch (ArgumentException ex)
                {
                    throw Error(at, "setting " + obj.GetType().Name + "." + property.Name + " failed: " + ex.Message, ex);
                }
            }

            object Resource(object key)
            {
                var holders = new List<object>(parents);
                holders.Reverse();
                holders.Add(root);
                holders.Add(Application.Current);
                foreach (var holder in holders)
                {
                    var element = holder as FrameworkElement;
                    var application = holder as Application;
                    var resources = element != null ? element.Resources : application != null ? application.Resources : null;
                    if (resources != null && resources.Contains(key))
                        return resources[key];
                }
                return null;
            }

            /// <summary>The value of "{StaticResource k}"; NotConvertible for what is ignored (styles, themes).</summary>
            object Value(string kind, string argument)
            {
                // Only StaticResource yields a value. Any other extension, such as {x:Null} or
                // {TemplateBinding X}, gives NotConvertible, and so does a StaticResource key
                // found in no holder. In both cases the attribute is skipped without error,
                // whereas Silverlight sets null for {x:Null} and throws a XamlParseException for a
                // missing resource.
                if (kind == "StaticResource")
                    return Resource(argument) ?? NotConvertible;
                return NotConvertible;
            }

            Binding MakeBinding(string argument)
            {
                var binding = new Binding();
                foreach (var part in Arguments(argument))
                {
                    int eq = part.IndexOf('=');
                    string key = eq < 0 ? "Path" : part.Substring(0, eq).Trim();
                    string v = eq < 0 ? part : part.Substring(eq + 1).Trim();
                    string inner;
                    string kind = Extension(v, out inner);
                    object value = kind == null ? v : Value(kind, inner);
                    // Only Path, Mode and Converter are read. Other settings such as ElementName
                    // or ConverterParameter fall through the switch and are dropped, whereas
                    // Silverlight honours them.
                    switch (key)
                    {
                        case "Path":
                            binding.Path = new PropertyPath(v);
                            break;
                        case "Mode":
                            // Only OneWay and TwoWay parse, so Mode=OneTime, a mode that
                            // Silverlight supports, makes Enum.Parse throw an ArgumentException
                            // here.
                            binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), v);
                            break;
                        case "Converter":
                            binding.Converter = value as IValueConverter;
                            break;
                    }
                }
                return binding;
            }

            void SetMember(object obj, string name, string value, XObject at)
            {
                var type = obj.GetType();
                var evt = Event(type, name);
                if (evt != null)
                {
                    evt.AddEventHandler(obj, Handler(evt.EventHandlerType, value, at));
                    return;
                }
                string argument;
                string kind = Extension(value, out argument);
                var property = Property(type, name);
                if (kind == "Binding")
                {
                    var element = obj as FrameworkElement;
                    if (element == null)
                        throw Error(at, "{Binding} on " + type.Name + "." + name + ", which is not a FrameworkElement");
                    element.SetBinding(DependencyProperty.FindOrRegister(type, name, property != null ? property.PropertyType : typeof(object)), MakeBinding(argument));
                    return;
                }
                if (kind == null && value.StartsWith("{}"))
                    value = value.Substring(2);
                object converted = kind != null ? Value(kind, argument) : null;
                if (converted == NotConvertible)
                    return;
                var dp = Settable(property) ? null : DependencyProperty.Find(type, name);
                if (Settable(property))
                {
                    if (kind == null)
                        converted = ConvertFor(value, property.PropertyType, at, name);
                    if (converted != NotConvertible)
                        Set(obj, property, converted, at);
                }
                else if (dp != null && obj is DependencyObject)
                {
                    if (kind == null)
                        converted = ConvertFor(value, dp.PropertyType, at, name);
                    if (converted != NotConvertible)
                        ((DependencyObject)obj).SetValue(dp, converted);
                }
                else
                    throw Error(at, type.FullName + " has no settable member '" + name + "'");
            }

            object ConvertFor(string value, Type type, XObject at, string name)
            {
                try
                {
                    return Convert(value, type);
                }
                catch (Exception ex)
                {
                    var inner = ex is TargetInvocationException ? ex.InnerException : ex;
                    throw Error(at, "'" + value + "' is no " + type.Name + " for " + name + ": " + inner.Message, inner);
                }
            }

            void SetAttached(object obj, Type owner, string name, object value, XObject at)
            {
                string text = value as string;
                string argument = null;
                string kind = text == null ? null : Extension(text, out argument);
                if (kind != null)
                {
                    value = Value(kind, argument);
                    if (value == NotConvertible)
                        return;
                    text = null;
                }
                var dp = DependencyProperty.Find(owner, name);
                if (dp == null || !(obj is DependencyObject))
                    throw Error(at, owner.FullName + " has no attached property '" + name + "'");
                if (text != null)
                {
                    value = ConvertFor(text, dp.PropertyType, at, owner.Name + "." + name);
                    if (value == NotConvertible)
                        return;
                }
                ((DependencyObject)obj).SetValue(dp, value);
            }
            Delegate Handler(Type handlerType, string method, XObject at)
            {
                for (var t = root.GetType(); t != null; t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != method)
                            continue;
                        var d = Delegate.CreateDelegate(handlerType, root, m, false);
                        if (d != null)
                            return d;
                    }
                throw Error(at, "Failed to assign to property: " + root.GetType().FullName + " has no method " + method + " fitting " + handlerType.Name);
            }
        }
    }
}
