// Stand-in for System.Windows.Markup of the Windows Phone 7.1 SDK: the XAML loader behind
// Application.LoadComponent.
namespace System.Windows.Markup
{
    public static class XamlLoader
    {
        public static void Load(object component, Uri resourceLocator)
        {
            throw new NotImplementedException("XAML loading comes with the phone host");
        }
    }
}
