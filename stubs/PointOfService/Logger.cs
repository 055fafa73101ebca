// Stand-in for Microsoft.PointOfService.Logger (POS for .NET SDK): writes each entry to standard error.
using System;

namespace Microsoft.PointOfService
{
    public static class Logger
    {
        public static void Info(string source, string message) => Write("Info", source, message);

        public static void Warn(string source, string message) => Write("Warn", source, message);

        public static void Error(string source, string message) => Write("Error", source, message);

        public static void Error(string source, string message, Exception exception) => Write("Error", source, message + "\r\n" + exception);

        private static void Write(string level, string source, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + source + ": " + message);
        }
    }
}
