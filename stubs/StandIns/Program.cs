// Stand-in devices and servers on 127.0.0.1: dotnet run --project stubs/StandIns -- <what> [arguments]
using System;

namespace StandIns
{
    static class Program
    {
        static int Main(string[] args)
        {
            string what = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (what)
            {
                // each stand-in adds its line here
                case "sadad": return Banks.SadadTerminal.Run(args);

                default:
                    Console.Error.WriteLine("usage: StandIns <what> [arguments]; see README, section Stand-ins");
                    return 2;
            }
        }
    }
}
