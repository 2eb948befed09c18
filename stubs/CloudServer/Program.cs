// Stand-in of the product's cloud API: the program. Usage: CloudServer.exe <port> [<data folder>]
// Programs find it through the setting BELDELIN_API_URL=http://127.0.0.1:<port>/.
using System;
using System.IO;
using System.Threading;

namespace CloudServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: CloudServer.exe <port> [<data folder>]");
                return 2;
            }
            var dataDir = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "CloudServer-" + port);
            var server = new Server(port, dataDir);
            server.Start();
            Console.WriteLine("Cloud server stand-in on {0} (data in {1})", server.Url, server.Store.DataDir);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
