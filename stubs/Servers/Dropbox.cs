// Stand-in for the Dropbox API v0 as the project's three clients call it (BoxFiles over Hammock, and
// the DropBoxy and SharpBox stand-ins): api.dropbox.com (token, account, account/info, metadata,
// fileops, media, shares), api-content.dropbox.com (files, thumbnails) and dl.dropbox.com (the plain
// http links media and shares give). Written from what those clients read.
// An account is a folder dropbox/<e-mail>/ under the served folder; its password is the first line
// of the text file beside it, dropbox/<e-mail>.password (a second line, if any, is the display
// name). Tokens and links are issued by this server and kept while it runs. A call without a token
// it issued, a wrong password or a missing path is answered with an HTTP error and {"error": ...}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    internal static class Dropbox
    {
        const string Api = "api.dropbox.com", Content = "api-content.dropbox.com", Links = "dl.dropbox.com";
        /// <summary>
        /// Every account reports this same fixed quota of 2 GiB (2 × 1024³ bytes), and uploads are
        /// never measured against it, whereas Dropbox reports and applies each account's own quota.
        /// </summary>
        const long Quota = 2L * 1024 * 1024 * 1024;
        static readonly JsonSerializerOptions plain = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        // token -> account folder
        static readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        // link key -> file and the time the link expires
        static readonly ConcurrentDictionary<string, Tuple<string, DateTime>> links = new ConcurrentDictionary<string, Tuple<string, DateTime>>();

        internal static bool Serves(string host)
        {
            return host == Api || host == Content || host == Links;
        }

        /// <summary>Answers a request to one of the Dropbox hosts; folder holds the accounts.</summary>
        internal static async Task Handle(HttpContext context, string folder)
        {
            string host = context.Request.Host.Host.ToLowerInvariant();
            string[] parts = (context.Request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            IQueryCollection query = context.Request.Query;
            Tuple<string, DateTime> link;
            if (host == Links)
            {
                if (parts.Length > 0 && links.TryGetValue(parts[0], out link) && link.Item2 > DateTime.UtcNow)
                    await Server.SendFile(context, link.Item1);
                else
                    await Error(context, 404, "Link not found or expired");
                return;
            }
            string call = parts.Length > 1 && parts[0] == "0" ? parts[1] : "";
            if ((call == "files" || call == "thumbnails") != (host == Content) || parts.Any(p => p == ".." || p == "."))
            {
                await Error(context, 404, "No such call");
                return;
            }
            if (call == "token")
            {
                string found = AccountFolder(folder, query["email"]);
                if (found == null || File.ReadLines(found + ".password").FirstOrDefault() != query["password"].ToString())
                {
                    await Error(context, 401, "Invalid e-mail or password");
                    return;
                }
                string token = NewKey();
                tokens[token] = found;
                // The secret is a fresh random key that is neither kept nor checked later, so no
                // request signature is ever verified here, unlike Dropbox, where OAuth 1.0 calls
                // must be signed with the token's secret.
                await Json(context, new Dictionary<string, string> { ["token"] = token, ["secret"] = NewKey() });
                return;
            }
            if (call == "account" && parts.Length == 2)
            {
                await CreateAccount(context, folder);
                return;
            }
            string account = Account(context);
            if (account == null)
            {
                await Error(context, 401, "Unauthorized: no valid token");
                return;
            }
            if (call == "account" && parts.Length == 3 && parts[2] == "info")
            {
                await Json(context, Info(account));
                return;
            }
            if (call == "fileops" && parts.Length == 3)
            {
                await FileOps(context, account, parts[2]);
                return;
            }
            if (parts.Length < 3 || parts[2] != "dropbox")
            {
                await Error(context, 404, "No such call");
                return;
            }
            string path = string.Concat(parts.Skip(3).Select(p => "/" + p));
            string full = Path.Combine(new[] { account }.Concat(parts.Skip(3)).ToArray());
            bool isFile = File.Exists(full), isDir = Directory.Exists(full);
            // Thumbnails are answered with the whole stored image, unscaled, and any size or
            // format asked for is not read, whereas Dropbox returns a small scaled copy.
            if (call == "files" && HttpMethods.IsPost(context.Request.Method))
                await Upload(context, full, path, isDir);
            else if (!isFile && !(isDir && call == "metadata") || call == "thumbnails" && !IsImage(full))
                await Error(context, 404, "Path not found");
            else if (call == "metadata")
                await Metadata(context, full, path, query["list"] != "false", query["hash"]);
            else if (call == "files" || call == "thumbnails")
                await Server.SendFile(context, full);
            else if (call == "media" || call == "shares")
            {
                string key = NewKey();
                DateTime expires = DateTime.UtcNow + (call == "media" ? TimeSpan.FromHours(4) : TimeSpan.FromDays(30));
                links[key] = Tuple.Create(full, expires);
                await Json(context, new Dictionary<string, string> { ["url"] = "http://" + Links + "/" + key + "/" + Uri.EscapeDataString(Path.GetFileName(full)), ["expires"] = Date(expires) });
            }
            else
                await Error(context, 404, "No such call");
        }

        /// <summary>The account folder of an e-mail that has one and a password file, else null.</summary>
        static string AccountFolder(string folder, string email)
        {
            if (string.IsNullOrEmpty(email) || email.IndexOfAny(new[] { '/', '\\' }) >= 0 || email.StartsWith("."))
                return null;
            string full = Path.Combine(folder, email);
            return Directory.Exists(full) && File.Exists(full + ".password") ? full : null;
        }

        /// <summary>The account of the token the call carries (OAuth header, or the query of a signed link).</summary>
        static string Account(HttpContext context)
        {
            // Only oauth_token is read, from the header or else from the query. The consumer key,
            // signature, nonce and timestamp that Dropbox checks are ignored, so any request
            // carrying a token this server issued is accepted.
            Match header = Regex.Match(context.Request.Headers.Authorization.ToString(), "oauth_token=\"([^\"]*)\"");
            string token = header.Success ? Uri.UnescapeDataString(header.Groups[1].Value) : context.Request.Query["oauth_token"].ToString();
            string account;
            return tokens.TryGetValue(token, out account) && Directory.Exists(account) ? account : null;
        }

        static async Task CreateAccount(HttpContext context, string folder)
        {
            IQueryCollection query = context.Request.Query;
            string email = query["email"], first = query["first_name"], last = query["last_name"], password = query["password"];
            if (new[] { email, first, last, password }.Any(string.IsNullOrEmpty) || email.IndexOfAny(new[] { '/', '\\', '\n' }) >= 0 || email.StartsWith("."))
            {
                await Error(context, 400, "Give an e-mail, first name, last name and password");
                return;
            }
            string full = Path.Combine(folder, email);
            if (Directory.Exists(full) || File.Exists(full + ".password"))
            {
                await Error(context, 400, "That e-mail is already taken");
                return;
            }
            Directory.CreateDirectory(full);
            File.WriteAllText(full + ".password", password + "\n" + first + " " + last + "\n");
            await Json(context, Info(full));
        }

        static Dictionary<string, object> Info(string account)
        {
            string email = Path.GetFileName(account);
            string[] lines = File.ReadAllLines(account + ".password");
            long used = Directory.EnumerateFiles(account, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            // Shared is always 0 and normal is the byte total of the files under the account
            // folder, so shared use is never reported, as it is by Dropbox.
            return new Dictionary<string, object>
            {
                ["display_name"] = lines.Length > 1 ? lines[1] : email.Split('@')[0],
                ["uid"] = BitConverter.ToUInt32(MD5.HashData(Encoding.UTF8.GetBytes(email)), 0),
                ["email"] = email,
                ["quota_info"] = new Dictionary<string, long> { ["shared"] = 0, ["quota"] = Quota, ["normal"] = used }
            };
        }

        static async Task Metadata(HttpContext context, string full, string path, bool list, string hash)
        {
            Dictionary<string, object> item = Item(full, path);
            if (Directory.Exists(full))
            {
                var contents = Directory.EnumerateFileSystemEntries(full).Select(Path.GetFileName)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Select(n => Item(Path.Combine(full, n), path + "/" + n)).ToList();
                item["hash"] = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(contents)))).ToLowerInvariant();
                if (hash == (string)item["hash"])
                {
                    context.Response.StatusCode = 304;
                    return;
                }
                if (list)
                    item["contents"] = contents;
            }
            await Json(context, item);
        }

        /// <summary>A file or folder as the clients read it; path is its Dropbox path ("" for the root).</summary>
        static Dictionary<string, object> Item(string full, string path)
        {
            bool dir = Directory.Exists(full);
            long bytes = dir ? 0 : new FileInfo(full).Length;
            DateTime modified = dir ? Directory.GetLastWriteTimeUtc(full) : File.GetLastWriteTimeUtc(full);
            string type = Server.ContentType(full);
            return new Dictionary<string, object>
            {
                ["size"] = Size(bytes),
                ["bytes"] = bytes,
                ["path"] = path,
                ["is_dir"] = dir,
                ["modified"] = Date(modified),
                ["rev"] = modified.Ticks.ToString("x"),
                ["thumb_exists"] = !dir && IsImage(full),
                ["icon"] = dir ? "folder" : type.StartsWith("audio/") ? "page_white_sound" : IsImage(full) ? "page_white_picture" : "page_white",
                ["root"] = "dropbox"
            };
        }

        static async Task Upload(HttpContext context, string full, string path, bool isDir)
        {
            if (!isDir)
            {
                await Error(context, 404, "Folder not found");
                return;
            }
            IFormFile file = context.Request.HasFormContentType ? (await context.Request.ReadFormAsync()).Files.FirstOrDefault() : null;
            string name = Path.GetFileName(context.Request.Query["file"].FirstOrDefault() ?? (file == null ? "" : file.FileName));
            if (file == null || name == "" || name == "." || name == "..")
            {
                await Error(context, 400, "No file sent");
                return;
            }
            using (Stream target = File.Create(Path.Combine(full, name)))
                await file.CopyToAsync(target);
            await Json(context, Item(Path.Combine(full, name), path + "/" + name));
        }

        static async Task FileOps(HttpContext context, string account, string op)
        {
            IQueryCollection query = context.Request.Query;
            string[] from = Segments(query[op == "copy" || op == "move" ? "from_path" : "path"]);
            string[] to = op == "copy" || op == "move" ? Segments(query["to_path"]) : from;
            if (from == null || to == null || from.Length == 0 || to.Length == 0)
            {
                await Error(context, 403, "Not allowed on the root or that path");
                return;
            }
            string source = Path.Combine(new[] { account }.Concat(from).ToArray());
            string target = Path.Combine(new[] { account }.Concat(to).ToArray());
            string toPath = string.Concat(to.Select(p => "/" + p));
            bool exists = File.Exists(source) || Directory.Exists(source);
            if (op == "create_folder" || op == "copy" || op == "move")
            {
                if (op != "create_folder" && !exists || !Directory.Exists(Path.GetDirectoryName(target)))
                    await Error(context, 404, "Path not found");
                else if (File.Exists(target) || Directory.Exists(target) || target.StartsWith(source + Path.DirectorySeparatorChar))
                    await Error(context, 403, "Something is already at " + toPath + ", or it is inside what is copied");
                else
                {
                    if (op == "create_folder")
                        Directory.CreateDirectory(target);
                    else if (op == "copy")
                        Copy(source, target);
                    else if (File.Exists(source))
                        File.Move(source, target);
                    else
                        Directory.Move(source, target);
                    await Json(context, Item(target, toPath));
                }
            }
            else if (op == "delete" && exists)
            {
                Dictionary<string, object> item = Item(source, toPath);
                if (File.Exists(source))
                    File.Delete(source);
                else
                    Directory.Delete(source, true);
                await Json(context, item);
            }
            else
                await Error(context, 404, op == "delete" ? "Path not found" : "No such call");
        }

        static void Copy(string source, string target)
        {
            if (File.Exists(source))
            {
                File.Copy(source, target);
                return;
            }
            Directory.CreateDirectory(target);
            foreach (string entry in Directory.GetFileSystemEntries(source))
                Copy(entry, Path.Combine(target, Path.GetFileName(entry)));
        }

        /// <summary>"/a/b" as its parts; null for a path with "." or ".." in it.</summary>
        static string[] Segments(string path)
        {
            string[] parts = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Any(p => p == ".." || p == ".") ? null : parts;
        }

        static bool IsImage(string file)
        {
            return File.Exists(file) && (Server.ContentType(file) == "image/jpeg" || Path.GetExtension(file).ToLowerInvariant() == ".png");
        }

        static string Size(long bytes)
        {
            string[] units = { "bytes", "KB", "MB", "GB" };
            double value = bytes;
            int unit = 0;
            for (; value >= 1024 && unit < units.Length - 1; unit++)
                value /= 1024;
            return (unit == 0 ? bytes.ToString() : value.ToString("0.#", CultureInfo.InvariantCulture)) + " " + units[unit];
        }

        static string Date(DateTime utc)
        {
            return utc.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture);
        }

        static string NewKey()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        }

        static Task Error(HttpContext context, int status, string message)
        {
            context.Response.StatusCode = status;
            return Json(context, new Dictionary<string, string> { ["error"] = message });
        }

        static Task Json(HttpContext context, object value)
        {
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(JsonSerializer.Serialize(value, plain));
        }
    }
}
