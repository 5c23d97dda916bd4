// Starts the replacement server (Server.cs) on a folder: dotnet run --project stubs/Servers -- <folder> [port]
using System;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Servers <folder> [port]");
                return;
            }
            using (var server = Server.Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 0))
            {
                Console.WriteLine("Serving " + server.Folder + " at " + server.Url + " (use it as http_proxy); Ctrl+C ends it.");
                server.WaitForShutdown();
            }
        }
    }
}
