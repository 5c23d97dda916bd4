/*
 * Declares two byte-backed enums: a client choice with None as zero, and the outcomes of a
 * partial-download callback.
 */
namespace WelbeNex.WP7.Downloads
{
    public enum DropboxClient : byte
    {
        None = 0,
        Sharpbox = 1,
        Dropboxy = 2
    }
    public enum PartialCallbackResults : byte
    {
        ContinueDownload = 0,
        DownloadCompleted = 1,
        NotPartial = 2,
        Error = 3
    }
}
