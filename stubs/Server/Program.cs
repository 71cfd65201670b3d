// Stand-in for the company server (see README): serves one database over the app's protocol.
using System;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: Server <port> <sqlite file> <database name> <user> <password>");
                return 2;
            }
            using var server = new CpServer(port, args[1], args[2], args[3], args[4]);
            Console.WriteLine("Serving " + args[2] + " on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
