// Stand-in for the Silverlight for Windows Phone Toolkit (Microsoft.Phone.Controls.Toolkit): the
// context menu attached to an element, ListPicker, ToggleSwitch, and the page transitions (kept as
// plain settings; nothing is animated).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Microsoft.Phone.Controls
{
    /// <summary>A menu of MenuItems; it takes its owner's DataContext, as the toolkit's does.</summary>
    public class ContextMenu : ItemsControl
    {
        internal FrameworkElement Owner { get; private set; }

        /// <summary>
        /// This is a plain flag here: setting it shows nothing, and the toolkit menu's Opened and
        /// Closed events are missing.
        /// </summary>
        public bool IsOpen { get; set; }

        internal void Attach(FrameworkElement owner)
        {
            if (Owner != null)
                Owner.DataContextChanged -= OwnerDataContextChanged;
            Owner = owner;
            if (owner == null)
                return;
            owner.DataContextChanged += OwnerDataContextChanged;
            DataContext = owner.DataContext;
        }

        void OwnerDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DataContext = Owner.DataContext;
        }
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty =
            DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService),
                new PropertyMetadata(ContextMenuChanged));

        /// <summary>
        /// Only the getter is offered; the toolkit also has SetContextMenu.
        /// </summary>
        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            return (ContextMenu)element.GetValue(ContextMenuProperty);
        }

        static void ContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var old = e.OldValue as ContextMenu;
            if (old != null)
                old.Attach(null);
            var menu = e.NewValue as ContextMenu;
            if (menu != null)
                menu.Attach(d as FrameworkElement);
        }
    }

    public class MenuItem : Control
    {
        public object Header { get; set; }

        public event RoutedEventHandler Click;

        /// <summary>The user's tap on the item: its menu closes, then Click.</summary>
        internal void RaiseClick()
        {
            if (!IsEnabled)
                return;
            var menu = Parent as ContextMenu;
            if (menu != null)
                menu.IsOpen = false;
            if (Click != null)
                Click(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    /// <summary>Always has a selection while it has items (the first, unless one is picked).</summary>
    public class ListPicker : Selector
    {
        public object Header { get; set; }

        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                if (Items.Count > 0 && !Items.Contains(value))
                    throw new System.InvalidOperationException("SelectedItem must always be set to a valid value.");
                base.SelectedItem = value;
            }
        }

        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (SelectedIndex == -1 && Items.Count > 0)
                SelectedIndex = 0;
        }
    }

    public class ToggleSwitch : ContentControl
    {
        public object Header { get; set; }

        /// <summary>
        /// This is a plain property here, with no Checked, Unchecked or Click events, which the
        /// toolkit's switch raises.
        /// </summary>
        public bool? IsChecked { get; set; }
    }

    public class TransitionFrame : PhoneApplicationFrame
    {
    }

    public enum TurnstileTransitionMode
    {
        ForwardIn,
        ForwardOut,
        BackwardIn,
        BackwardOut
    }

    public class TurnstileTransition : DependencyObject
    {
        public TurnstileTransitionMode Mode { get; set; }
    }

    public abstract class NavigationTransition : DependencyObject
    {
        public TurnstileTransition Forward { get; set; }
        public TurnstileTransition Backward { get; set; }
    }

    public class NavigationInTransition : NavigationTransition
    {
    }

    public class NavigationOutTransition : NavigationTransition
    {
    }

    public static class TransitionService
    {
        public static readonly DependencyProperty NavigationInTransitionProperty =
            DependencyProperty.RegisterAttached("NavigationInTransition", typeof(NavigationInTransition), typeof(TransitionService), null);
        public static readonly DependencyProperty NavigationOutTransitionProperty =
            DependencyProperty.RegisterAttached("NavigationOutTransition", typeof(NavigationOutTransition), typeof(TransitionService), null);

        public static void SetNavigationInTransition(UIElement element, NavigationInTransition value)
        {
            element.SetValue(NavigationInTransitionProperty, value);
        }

        public static void SetNavigationOutTransition(UIElement element, NavigationOutTransition value)
        {
            element.SetValue(NavigationOutTransitionProperty, value);
        }
    }
}
