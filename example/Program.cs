// Starts the stand-in dedicated server with the fork and the add-on, then runs a scenario:
// dotnet run --project example -- [--no-fork] FILE (standard input without FILE; --no-fork starts
// the server without the Dedicated Simulation fork).
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool fork = Array.IndexOf(args, "--no-fork") < 0;
            string file = Array.Find(args, arg => arg != "--no-fork");
            TextReader input = file != null ? new StreamReader(file) : Console.In;
            using ServerHost host = new ServerHost(".", fork);
            for (string line = input.ReadLine(); line != null; line = input.ReadLine())
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try { host.Run(line.Trim()); }
                catch (Exception error)
                {
                    Console.WriteLine("error: " + error.Message);
                }
            }
            return 0;
        }
    }
}
