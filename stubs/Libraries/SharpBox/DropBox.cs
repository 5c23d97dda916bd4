// Stand-in for AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox (AppLimit SharpBox): the
// Dropbox provider's configuration and the app key plus user sign-in it is opened with.
namespace AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox
{
    public class DropBoxConfiguration
    {
        public static DropBoxConfiguration GetStandardConfiguration()
        {
            return new DropBoxConfiguration();
        }
    }

    public class DropBoxCredentials
    {
        public string ConsumerKey { get; set; }

        public string ConsumerSecret { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
