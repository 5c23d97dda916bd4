/*
 * Page code-behind that only loads its XAML layout.
 */
using System.Windows;
using Microsoft.Phone.Controls;

namespace WP7Audiobook_Mango.Pages
{
	public partial class TestPage : PhoneApplicationPage
	{
		public TestPage()
		{
			InitializeComponent();
		}
	}
}
