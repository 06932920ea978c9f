// Plays the calling program's part: one IBFMainLib call per command word, then prints what it returned.
using System;
using System.Globalization;
using FIOSender;

namespace Example
{
    public static class Program
    {
        private const string Usage = @"usage: Example.exe import TOKEN FILE [FORMAT]
       Example.exe period TOKEN FROM TO [FORMAT]
       Example.exe last TOKEN [FORMAT]
       Example.exe set-last-date TOKEN DATE
       Example.exe get ADDRESS
       Example.exe name";

        public static int Main(string[] args)
        {
            var lib = new IBFMainLib();
            // With no arguments the command is empty, so it matches no branch and ends in the
            // usage text.
            string command = args.Length > 0 ? args[0] : "", response = null, statusCode = null;
            // FORMAT is the optional last word, and xml is used when it is absent: "last TOKEN"
            // has two words, so format(2) gives "xml".
            Func<int, string> format = i => args.Length > i ? args[i] : "xml";
            // Dates must be exactly yyyy-MM-dd. Any other text makes ParseExact throw
            // FormatException before the library is called.
            Func<int, DateTime> date = i => DateTime.ParseExact(args[i], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            bool ok;
            // Each branch checks the exact word count, so only FORMAT may be left out. The import
            // branch passes FILE, FORMAT, TOKEN to SendPost, unlike the command line's TOKEN FILE
            // order.
            if (command == "import" && (args.Length == 3 || args.Length == 4))
                ok = lib.SendPost(args[2], format(3), args[1], out response, out statusCode);
            else if (command == "period" && (args.Length == 4 || args.Length == 5))
                ok = lib.SendGet(format(4), args[1], date(2), date(3), out response, out statusCode);
            else if (command == "last" && (args.Length == 2 || args.Length == 3))
                ok = lib.SendGetLast(format(2), args[1], out response, out statusCode);
            else if (command == "set-last-date" && args.Length == 3)
                ok = lib.SendGetSetLastDate(date(2), args[1], out response, out statusCode);
            else if (command == "get" && args.Length == 2)
                ok = lib.SendGetAddress(args[1], out response, out statusCode);
            else if (command == "name" && args.Length == 1)
            {
                Console.WriteLine(lib.Name());
                return 0;
            }
            else
            {
                // The exit code is 2 for bad usage, 1 when the library call returns false, and 0
                // on success or for name.
                Console.Error.WriteLine(Usage);
                return 2;
            }
            Console.WriteLine("result: " + ok);
            Console.WriteLine("statusCode: " + statusCode);
            Console.WriteLine("response:");
            Console.WriteLine(response);
            return ok ? 0 : 1;
        }
    }
}
