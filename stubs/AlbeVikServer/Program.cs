// Stand-in for the application server, not the real one: see StandInServer.
using System;
using System.Threading;

namespace AlbeVikServer
{
    /// <summary>
    /// Starts the stand-in server on the port given as the first argument and runs until ended.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point: dotnet run --project stubs/AlbeVikServer -- &lt;port&gt;
        /// </summary>
        public static void Main(string[] args)
        {
            StandInServer server = new StandInServer(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("Stand-in application server listening on net.tcp://127.0.0.1:{0}/IAlbeVikWCF", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
