// Book manifest read with XmlSerializer, in the shape of XSD-generated classes:
// <book><Title/><Author/><CoverImage><Source/><Size/></CoverImage>
//   <Files><File><Name/><Source/><Size/></File>...</Files></book>
using System.Xml.Serialization;

namespace AudiobookHelper.BookSchema
{
    /// <summary>
    /// XmlSerializer maps each public property of these classes to a child element of the same
    /// name, so renaming a property changes which element it reads.
    /// </summary>
    [XmlRoot("book")]
    public class book
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public bookCoverImage CoverImage { get; set; }

        /// <summary>
        /// Files reads the Files element with one File child per entry; when the manifest has no
        /// Files element, the array stays null.
        /// </summary>
        [XmlArrayItem("File", IsNullable = false)]
        public bookFilesFile[] Files { get; set; }
    }

    public class bookCoverImage
    {
        public string Source { get; set; }
        /// <summary>
        /// The text of Size must parse as a whole number, or XmlSerializer throws
        /// InvalidOperationException for the whole manifest.
        /// </summary>
        public long Size { get; set; }
    }

    public class bookFilesFile
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public long Size { get; set; }
    }
}
