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
                case "dalbebex-scale": return DalbebexScaleStandIn.Run(args);
                case "newsaman": return Banks.NewSaman.NewSamanTerminal.Run(args);
                case "newmellat": return Banks.LoopbackTerminal.Run(args, 1024, port => new Banks.NewMellatTerminal(port));
                case "asanpardakht": return Banks.LoopbackTerminal.Run(args, 17000, port => new Banks.AsanPardakhtTerminal(port));
                case "pasargad": return Banks.LoopbackTerminal.Run(args, 7000, port => new Banks.PasargadTerminal(port));
                case "parsian": return Banks.LoopbackTerminal.Run(args, 8000, port => new Banks.ParsianTerminal(port));
                case "sadad": return Banks.SadadTerminal.Run(args);
                case "dalbebex-receipts": return DalbebexScaleStandIn.RunReceipts(args);
                case "radin-scale": return RadinScaleStandIn.Run(args);
                case "mk2-scale": return Mk2ScaleStandIn.Run(args);
                case "serial-scale": return SerialScaleStandIn.Run(args);
                case "tiam-device": return Tiam.TiamDevice.Run(args);
                case "gym-api": return Tiam.GymApi.Run(args);

                default:
                    Console.Error.WriteLine("usage: StandIns <what> [arguments]; see README, section Stand-ins");
                    return 2;
            }
        }
    }
}
