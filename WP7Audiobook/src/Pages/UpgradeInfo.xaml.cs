/*
 * Code-behind for a page whose constructor only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace WP7Audiobook.Pages
{
	public partial class UpgradeInfo : PhoneApplicationPage
	{
		public UpgradeInfo()
		{
			InitializeComponent();
		}
	}
}
