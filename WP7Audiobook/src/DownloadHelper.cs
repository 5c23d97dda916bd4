/*
 * Turns a book listing into database records and queued downloads, and can build such a listing
 * from an RSS feed. populateBookFromRss reads the feed's cover image, title and media entries into
 * a book object, using GetTitleAndAuthor to split a "Title by Author" heading. downloadBook then
 * stores the book, a BookFileInfo row per file and a Download row per file plus the cover, all
 * through one BookDataContext. Each Download comes from CreateDownloadItem with status New. Once
 * everything is saved, QueueNextAvailableDownload is called so the queue can start work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml.Linq;
using Microsoft.Xna.Framework.GamerServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AudiobookHelper.BookSchema;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace WP7Audiobook
{
    public static class DownloadHelper
    {
        /// <summary>
        /// The database work runs on a background task via TaskEx.Run, and the final SubmitChanges
        /// runs after it completes. The caller's stream is closed once the rows are saved, and an
        /// info box then reports how many downloads were queued.
        /// </summary>
        internal static async Task downloadBook(Dispatcher dispatcher, book listing, Uri source, Stream stream)
        {
            List<Download> items = new List<Download>();
            int count = 0;
            using (BookDataContext context = new BookDataContext())
            {
                // items is filled inside the task and read after the await, so its count covers
                // the cover plus every file.
                await TaskEx.Run(() =>
                {
                    BookInfo info = context.CreateBook(source.AbsolutePath);
                    info.Title = listing.Title;
                    info.Author = listing.Author;
                    // Name is used as the folder in every destination path, so colons are replaced
                    // with spaces: "Book: Part 1" becomes "Book  Part 1".
                    info.Name = info.Title;
                    if (info.Name.Contains(":"))
                    {
                        info.Name = info.Name.Replace(":", " ");
                    }

                    // A BookId of zero marks a book not yet stored, so only then is it inserted.
                    // Submitting right away makes its id available to the file and download rows
                    // below.
                    if (info.BookId == 0)
                    {
                        context.Books.InsertOnSubmit(info);
                    }

                    context.SubmitChanges();

                    if (listing.CoverImage != null && !string.IsNullOrEmpty(listing.CoverImage.Source))
                    {
                        String destination = string.Format("/{0}/{1}", info.Name, "cover.jpg");
                        info.Cover = destination;
                        // The cover has no BookFileInfo row, so its download carries BookFileId 0.
                        Download d = CreateDownloadItem(info.BookId, 0, listing.CoverImage.Source, destination, source, listing.CoverImage.Size);
                        items.Add(d);
                    }

                    for (int i = 0; i < listing.Files.Length; i++)
                    {
                        bookFilesFile file = listing.Files[i];
                        BookFileInfo bf = new BookFileInfo()
                        {
                            FileName = file.Name,
                            Source = file.Source,
                            Downloaded = false,
                            OriginalSource = source.ToString(),
                            BookId = info.BookId,
                            Index = i + 1,
                            Description = file.Name
                        };
                        // A file without a name falls back to its source, and the description
                        // falls back to that file name.
                        if (bf.FileName == null)
                        {
                            bf.FileName = bf.Source;
                        }
                        if (string.IsNullOrEmpty(bf.Description))
                        {
                            bf.Description = bf.FileName;
                        }
                        context.BookFiles.InsertOnSubmit(bf);
                        // Submitting after each insert gives bf its BookFileId before
                        // CreateDownloadItem copies it into the download.
                        context.SubmitChanges();
                        // Only the part after the last slash is kept. Source "audio/ch1.mp3" for
                        // book "Emma" becomes "/Emma/ch1.mp3"; a source with no slash is used
                        // whole.
                        string fullPath = file.Source;
                        int last = fullPath.LastIndexOf("/");
                        if (last != -1)
                        {
                            fullPath = fullPath.Substring(last + 1);
                        }
                        string destinationPath = string.Format("/{0}/{1}", info.Name, fullPath);
                        Download d = CreateDownloadItem(info.BookId, bf.BookFileId, file.Source, destinationPath, source, file.Size);
                        items.Add(d);
                    }
                    // The downloads are only staged here and written by the SubmitChanges after
                    // the await.
                    context.Downloads.InsertAllOnSubmit<Download>(items);
                });
                context.SubmitChanges();
            }
            if (stream != null)
            {
                stream.Close();
            }
            count = items.Count;
            NewDownloadQueue.QueueNextAvailableDownload();
            Helpers.ShowInfoMessageBox("Queued Files", string.Format("Adding {0} files to queue.", count));
        }


        /// <summary>
        /// The first group is greedy, so the split happens at the last " by ". "A Tale by Night by
        /// Some Writer" gives title "A Tale by Night" and author "Some Writer".
        /// </summary>
        private static Regex titleAndAuthorRegex = new Regex(@"(.*)\sby\s(.*)?", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Returns null when the text has no whitespace-wrapped "by", so callers keep their own
        /// defaults. Both parts are trimmed by TitleAndAuthor.
        /// </summary>
        internal static TitleAndAuthor GetTitleAndAuthor(string Title)
        {
            Match match = titleAndAuthorRegex.Match(Title);
            if (match.Success)
            {
                return new TitleAndAuthor(match.Groups[1].Value, match.Groups[2].Value);
            }
            return null;
        }
        /// <summary>
        /// Parses the feed text into a book with a cover, title, author and one file entry per
        /// Media RSS content element.
        /// </summary>
        internal static book populateBookFromRss(Uri source, string rssText)
        {
            book newBook = new book();
            
            XDocument doc = XDocument.Parse(rssText);
            // The cover comes from the first iTunes podcast image element anywhere in the feed,
            // read from its href attribute.
            var imageName = XName.Get("{http://www.itunes.com/dtds/podcast-1.0.dtd}image");
            var imageElement = doc.Descendants(imageName).FirstOrDefault();
            if (imageElement != null&&newBook.CoverImage==null)
            {
                var att = imageElement.Attribute("href");
                newBook.CoverImage = new bookCoverImage() { Source = att.Value};
            }
            
            // Defaults, used when the feed gives no title: the last segment of the feed path as
            // title, and a fixed author text.
            int last = source.AbsolutePath.LastIndexOf("/");
            newBook.Title = source.AbsolutePath.Substring(last + 1);
            newBook.Author = "From RSS Feed";
            // This takes the first un-namespaced title element in document order, usually the
            // channel title. A leading "Librivox:" (9 characters) is cut off before the author is
            // split out.
            var titleelement = doc.Descendants("title").FirstOrDefault();
            if (titleelement != null)
            {
                String title = titleelement.Value;
                if (title.StartsWith("Librivox:"))
                {
                    title = title.Substring(9);
                }
                newBook.Title = title;
                TitleAndAuthor titleAndAuthor = GetTitleAndAuthor(title);
                if (titleAndAuthor != null)
                {
                    newBook.Title = titleAndAuthor.Title;
                    newBook.Author = titleAndAuthor.Author;
                }
            }

            
            // Each Media RSS content element becomes one file, in document order.
            var contentName = XName.Get("{http://search.yahoo.com/mrss/}content");
            var files = doc.Descendants(contentName);
                Console.WriteLine("items:" + files.Count());
                newBook.Files = new bookFilesFile[files.Count()];
                for (int i = 0; i < files.Count();i++){
                    var el = files.ElementAt(i);
                    var att = el.Attribute("url");
                    String value = att.Value;
                    // The file name is the url text after its last slash, while Source keeps the
                    // full url.
                    last = value.LastIndexOf("/");   
                    string name = value.Substring(last + 1);
                    String sourceurl = att.Value;
                    att = el.Attribute("fileSize");
                    // A missing fileSize attribute leaves the size at 0.
                    long size = 0;
                    if (att !=null && att.Value != null)
                        size = Convert.ToInt64(att.Value);
                    newBook.Files[i] = new bookFilesFile() { Name = name, Source = sourceurl, Size=size };
                }
                return newBook;
        }
        public static Download CreateDownloadItem(int BookId, int BookFileId, String fileSource, string path, Uri manifestSource, long Size)
        {
            string newSource = new Uri(manifestSource, fileSource).ToString();
            string marker = "/files/dropbox";
            if (newSource.Contains(marker))
            {

                int index = newSource.IndexOf(marker);
                string loc = newSource.Substring(index + marker.Length);
                newSource = "dropbox://" + loc;

            }

            Download item = new Download();
            item.Uri = newSource;
            item.Destination = path;
            // Queued on hold; QueueNextAvailableDownload decides when a download starts.
            item.Status = DownloadStatus.New;
            item.BookFileId = BookFileId;
            item.BookId = BookId;
            item.Size = Size;
            return item;
        }
    }
    /// <summary>
    /// Holds the two halves of a split heading, trimmed of surrounding whitespace.
    /// </summary>
    class TitleAndAuthor
    {
        public TitleAndAuthor(string Title, string Author)
        {
            this.Title = Title.Trim();
            this.Author = Author.Trim();
        }
        internal string Title{get;set;}
        internal string Author { get; set; }
    }
}
