// Stand-in for the core of System.Windows (Silverlight for Windows Phone 7.1): the dependency
// property store, UIElement/FrameworkElement with parent links, inherited DataContext, names
// for FindName and simple bindings, Application and Deployment.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }

        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) : this(null, propertyChangedCallback) { }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }

        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public sealed class DependencyProperty
    {
        public static readonly object UnsetValue = new object();

        internal static readonly List<DependencyProperty> All = new List<DependencyProperty>();

        DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            Metadata = metadata ?? new PropertyMetadata(null);
            lock (All)
                All.Add(this);
        }

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }

        internal object DefaultValue
        {
            get
            {
                if (Metadata.DefaultValue != null)
                    return Metadata.DefaultValue;
                return PropertyType.IsValueType ? Activator.CreateInstance(PropertyType) : null;
            }
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, typeMetadata);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata);
        }

        internal static DependencyProperty Find(Type ownerType, string name)
        {
            // static DP fields register on first use of the type; make sure they have
            for (var t = ownerType; t != null; t = t.BaseType)
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            lock (All)
            {
                for (var t = ownerType; t != null; t = t.BaseType)
                    foreach (var p in All)
                        if (p.OwnerType == t && p.Name == name)
                            return p;
            }
            return null;
        }

        /// <summary>The registered property, or one registered now (XAML bindings to plain CLR properties).</summary>
        internal static DependencyProperty FindOrRegister(Type ownerType, string name, Type propertyType)
        {
            lock (All)
                return Find(ownerType, name) ?? new DependencyProperty(name, propertyType, ownerType, null);
        }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher { get { return Dispatcher.UIThread; } }

        public bool CheckAccess()
        {
            return Dispatcher.CheckAccess();
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            if (values.TryGetValue(dp, out value))
                return value;
            return dp.DefaultValue;
        }

        /// <summary>
        /// Stores any value without checking its type against dp.PropertyType and without checking
        /// the calling thread. Silverlight throws an ArgumentException for a value of the wrong
        /// type and an UnauthorizedAccessException when SetValue is called off the UI thread.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            values[dp] = value;
            if (!Equals(old, value))
            {
                var args = new DependencyPropertyChangedEventArgs(dp, old, value);
                if (dp.Metadata.PropertyChangedCallback != null)
                    dp.Metadata.PropertyChangedCallback(this, args);
                OnPropertyChanged(args);
            }
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : DependencyProperty.UnsetValue;
        }

        internal virtual void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    /// <summary>
    /// Only two members here, with Right numbered 1; Silverlight's HorizontalAlignment has Left,
    /// Center, Right and Stretch, numbered 0 to 3.
    /// </summary>
    public enum HorizontalAlignment { Left, Right }

    public enum VerticalAlignment { Top, Center }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));

        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }

        /// <summary>
        /// This is a plain property here, so setting it raises no change notification and it cannot
        /// be bound or animated. Silverlight backs Clip with UIElement.ClipProperty.
        /// </summary>
        public System.Windows.Media.Geometry Clip { get; set; }

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event KeyEventHandler KeyDown;
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        UIElement ParentElement
        {
            get
            {
                var element = this as FrameworkElement;
                return element == null ? null : element.Parent as UIElement;
            }
        }

        internal virtual void OnManipulationStartedCore(ManipulationStartedEventArgs e)
        {
        }

        internal virtual void OnManipulationCompletedCore(ManipulationCompletedEventArgs e)
        {
        }

        // The user's touch on this element; the events bubble up to the parents.
        internal void RaiseMouseLeftButtonDown()
        {
            var e = new MouseButtonEventArgs { OriginalSource = this };
            // Every ancestor's handlers run, because the args here have no Handled flag. In
            // Silverlight, a handler that sets e.Handled on MouseButtonEventArgs keeps the event
            // from reaching ordinary handlers further up the tree.
            for (var el = this; el != null; el = el.ParentElement)
                if (el.MouseLeftButtonDown != null)
                    el.MouseLeftButtonDown(el, e);
        }

        internal void RaiseMouseLeftButtonUp()
        {
            var e = new MouseButtonEventArgs { OriginalSource = this };
            for (var el = this; el != null; el = el.ParentElement)
                if (el.MouseLeftButtonUp != null)
                    el.MouseLeftButtonUp(el, e);
        }

        internal void RaiseManipulationStarted()
        {
            var e = new ManipulationStartedEventArgs { OriginalSource = this };
            for (var el = this; el != null; el = el.ParentElement)
            {
                el.OnManipulationStartedCore(e);
                if (el.ManipulationStarted != null)
                    el.ManipulationStarted(el, e);
            }
        }

        internal void RaiseManipulationCompleted()
        {
            var e = new ManipulationCompletedEventArgs { OriginalSource = this };
            for (var el = this; el != null; el = el.ParentElement)
            {
                el.OnManipulationCompletedCore(e);
                if (el.ManipulationCompleted != null)
                    el.ManipulationCompleted(el, e);
            }
        }

    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty =
            DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), null);
        public static readonly DependencyProperty MarginProperty =
            DependencyProperty.Register("Margin", typeof(Thickness), typeof(FrameworkElement), null);
        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty HeightProperty =
            DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));

        readonly Dictionary<string, object> names = new Dictionary<string, object>();
        readonly Dictionary<DependencyProperty, Binding> bindings = new Dictionary<DependencyProperty, Binding>();
        ResourceDictionary resources;
        bool loaded;

        public string Name { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// Both alignments are plain properties here, so they default to the first enum member
        /// (Left, and Top). Silverlight's FrameworkElement backs them with dependency properties
        /// that default to Stretch.
        /// </summary>
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }

        public DependencyObject Parent { get; private set; }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
        }

        public object DataContext
        {
            get
            {
                object local = ReadLocalValue(DataContextProperty);
                if (local != DependencyProperty.UnsetValue)
                    return local;
                var parent = Parent as FrameworkElement;
                return parent != null ? parent.DataContext : null;
            }
            set { SetValue(DataContextProperty, value); }
        }

        public Thickness Margin
        {
            get { return (Thickness)GetValue(MarginProperty); }
            set { SetValue(MarginProperty, value); }
        }

        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event SizeChangedEventHandler SizeChanged;
        public event EventHandler<DependencyPropertyChangedEventArgs> DataContextChanged;

        /// <summary>Children of this element, for walking the tree (name lookup, loading, bindings).</summary>
        internal virtual IEnumerable<object> LogicalChildren
        {
            get { yield break; }
        }

        /// <summary>Links a child into the tree under this element (content, children, items).</summary>
        internal void Adopt(object child)
        {
            var element = child as FrameworkElement;
            if (element == null || element.Parent == this)
                return;
            object oldContext = element.DataContext;
            element.Parent = this;
            element.InheritedContextChanged(oldContext);
            if (loaded)
                element.RaiseLoaded();
        }

        internal void Disown(object child)
        {
            var element = child as FrameworkElement;
            if (element == null || element.Parent != this)
                return;
            object oldContext = element.DataContext;
            element.Parent = null;
            element.InheritedContextChanged(oldContext);
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == DataContextProperty)
                OnDataContextChanged(e.OldValue);
        }

        void InheritedContextChanged(object oldContext)
        {
            if (ReadLocalValue(DataContextProperty) == DependencyProperty.UnsetValue && !ReferenceEquals(oldContext, DataContext))
                OnDataContextChanged(oldContext);
        }

        void OnDataContextChanged(object oldContext)
        {
            foreach (var binding in new List<KeyValuePair<DependencyProperty, Binding>>(bindings))
                binding.Value.Attach(this, binding.Key);
            if (DataContextChanged != null)
                DataContextChanged(this, new DependencyPropertyChangedEventArgs(DataContextProperty, oldContext, DataContext));
            foreach (var child in LogicalChildren)
            {
                var element = child as FrameworkElement;
                if (element != null)
                    element.InheritedContextChanged(oldContext);
            }
        }

        internal void SetBinding(DependencyProperty dp, Binding binding)
        {
            Binding old;
            if (bindings.TryGetValue(dp, out old))
                old.Detach();
            bindings[dp] = binding;
            binding.Attach(this, dp);
        }

        internal void WriteBackBindings()
        {
            foreach (var binding in bindings)
                binding.Value.WriteBack(this, binding.Key);
        }

        internal void RegisterNameInScope(string name, object element)
        {
            // A repeated name silently replaces the earlier element here, whereas Silverlight
            // rejects duplicate x:Name values within one namescope with a XamlParseException.
            names[name] = element;
            var timeline = element as System.Windows.Media.Animation.Timeline;
            if (timeline != null)
                timeline.NameScope = this;
        }

        public object FindName(string name)
        {
            object found;
            if (names.TryGetValue(name, out found))
                return found;
            foreach (var child in LogicalChildren)
            {
                var element = child as FrameworkElement;
                if (element == null)
                    continue;
                if (element.Name == name)
                    return element;
                // a child that is a name scope of its own (a user control) keeps its names to itself
                if (element.names.Count > 0)
                    continue;
                found = element.FindName(name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Raises Loaded on this element and then on its children, once.</summary>
        internal void RaiseLoaded()
        {
            if (loaded)
                return;
            loaded = true;
            if (Loaded != null)
                Loaded(this, new RoutedEventArgs { OriginalSource = this });
            foreach (var child in LogicalChildren)
            {
                var element = child as FrameworkElement;
                if (element != null)
                    element.RaiseLoaded();
            }
        }

        internal void RaiseUnloaded()
        {
            if (!loaded)
                return;
            loaded = false;
            if (Unloaded != null)
                Unloaded(this, new RoutedEventArgs { OriginalSource = this });
            foreach (var child in LogicalChildren)
            {
                var element = child as FrameworkElement;
                if (element != null)
                    element.RaiseUnloaded();
            }
        }
    }

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size NewSize { get; internal set; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class ResourceDictionary : Dictionary<object, object>
    {
        public bool Contains(object key)
        {
            return ContainsKey(key);
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        static Application current;

        public Application()
        {
            current = this;
            Resources = new ResourceDictionary();
            ThemeResources.AddTo(Resources);
            ApplicationLifetimeObjects = new List<object>();
        }

        public static Application Current { get { return current; } }

        public ResourceDictionary Resources { get; private set; }

        public UIElement RootVisual { get; set; }

        public IList<object> ApplicationLifetimeObjects { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Hands an exception of the UI thread to the app's UnhandledException; true if handled.</summary>
        internal static bool ReportUnhandled(Exception ex)
        {
            var app = current;
            if (app == null || app.UnhandledException == null)
                return false;
            var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            app.UnhandledException(app, args);
            return args.Handled;
        }

        /// <summary>Fills the component from its XAML (an embedded resource of the component's assembly).</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            System.Windows.Markup.XamlLoader.Load(component, resourceLocator);
        }
    }

    public class Deployment : DependencyObject
    {
        static readonly Deployment current = new Deployment();

        public static Deployment Current { get { return current; } }
    }
}
