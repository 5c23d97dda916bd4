// Does what the phone does to start the app: the host reads WMAppManifest.xml, creates App,
// raises Launching and shows the start page, printing what the phone shows. Enter ends it.
// Usage: dotnet run --project examples/Start [storage folder]
using System;
using PhoneStandIn;

namespace Start
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            PhoneHost.Start(args.Length > 0 ? args[0] : null);
            Console.WriteLine("Press Enter to close the app.");
            Console.ReadLine();
            PhoneHost.Close();
        }
    }
}
