// Stand-in for the LibriVox catalog (librivox.org), made from the served folder's
// librivox/<Title by Author>/ book folders (mp3 files + cover.jpg), in the forms the app reads:
// the search page newcatalog/search.php (an ordered list of "Author. Title" links, filtered by its
// title and author parameters), each book's details page at /<slug>/ ("rss feed", "download album
// art" and "mp3@64kbps" links), its RSS feed at /bookfeeds/<slug>.xml and its files at /<slug>/<file>.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    static class Librivox
    {
        static readonly XNamespace Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
        static readonly XNamespace Media = "http://search.yahoo.com/mrss/";

        internal static Task Handle(HttpContext context, string folder)
        {
            var request = context.Request;
            string site = "http://" + request.Host.Value + "/";
            string[] books = Directory.Exists(Path.Combine(folder, "librivox"))
                ? Directory.GetDirectories(Path.Combine(folder, "librivox")).OrderBy(d => d, StringComparer.Ordinal).ToArray()
                : new string[0];
            string[] parts = (request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (request.Path.Value == "/newcatalog/search.php")
            {
                string title = request.Query["title"].ToString(), author = request.Query["author"].ToString();
                var found = books.Where(b => Part(b, 0).Contains(title, StringComparison.OrdinalIgnoreCase)
                    && Part(b, 1).Contains(author, StringComparison.OrdinalIgnoreCase));
                return Send(context, "text/html", "<html><body><h1>Search results</h1>\n<ol>" + string.Concat(found.Select(b =>
                    "<li><a href=\"" + site + Slug(b) + "/\">" + Part(b, 1) + ". " + Part(b, 0) + "</a></li>")) + "</ol>\n</body></html>");
            }
            string slug = parts.Length == 2 && parts[0] == "bookfeeds" ? Path.GetFileNameWithoutExtension(parts[1]) : parts.FirstOrDefault();
            string book = books.FirstOrDefault(b => Slug(b) == slug);
            if (book == null || parts.Length > 2)
                return NotFound(context);
            string[] mp3s = Directory.GetFiles(book, "*.mp3").OrderBy(f => f, StringComparer.Ordinal).ToArray();
            string bookUrl = site + Slug(book) + "/";
            bool cover = File.Exists(Path.Combine(book, "cover.jpg"));
            if (parts.Length == 1)
            {
                var page = new StringBuilder("<html><body><h1>" + Part(book, 0) + "</h1>\n<p>" + Part(book, 1) + "</p>\n");
                page.Append("<a href=\"" + site + "bookfeeds/" + Slug(book) + ".xml\">rss feed</a>\n");
                if (cover)
                    page.Append("<a href=\"" + bookUrl + "cover.jpg\">download album art</a>\n");
                foreach (string mp3 in mp3s)
                    page.Append("<a href=\"" + bookUrl + Uri.EscapeDataString(Path.GetFileName(mp3)) + "\">mp3@64kbps</a>\n");
                return Send(context, "text/html", page.Append("</body></html>").ToString());
            }
            if (parts[0] != "bookfeeds")
                return Server.SendFile(context, Path.Combine(book, parts[1]));
            var channel = new XElement("channel", new XElement("title", Path.GetFileName(book)));
            if (cover)
                channel.Add(new XElement(Itunes + "image", new XAttribute("href", bookUrl + "cover.jpg")));
            foreach (string mp3 in mp3s)
                channel.Add(new XElement("item", new XElement("title", Path.GetFileNameWithoutExtension(mp3)),
                    new XElement(Media + "content", new XAttribute("url", bookUrl + Uri.EscapeDataString(Path.GetFileName(mp3))),
                        new XAttribute("fileSize", new FileInfo(mp3).Length), new XAttribute("type", "audio/mpeg"))));
            var rss = new XElement("rss", new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "itunes", Itunes.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "media", Media.NamespaceName), channel);
            return Send(context, "text/xml", rss.ToString());
        }

        /// <summary>The book folder's title (0) or author (1): its name split at the last " by ".</summary>
        static string Part(string book, int which)
        {
            string name = Path.GetFileName(book);
            int by = name.LastIndexOf(" by ", StringComparison.Ordinal);
            if (by < 0)
                return which == 0 ? name : "";
            return which == 0 ? name.Substring(0, by) : name.Substring(by + 4);
        }

        /// <summary>The book's address part: its folder name in lower case, other characters as '-'.</summary>
        static string Slug(string book)
        {
            var slug = new StringBuilder();
            foreach (char c in Path.GetFileName(book).ToLowerInvariant())
                if (char.IsLetterOrDigit(c))
                    slug.Append(c);
                else if (slug.Length > 0 && slug[slug.Length - 1] != '-')
                    slug.Append('-');
            return slug.ToString().TrimEnd('-');
        }

        static Task Send(HttpContext context, string type, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength = body.Length;
            return context.Response.Body.WriteAsync(body, 0, body.Length);
        }

        static Task NotFound(HttpContext context)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        }
    }
}
