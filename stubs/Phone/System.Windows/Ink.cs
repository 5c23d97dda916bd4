// Stand-in for System.Windows.Ink of Silverlight for Windows Phone 7.1: the namespace the
// project's files import (nothing of it is used; Stroke keeps the namespace present).
namespace System.Windows.Ink
{
    public sealed class Stroke : DependencyObject
    {
    }
}
