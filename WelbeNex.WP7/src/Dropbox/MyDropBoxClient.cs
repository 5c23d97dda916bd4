/*
 * Declares an empty Dropbox client class with no members.
 */
using System.Security;
using System.Windows;

namespace WelbeNex.WP7.Dropbox
{
    public class MyDropBoxClient
    {
    }
}
