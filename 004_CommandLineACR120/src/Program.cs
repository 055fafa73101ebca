using System;

namespace Dallerel
{
    internal static class Program
    {
        /// <summary>
        ///     CommandLineACR120 [deviceName] [readerHint]: writes the UID of each card put on the reader until input ends
        /// </summary>
        private static int Main(string[] args)
        {
            // Missing arguments become null, so the reader logs as "ACR120" and takes the first
            // reader named with "ACR". UIDs are written from the polling thread.
            using (var reader = new Acr120Reader(args.Length > 0 ? args[0] : null, args.Length > 1 ? args[1] : null, Console.WriteLine))
            {
                if (!reader.Start())
                {
                    return 1;
                }
                // Blocks until standard input ends; disposing then stops polling.
                while (Console.ReadLine() != null)
                {
                }
            }
            return 0;
        }
    }
}
