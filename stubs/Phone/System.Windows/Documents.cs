// Stand-in for System.Windows.Documents of Silverlight for Windows Phone 7.1: the namespace the
// project's files import (nothing of it is used; Run keeps the namespace present).
namespace System.Windows.Documents
{
    public sealed class Run : DependencyObject
    {
    }
}
