// Stand-in for System.Windows.Resources of Silverlight for Windows Phone 7.1: the namespace the
// project's files import (nothing of it is used; StreamResourceInfo keeps the namespace present).
namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
    }
}
