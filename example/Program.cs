// Starts the stand-in dedicated server with the fork and the add-on, then runs a scenario:
// dotnet run --project example -- FILE (standard input without FILE).
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            using ServerHost host = new ServerHost();
            for (string line = input.ReadLine(); line != null; line = input.ReadLine())
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try { host.Run(line.Trim()); }
                catch (Exception error) when (error is ArgumentException or FormatException or IndexOutOfRangeException or System.Collections.Generic.KeyNotFoundException)
                {
                    Console.WriteLine("error: " + error.Message);
                }
            }
            return 0;
        }
    }
}
