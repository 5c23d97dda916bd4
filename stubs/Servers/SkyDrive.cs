// Stand-in for SkyDrive's file store (storage.live.com): /items/<path> is the file <path> under the
// served folder's skydrive/, the folder the Live SDK stand-in (stubs/Phone, Microsoft.Live) lists
// when WP7_SKYDRIVE names it, so the sources of its listing are served from here.
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    static class SkyDrive
    {
        internal const string Host = "storage.live.com";

        internal static Task Handle(HttpContext context, string folder)
        {
            string path = Server.Relative(context.Request.Path);
            string items = "items" + Path.DirectorySeparatorChar;
            if (!path.StartsWith(items))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return Task.CompletedTask;
            }
            return Server.SendFile(context, Path.Combine(folder, "skydrive", path.Substring(items.Length)));
        }
    }
}
