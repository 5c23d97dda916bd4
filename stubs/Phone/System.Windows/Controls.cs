// Stand-in for System.Windows.Controls of Silverlight for Windows Phone 7.1: the controls the
// project uses, as a plain element tree (content, children, items) with their events. Items
// controls show ItemsSource in Items and expand ItemTemplate per item with the item as DataContext.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
    public enum GridUnitType
    {
        Auto,
        Star
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }

        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation
    {
        Vertical,
        Horizontal
    }

    public enum TextWrapping
    {
        NoWrap,
        Wrap
    }

    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public Thickness Padding { get; set; }
        public Thickness BorderThickness { get; set; }
        public Brush Foreground { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        protected object DefaultStyleKey { get; set; }

        /// <summary>
        /// The focus is one static field, and no GotFocus or LostFocus event is raised, unlike
        /// Silverlight, which raises both as routed events.
        /// </summary>
        static Control focused;

        /// <summary>Takes the focus; the control that had it loses it (a TextBox then writes back its bindings).</summary>
        public bool Focus()
        {
            if (!IsEnabled || Visibility != Visibility.Visible)
                return false;
            var old = focused;
            focused = this;
            if (old != null && old != this)
                old.OnLostFocusCore();
            return true;
        }

        /// <summary>The user taps elsewhere: the focused control loses the focus.</summary>
        internal static void ClearFocus()
        {
            var old = focused;
            focused = null;
            if (old != null)
                old.OnLostFocusCore();
        }

        internal virtual void OnLostFocusCore()
        {
        }

        internal override void OnManipulationStartedCore(ManipulationStartedEventArgs e)
        {
            OnManipulationStarted(e);
        }

        internal override void OnManipulationCompletedCore(ManipulationCompletedEventArgs e)
        {
            OnManipulationCompleted(e);
        }

        protected virtual void OnManipulationStarted(ManipulationStartedEventArgs e)
        {
        }

        protected virtual void OnManipulationDelta(ManipulationDeltaEventArgs e)
        {
        }

        protected virtual void OnManipulationCompleted(ManipulationCompletedEventArgs e)
        {
        }
    }

    [System.Windows.Markup.ContentProperty("Content")]
    public class ContentControl : Control
    {
        object content;

        public object Content
        {
            get { return content; }
            set
            {
                if (ReferenceEquals(content, value))
                    return;
                Disown(content);
                content = value;
                Adopt(content);
            }
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get
            {
                if (content != null)
                    yield return content;
            }
        }
    }

    [System.Windows.Markup.ContentProperty("Content")]
    public class UserControl : Control
    {
        UIElement content;

        public UIElement Content
        {
            get { return content; }
            set
            {
                if (ReferenceEquals(content, value))
                    return;
                Disown(content);
                content = value;
                Adopt(content);
            }
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get
            {
                if (content != null)
                    yield return content;
            }
        }
    }

    /// <summary>Children of a panel: adding links them into the tree under the panel.</summary>
    public sealed class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            UIElement item = this[index];
            base.RemoveItem(index);
            owner.Disown(item);
        }
    }

    [System.Windows.Markup.ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        readonly UIElementCollection children;

        public Panel()
        {
            children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get { return children; } }

        public Brush Background { get; set; }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return children; }
        }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty =
            DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);

        readonly List<RowDefinition> rows = new List<RowDefinition>();
        readonly List<ColumnDefinition> columns = new List<ColumnDefinition>();

        public List<RowDefinition> RowDefinitions { get { return rows; } }
        public List<ColumnDefinition> ColumnDefinitions { get { return columns; } }
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata(""));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value ?? ""); }
        }

        public TextWrapping TextWrapping { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; } = 20;
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata(""));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value ?? ""); }
        }

        /// <summary>The user types into the box: it takes the focus and holds the text.</summary>
        internal void UserType(string text)
        {
            Focus();
            Text = text;
        }

        internal override void OnLostFocusCore()
        {
            WriteBackBindings();
        }
    }

    public sealed class PasswordBox : Control
    {
        string password = "";

        public string Password
        {
            get { return password; }
            set { password = value ?? ""; }
        }

    }

    public sealed class Image : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ImageSource), typeof(Image), null);

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public Stretch Stretch { get; set; } = Stretch.Uniform;
    }

    public class Button : ButtonBase
    {
    }

    public class ListBoxItem : ContentControl
    {
    }

    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    /// <summary>
    /// Maximum starts at 1 from RangeBase, whereas Silverlight's Slider defaults it to 10.
    /// </summary>
    public class Slider : RangeBase
    {
        public Orientation Orientation { get; set; }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        internal SelectionChangedEventArgs(IList addedItems)
        {
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>Items of an items control: its own items, or what ItemsSource holds.</summary>
    public sealed class ItemCollection : Collection<object>
    {
        readonly ItemsControl owner;

        internal ItemCollection(ItemsControl owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Items can be added or inserted directly while ItemsSource is set, which Silverlight
        /// refuses with InvalidOperationException. The next reload of the source drops such items.
        /// </summary>
        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            owner.ItemInserted(index, item);
        }

        protected override void RemoveItem(int index)
        {
            object item = this[index];
            base.RemoveItem(index);
            owner.ItemRemoved(index, item);
        }

        protected override void ClearItems()
        {
            while (Count > 0)
                RemoveItem(Count - 1);
        }
    }

    [System.Windows.Markup.ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl),
                new PropertyMetadata((d, e) => ((ItemsControl)d).OnItemsSourceChanged((IEnumerable)e.OldValue)));

        readonly ItemCollection items;
        readonly List<object> containers = new List<object>();

        public ItemsControl()
        {
            items = new ItemCollection(this);
        }

        public ItemCollection Items { get { return items; } }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate { get; set; }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return containers; }
        }

        void OnItemsSourceChanged(IEnumerable oldSource)
        {
            var old = oldSource as INotifyCollectionChanged;
            if (old != null)
                old.CollectionChanged -= SourceCollectionChanged;
            var source = ItemsSource as INotifyCollectionChanged;
            if (source != null)
                source.CollectionChanged += SourceCollectionChanged;
            ReloadSource();
        }

        void ReloadSource()
        {
            items.Clear();
            if (ItemsSource != null)
                foreach (object item in ItemsSource)
                    items.Add(item);
        }

        void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A change raised off the UI thread is posted to the dispatcher here, whereas
            // Silverlight throws UnauthorizedAccessException for cross-thread access.
            if (!CheckAccess())
            {
                Dispatcher.BeginInvoke(() => SourceCollectionChanged(sender, e));
                return;
            }
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
            {
                for (int i = 0; i < e.NewItems.Count; i++)
                    items.Insert(e.NewStartingIndex + i, e.NewItems[i]);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0)
            {
                for (int i = 0; i < e.OldItems.Count; i++)
                    items.RemoveAt(e.OldStartingIndex);
            }
            else
                ReloadSource();
        }

        /// <summary>The element shown for an item: the item itself, or its template with the item as DataContext.</summary>
        object ContainerFor(object item)
        {
            // No ListBoxItem or ContentPresenter wraps the item. The element itself, the
            // template's root or a TextBlock of its ToString is what LogicalChildren holds.
            if (item is UIElement)
                return item;
            if (ItemTemplate == null)
                return new TextBlock { Text = item == null ? "" : item.ToString(), DataContext = item };
            var element = ItemTemplate.LoadContent() as FrameworkElement;
            if (element != null)
                element.DataContext = item;
            return element;
        }

        internal void ItemInserted(int index, object item)
        {
            object container = ContainerFor(item);
            containers.Insert(index, container);
            Adopt(container);
            OnItemsChanged();
        }

        internal void ItemRemoved(int index, object item)
        {
            object container = containers[index];
            containers.RemoveAt(index);
            Disown(container);
            OnItemsChanged();
        }

        internal virtual void OnItemsChanged()
        {
        }
    }

    public class ListBox : Selector
    {
        /// <summary>
        /// Does nothing here, whereas Silverlight's ListBox scrolls the item into view.
        /// </summary>
        public void ScrollIntoView(object item)
        {
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    using System.Windows.Controls;

    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>The user's tap on the button (nothing happens while it is disabled).</summary>
        internal void RaiseClick()
        {
            if (!IsEnabled)
                return;
            Focus();
            if (Click != null)
                Click(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public abstract class RangeBase : Control
    {
        double minimum, maximum = 1, value;

        public double Minimum
        {
            get { return minimum; }
            set
            {
                minimum = value;
                if (maximum < minimum)
                    maximum = minimum;
                Value = this.value;
            }
        }

        public double Maximum
        {
            get { return maximum; }
            set
            {
                maximum = Math.Max(value, minimum);
                Value = this.value;
            }
        }

        public double Value
        {
            get { return value; }
            // No ValueChanged event is raised here, unlike Silverlight's RangeBase.
            set { this.value = Math.Min(Math.Max(value, minimum), maximum); }
        }
    }

    /// <summary>Single selection over the items; SelectionChanged on every change.</summary>
    public abstract class Selector : ItemsControl
    {
        object selectedItem;
        int selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value < -1 || value >= Items.Count)
                    throw new ArgumentOutOfRangeException("value");
                Select(value, value == -1 ? null : Items[value]);
            }
        }

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                int index = Items.IndexOf(value);
                Select(index, index == -1 ? null : value);
            }
        }

        /// <summary>
        /// Only AddedItems is filled, so a deselected item is reported nowhere. Silverlight's
        /// SelectionChangedEventArgs also lists it in RemovedItems.
        /// </summary>
        void Select(int index, object item)
        {
            selectedIndex = index;
            if (Equals(item, selectedItem))
                return;
            var added = new List<object>();
            if (item != null)
                added.Add(item);
            selectedItem = item;
            if (SelectionChanged != null)
                SelectionChanged(this, new SelectionChangedEventArgs(added) { OriginalSource = this });
        }

        internal override void OnItemsChanged()
        {
            int index = selectedItem == null ? -1 : Items.IndexOf(selectedItem);
            Select(index, index == -1 ? null : selectedItem);
        }
    }
}
