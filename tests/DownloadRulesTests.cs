/*
 * Tests how a book is built from an RSS feed or an XML manifest, and how file extensions are
 * checked. They call DownloadHelper, XmlSerializer and InstanceDownloadSettings directly and
 * compare the results they return.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using AudiobookHelper.BookSchema;
using WelbeNex.WP7.Downloads;
using Xunit;

namespace WP7Audiobook.Tests
{
    public class DownloadRulesTests
    {
        /// <summary>
        /// The channel title carries the site prefix, the book title and the reader. The first item
        /// gives a fileSize and the second does not.
        /// </summary>
        const string Feed = @"<rss xmlns:itunes='http://www.itunes.com/dtds/podcast-1.0.dtd' xmlns:media='http://search.yahoo.com/mrss/'>
  <channel><title>Librivox: The Time Machine by H. G. Wells by Reader</title>
    <itunes:image href='http://books.test/cover.jpg'/>
    <item><title>Chapter 1</title><media:content url='http://books.test/tm/tm_01.mp3' fileSize='1200'/></item>
    <item><title>Chapter 2</title><media:content url='http://books.test/tm/tm_02.mp3'/></item>
  </channel></rss>";

        [Fact]
        public void RssFeedGivesTitleAuthorCoverAndFiles()
        {
            // The Uri is passed so that its last path segment can serve as the title when the feed
            // has none.
            var book = DownloadHelper.populateBookFromRss(new Uri("http://books.test/rss/123"), Feed);
            // From "Librivox: The Time Machine by H. G. Wells by Reader", the prefix is dropped
            // and the text is split at the last " by ". This keeps the author's " by " inside the
            // title and leaves "Reader" as the author.
            Assert.Equal("The Time Machine by H. G. Wells", book.Title);
            Assert.Equal("Reader", book.Author);
            Assert.Equal("http://books.test/cover.jpg", book.CoverImage.Source);
            Assert.Equal(new[] { "tm_01.mp3", "tm_02.mp3" }, book.Files.Select(f => f.Name));
            // The item without a fileSize attribute comes through with size 0.
            Assert.Equal(new[] { 1200L, 0L }, book.Files.Select(f => f.Size));

            // With no channel title, the title is the last segment of the feed address ("456") and
            // the author is a fixed placeholder. With no items, the file list is empty.
            var untitled = DownloadHelper.populateBookFromRss(new Uri("http://books.test/rss/456"), "<rss><channel/></rss>");
            Assert.Equal("456", untitled.Title);
            Assert.Equal("From RSS Feed", untitled.Author);
            Assert.Empty(untitled.Files);
        }

        [Fact]
        public void BookManifestReadsWithXmlSerializer()
        {
            const string manifest = "<book><Title>Emma</Title><Author>Austen</Author><CoverImage><Source>cover.jpg</Source><Size>10</Size></CoverImage>"
                + "<Files><File><Name>one</Name><Source>emma/1.mp3</Source><Size>500</Size></File><File><Source>emma/2.mp3</Source></File></Files></book>";
            // The root element is the lower-case "book", which matches the schema type's name.
            var book = (book)new XmlSerializer(typeof(book)).Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(manifest)));
            Assert.Equal("Emma", book.Title);
            Assert.Equal("cover.jpg", book.CoverImage.Source);
            Assert.Equal(new[] { "emma/1.mp3", "emma/2.mp3" }, book.Files.Select(f => f.Source));
            Assert.Equal(500, book.Files[0].Size);
            // The second File has no Name element, so XmlSerializer leaves it null.
            Assert.Null(book.Files[1].Name);
        }

        [Fact]
        public void ValidExtensionIsACaseInsensitiveSuffixAndNoneAllowsAll()
        {
            var settings = new InstanceDownloadSettings { ValidExtensions = new[] { "zip", "xml" } };
            // "Book.XML" passes against "xml" because the suffix is compared without regard to
            // case.
            Assert.True(settings.CheckForValidExtension("Book.XML"));
            Assert.False(settings.CheckForValidExtension("part1.mp3"));
            // An empty extension list turns the check off, so any name passes.
            settings.ValidExtensions = new string[0];
            Assert.True(settings.CheckForValidExtension("part1.mp3"));
        }
    }
}
