// Stand-in for System.Net.HttpUtility of Silverlight for Windows Phone: URL encoding, as
// System.Net.WebUtility does it.
namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }

        public static string UrlDecode(string url)
        {
            return WebUtility.UrlDecode(url);
        }
    }
}
