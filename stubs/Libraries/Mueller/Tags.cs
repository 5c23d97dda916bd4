// Stand-in for Mueller.Utils.ID3 and Mueller.Utils.WMA (tag readers): the title of an mp3's ID3
// tag or a WMA file's ASF tag, read from an open stream by TagLibSharp. The stream is left open.
using System.IO;
using TagLib;

namespace Mueller.Utils.ID3
{
    public class ID3Info
    {
        public string SongTitle { get; internal set; }
    }

    public static class ID3Reader
    {
        public static ID3Info GetFileInfo(Stream stream)
        {
            return new ID3Info { SongTitle = Mueller.Utils.WMA.OpenStream.Title(stream, "taglib/mp3") };
        }
    }
}

namespace Mueller.Utils.WMA
{
    public class WMAID3Tag
    {
        public string title;

        public WMAID3Tag(Stream stream)
        {
            title = OpenStream.Title(stream, "taglib/wma");
        }
    }

    internal class OpenStream : TagLib.File.IFileAbstraction
    {
        private readonly Stream stream;

        private OpenStream(Stream stream)
        {
            this.stream = stream;
        }

        public string Name
        {
            get { return "stream"; }
        }

        public Stream ReadStream
        {
            get { return stream; }
        }

        public Stream WriteStream
        {
            get { return stream; }
        }

        public void CloseStream(Stream stream)
        {
        }

        internal static string Title(Stream stream, string mimeType)
        {
            using (TagLib.File file = TagLib.File.Create(new OpenStream(stream), mimeType, ReadStyle.None))
            {
                return file.Tag.Title;
            }
        }
    }
}
