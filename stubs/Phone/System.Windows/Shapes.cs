// Stand-in for System.Windows.Shapes of Silverlight for Windows Phone 7.1: the namespace the
// project's files import (nothing of it is used; Shape keeps the namespace present).
namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement
    {
    }
}
