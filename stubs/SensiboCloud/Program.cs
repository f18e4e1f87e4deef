/*
 * Starts the stand-in of the Sensibo cloud: dotnet run --project stubs/SensiboCloud -- PORT API_KEY
 * It serves until the process is stopped.
 */
using System;
using System.Threading;

namespace SensiboCloud
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SensiboCloud PORT API_KEY");
                Environment.Exit(2);
            }
            var server = new SensiboCloudServer(args[1], int.Parse(args[0]));
            server.Start();
            Console.WriteLine("Sensibo cloud stand-in at " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
