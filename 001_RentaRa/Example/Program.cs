// Example: sends one image to one scale as start logo number 1 and prints the result.
// mono RentaRa.Example.exe <image file> [scale port = 3001] [scale IP = 127.0.0.1]
using System;
using RentaRa;

namespace RentaRa.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: RentaRa.Example <image file> [scale port] [scale IP]");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 3001;
            string ip = args.Length > 2 ? args[2] : "127.0.0.1";
            ImagePalletized.DalbebexScale scale = new ImagePalletized.DalbebexScale(0, ip, port, 3000, "500RANGE", "", "", 1, "");
            string result = ImagePalletized.SendImagetoSingleScale(scale, (int)ImagePalletized.TIPO_LOGO.INICIO, 1, args[0], 0, 0, 0, 0);
            Console.WriteLine(result);
            return result == "OK" ? 0 : 1;
        }
    }
}
