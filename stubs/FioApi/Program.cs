// Stand-in for the Fio bank API server: FioApi.exe PREFIX TOKEN... serves until it is stopped.
using System;
using System.Linq;
using System.Threading;

namespace FioApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: FioApi.exe PREFIX TOKEN...   e.g. http://127.0.0.1:8088/v1/rest/ test-token");
                Environment.Exit(2);
            }
            new FioApiServer(args[0], args.Skip(1)).Start();
            Console.WriteLine("Fio API stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
