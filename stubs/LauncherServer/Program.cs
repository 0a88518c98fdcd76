// Stand-in for the game site's launcher API: command line entry.
// mono LauncherServer.exe [--port N] [--data DIR]   (port 0 or absent = 8787; DIR holds seed*.json)
using System;
using System.Threading;

namespace LauncherServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0; string data = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") int.TryParse(args[++i], out port);
                else if (args[i] == "--data") data = args[++i];
            }
            using (Server s = new Server(data, port > 0 ? port : 8787))
            {
                s.Start();
                Console.WriteLine("LauncherServer listening on " + s.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
