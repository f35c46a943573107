// Stand-in for the Vision REST API server: starts VisionApiServer on 127.0.0.1.
// Usage: dotnet run --project stubs/VisionApi -- <port> [data file]
using System;
using System.IO;
using System.Threading;

namespace VisionApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "vision-data.json");
            using (var server = new VisionApiServer(port, dataFile))
            {
                server.Start();
                Console.WriteLine($"Vision API stand-in listening on {server.Address} with {dataFile}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
