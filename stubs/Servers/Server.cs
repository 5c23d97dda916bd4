// Stand-in for the servers the code calls (librivox.org, the Dropbox API, SkyDrive's file store and
// any other web host): one small HTTP server, listening on 127.0.0.1 only, serving a folder. The
// code reaches it as its proxy (http_proxy), so each request is answered by its Host; a host with
// no handler of its own gets the request's path as a file under the folder, byte ranges included.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Servers
{
    public sealed class Server : IDisposable
    {
        readonly WebApplication app;

        Server(string folder, int port)
        {
            Folder = Path.GetFullPath(folder);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            app = builder.Build();
            app.Run(Handle);
            app.StartAsync().GetAwaiter().GetResult();
            Url = new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<IServerAddressesFeature>().Addresses.First());
        }

        /// <summary>The folder served.</summary>
        public string Folder { get; private set; }

        /// <summary>The server's own address, the proxy to give the code (http://127.0.0.1:port/).</summary>
        public Uri Url { get; private set; }

        /// <summary>Whether files answer byte ranges (true); false makes a server that ignores Range.</summary>
        public static bool Ranges { get; set; } = true;

        /// <summary>
        /// Set by a test: the file whose path ends with File is sent whole (no ranges) but held after
        /// At bytes until Go completes: true sends the rest, false drops the connection.
        /// </summary>
        public static (string File, int At, TaskCompletionSource<bool> Go)? Stall { get; set; }

        /// <summary>Starts serving the folder on the port (0: a free one).</summary>
        public static Server Start(string folder, int port = 0)
        {
            return new Server(folder, port);
        }

        Task Handle(HttpContext context)
        {
            string host = context.Request.Host.Host.ToLowerInvariant();
            if (host == "librivox.org") return Librivox.Handle(context, Folder);
            if (host == SkyDrive.Host) return SkyDrive.Handle(context, Folder);
            if (Dropbox.Serves(host)) return Dropbox.Handle(context, Path.Combine(Folder, "dropbox"));
            return SendFile(context, Path.Combine(Folder, Relative(context.Request.Path)));
        }

        /// <summary>The request path as a path under a folder (no way out of it).</summary>
        internal static string Relative(PathString path)
        {
            string[] parts = (path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p == ".." || p == "."))
                return "";
            return Path.Combine(parts);
        }

        /// <summary>A file, with byte ranges answered 206 and Content-Range; 404 when there is none.</summary>
        internal static Task SendFile(HttpContext context, string path)
        {
            if (!File.Exists(path))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return Task.CompletedTask;
            }
            var stall = Stall;
            if (stall != null && path.EndsWith(stall.Value.File))
                return SendStalled(context, path, stall.Value.At, stall.Value.Go.Task);
            return Results.File(path, ContentType(path), enableRangeProcessing: Ranges).ExecuteAsync(context);
        }

        static async Task SendStalled(HttpContext context, string path, int at, Task<bool> go)
        {
            byte[] data = File.ReadAllBytes(path);
            context.Response.ContentLength = data.Length;
            if (at > 0)
            {
                await context.Response.Body.WriteAsync(data.AsMemory(0, at));
                await context.Response.Body.FlushAsync();
            }
            if (await go)
                await context.Response.Body.WriteAsync(data.AsMemory(at));
            else
                context.Abort();
        }

        internal static string ContentType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".xml": return "text/xml";
                case ".htm":
                case ".html": return "text/html";
                case ".mp3": return "audio/mpeg";
                case ".jpg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Blocks until the process is told to end (Ctrl+C, SIGTERM).</summary>
        public void WaitForShutdown()
        {
            app.WaitForShutdown();
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }
}
