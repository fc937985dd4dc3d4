// Stand-in for the telematics server: the console start of Server.cs.
namespace RALRIRO.OnlineServer
{
    using System;
    using System.Threading;

    /// <summary>
    /// Запуск: OnlineServer port login password data.csv; работа до Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: OnlineServer <port> <login> <password> <data.csv>");
                return 2;
            }

            using (Server server = new Server(int.Parse(args[0]), args[1], args[2], args[3], Console.Out))
            using (ManualResetEventSlim stopEvent = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopEvent.Set();
                };
                server.Start();
                Console.WriteLine("Listening on 127.0.0.1:{0}; Ctrl+C stops.", server.Port);
                stopEvent.Wait();
            }

            return 0;
        }
    }
}
