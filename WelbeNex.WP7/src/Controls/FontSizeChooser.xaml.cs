/*
 * Lets the user step an integer font size with minus and plus buttons while showing the number and
 * a sample text. The CLR setters store the dependency property and then update tbFontSize or
 * tbSample. Values applied straight to the dependency properties skip those setters and leave the
 * display as it is.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelbeNex.WP7.Controls
{
    public partial class FontSizeChooser : UserControl
    {
        /// <summary>
        /// The family defaults to Courier New, and the size below defaults to 12.
        /// </summary>
        public static readonly DependencyProperty TextFontFamilyProperty =
            DependencyProperty.Register( "TextFontFamily", typeof( FontFamily ), typeof( FontSizeChooser ), new PropertyMetadata( new FontFamily( "Courier New" ) ) );
        public static readonly DependencyProperty TextFontSizeProperty =
            DependencyProperty.Register("TextFontSize", typeof(int), typeof(FontSizeChooser), new PropertyMetadata(12));

        public FontFamily TextFontFamily
        {
            get { return (FontFamily)GetValue(TextFontFamilyProperty); }
            set { SetValue(TextFontFamilyProperty, value); tbSample.FontFamily = value; }
        }

        public int TextFontSize
        {
            get { return (int)GetValue(TextFontSizeProperty); }
            set { SetValue( TextFontSizeProperty, value); setFontSize(); }
        }

        public FontSizeChooser()
        {
            InitializeComponent();
        }

        private void btnMinus_Click(object sender, RoutedEventArgs e)
        {
            // The buttons keep the size between 10 and 32: at 10 minus does nothing, and at 32
            // plus does nothing.
            if (TextFontSize > 10)
            {
                TextFontSize -= 1;
            }
        }
        private void btnPlus_Click(object sender, RoutedEventArgs e)
        {
            if (TextFontSize < 32)
            {
                TextFontSize += 1;
                setFontSize();
            }
        }

        private void setFontSize()
        {
            tbFontSize.Text = TextFontSize.ToString();
            tbSample.FontSize = TextFontSize;
        }
    }
}
