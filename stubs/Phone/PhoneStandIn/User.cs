// Stand-in for the phone's user: taps, holds, typing, picking and the back key, delivered to the
// app's elements on the UI thread as the phone delivers them; each action waits until the UI
// thread has handled it (and what it queued).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PhoneStandIn
{
    public static class User
    {
        /// <summary>A short tap: touch down, manipulation, touch up; a button clicks, an item of a list is selected.</summary>
        public static void Tap(UIElement element)
        {
            PhoneHost.OnUIThread(() =>
            {
                var button = Ancestor<ButtonBase>(element);
                Press(element, button);
                Release(element, button, true);
            });
        }

        /// <summary>Press and hold; the element's context menu (if any) opens and is returned.</summary>
        public static ContextMenu Hold(UIElement element)
        {
            var button = Ancestor<ButtonBase>(element);
            ContextMenu menu = null;
            PhoneHost.OnUIThread(() =>
            {
                for (var e = element as FrameworkElement; e != null && menu == null; e = e.Parent as FrameworkElement)
                    menu = ContextMenuService.GetContextMenu(e);
                Press(element, button);
            });
            Thread.Sleep(1200);
            PhoneHost.OnUIThread(() =>
            {
                Release(element, button, menu == null);
                if (menu != null)
                    menu.IsOpen = true;
            });
            return menu;
        }

        public static void Click(object target)
        {
            if (target is UIElement && !(target is MenuItem))
            {
                Tap((UIElement)target);
                return;
            }
            PhoneHost.OnUIThread(() =>
            {
                if (target is MenuItem)
                    ((MenuItem)target).RaiseClick();
                else if (target is ApplicationBarIconButton)
                    ((ApplicationBarIconButton)target).RaiseClick();
                else if (target is ApplicationBarMenuItem)
                    ((ApplicationBarMenuItem)target).RaiseClick();
                else
                    throw new ArgumentException("Nothing to click: " + target);
            });
        }

        public static void Select(Selector list, object item)
        {
            PhoneHost.OnUIThread(() =>
            {
                if (!list.Items.Contains(item))
                    throw new ArgumentException("The list has no item " + item);
                list.SelectedItem = item;
            });
        }

        public static void Select(Selector list, int index)
        {
            PhoneHost.OnUIThread(() => list.SelectedIndex = index);
        }

        /// <summary>Types into the box, which then loses the focus (its TwoWay bindings write back).</summary>
        public static void Type(TextBox textBox, string text)
        {
            PhoneHost.OnUIThread(() =>
            {
                textBox.UserType(text);
                Control.ClearFocus();
            });
        }

        /// <summary>Taps the link with this text on the page the browser shows.</summary>
        public static void TapLink(WebBrowser browser, string text)
        {
            PhoneHost.OnUIThread(() => browser.TapLink(text));
        }

        public static void Check(ToggleSwitch toggle, bool isChecked)
        {
            PhoneHost.OnUIThread(() => toggle.IsChecked = isChecked);
        }

        /// <summary>Types a password into the box.</summary>
        public static void Type(PasswordBox box, string text)
        {
            PhoneHost.OnUIThread(() => box.Password = text);
        }

        /// <summary>The back key: the page may cancel it; otherwise back to the previous page, or the app closes.</summary>
        public static void BackKey()
        {
            PhoneHost.OnUIThread(() =>
            {
                var page = PhoneHost.CurrentPage;
                if (page == null || page.RaiseBackKeyPress())
                    return;
                if (page.NavigationService.CanGoBack)
                    page.NavigationService.GoBack();
                else
                    PhoneHost.CloseApp();
            });
        }

        public static IList<T> Find<T>(FrameworkElement root, Func<T, bool> match = null) where T : class
        {
            var found = new List<T>();
            PhoneHost.OnUIThread(() => Collect(root, match, found));
            return found;
        }

        static void Collect<T>(object element, Func<T, bool> match, List<T> found) where T : class
        {
            var t = element as T;
            if (t != null && (match == null || match(t)))
                found.Add(t);
            var fe = element as FrameworkElement;
            if (fe != null)
                foreach (var child in fe.LogicalChildren)
                    Collect(child, match, found);
        }

        static T Ancestor<T>(UIElement element) where T : class
        {
            for (var e = element as FrameworkElement; e != null; e = e.Parent as FrameworkElement)
                if (e is T)
                    return e as T;
            return null;
        }

        static void Press(UIElement element, ButtonBase button)
        {
            if (element is TextBox)
                ((TextBox)element).Focus();
            else
                Control.ClearFocus();
            // a button takes the touch itself: its own mouse events are not passed on
            if (button == null)
                element.RaiseMouseLeftButtonDown();
            element.RaiseManipulationStarted();
        }

        static void Release(UIElement element, ButtonBase button, bool click)
        {
            if (button == null)
                element.RaiseMouseLeftButtonUp();
            else if (click)
                button.RaiseClick();
            element.RaiseManipulationCompleted();
            if (button == null && click)
                SelectContainer(element);
        }

        static void SelectContainer(UIElement element)
        {
            for (var e = element as FrameworkElement; e != null; e = e.Parent as FrameworkElement)
            {
                var list = e.Parent as Selector;
                if (list != null)
                {
                    object item = list.Items.Contains(e) ? e : e.DataContext;
                    if (list.Items.Contains(item))
                        list.SelectedItem = item;
                    return;
                }
            }
        }
    }
}
