// Stand-in for the ZEQB counter scale's native DLL (ZeqbNative: Connect, GetWeight, Disconnect), written over SerialPort:
// the scale sends its weight in kg as ASCII text lines; GetWeight hands over the last whole line received.
using System;
using System.IO.Ports;
using System.Text;

namespace AlreLix.Services
{
    internal static class ZeqbNative
    {
        private static SerialPort _port;
        private static string _pending = string.Empty;

        public static int Connect(string comPort, int baudRate)
        {
            try
            {
                Disconnect();
                _port = new SerialPort(comPort, baudRate, Parity.None, 8, StopBits.One) { Encoding = Encoding.ASCII };
                _port.Open();
                return 0;
            }
            catch (Exception)
            {
                _port = null;
                return -1;
            }
        }

        // -1: not connected or the port failed; -2: no whole reading yet.
        public static int GetWeight(byte[] weight, byte[] battery)
        {
            try
            {
                if (_port == null || !_port.IsOpen)
                    return -1;

                var lines = (_pending + _port.ReadExisting()).Split('\n');
                _pending = lines[lines.Length - 1];
                if (lines.Length < 2)
                    return -2;

                Array.Clear(weight, 0, weight.Length);
                var text = Encoding.ASCII.GetBytes(lines[lines.Length - 2].Trim());
                Array.Copy(text, weight, Math.Min(text.Length, weight.Length));
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static void Disconnect()
        {
            _port?.Dispose();
            _port = null;
            _pending = string.Empty;
        }
    }
}
