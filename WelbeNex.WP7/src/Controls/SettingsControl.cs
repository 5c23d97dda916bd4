/*
 * A content control carrying a Title and a Description, both bindable dependency properties that
 * default to null; its visuals come from the default style keyed by its own type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WelbeNex.WP7.Controls
{
    public class SettingsControl : ContentControl
    {
        #region Properties

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title",
            typeof (string), typeof (SettingsControl), new PropertyMetadata(null));

        public string Title
        {
            get { return (string) GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description",
            typeof (string), typeof (SettingsControl), new PropertyMetadata(null));

        public string Description
        {
            get { return (string) GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        #endregion

        public SettingsControl()
        {
            // Setting the key to this type makes the theme look up a style for SettingsControl
            // instead of the one for ContentControl.
            DefaultStyleKey = typeof(SettingsControl);
        }
    }
}
