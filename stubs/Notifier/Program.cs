// Stand-in of the product's notification server: the program. Usage: NotifierServer.exe <port>
// The viewer finds it through the "notifier" server of the signed-in user's info (host ws://127.0.0.1, that port).
using System;
using System.Threading;

namespace NotifierStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: NotifierServer.exe <port>");
                return 2;
            }
            var server = new Server(port);
            server.Start();
            Console.WriteLine("Notification server stand-in on {0}", server.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
