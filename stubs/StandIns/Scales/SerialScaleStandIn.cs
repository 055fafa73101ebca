// Stand-in for the serial counter scales read by AlreLix's POS scale listeners, on a pseudo-terminal (Linux): the PC opens
// PortName as its COM port. Polled models answer each request ("*", Digi M1 "S") with the weight in their own format;
// T7, TakinArka and ZEQB send it on their own, over and over.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StandIns
{
    public sealed class SerialScaleStandIn : IDisposable
    {
        private readonly string _model;
        private readonly int _master;
        private readonly int _slave;
        private volatile bool _stopped;

        public SerialScaleStandIn(string model, decimal weight)
        {
            _model = model;
            Weight = weight;
            _master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("No pseudo-terminal: " + Marshal.GetLastPInvokeErrorMessage());
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
            // Kept open in raw mode, so that nothing is echoed before the PC opens the port and the terminal stays up after it closes it.
            _slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);
            write(_master, Encoding.ASCII.GetBytes(Frame()), IntPtr.Zero); // compiled now, so that the first answer comes in time
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public string PortName { get; }

        public decimal Weight { get; set; }

        // What the scale sends for the weight on it.
        public string Frame()
        {
            var grams = ((int)Math.Round(Weight * 1000)).ToString("00000", CultureInfo.InvariantCulture);
            return _model switch
            {
                "SadrKara" or "OldTozin" => grams,
                "Vista" or "DigiM1" => grams + "\r\n",
                "VistaBOld" => "ST,GS, " + grams + "\r\n",
                "VistaU" => "000000" + Reverse(grams) + new string('0', 14) + "\r\n",
                "T7" => Reverse(Weight.ToString("000.000", CultureInfo.InvariantCulture)) + "=",
                "TakinArka" or "ZEQB" => Weight.ToString("0.000", CultureInfo.InvariantCulture) + "\r\n",
                _ => throw new ArgumentException("unknown model " + _model)
            };
        }

        private void Loop()
        {
            var request = _model == "DigiM1" ? (byte)'S' : (byte)'*';
            var polled = _model != "T7" && _model != "TakinArka" && _model != "ZEQB";
            var buffer = new byte[256];
            for (var tick = 0; !_stopped; tick++)
            {
                var read = (int)read_(_master, buffer, (IntPtr)buffer.Length);
                if (polled ? read > 0 && Array.IndexOf(buffer, request, 0, read) >= 0 : tick % 4 == 0)
                {
                    var frame = Encoding.ASCII.GetBytes(Frame());
                    write(_master, frame, (IntPtr)frame.Length);
                }

                Thread.Sleep(5);
            }

            Thread.Sleep(1000); // quiet first, the terminal closed later: a PC port still open would see a hang-up
            close(_slave);
            close(_master);
        }

        private static string Reverse(string text) => new string(text.Reverse().ToArray());

        public void Dispose() => _stopped = true;

        // dotnet run --project stubs/StandIns -- serial-scale <SadrKara|OldTozin|Vista|VistaBOld|VistaU|T7|DigiM1|TakinArka|ZEQB> [kg, default 1.245]
        public static int Run(string[] args)
        {
            var scale = new SerialScaleStandIn(args[1], args.Length > 2 ? decimal.Parse(args[2], CultureInfo.InvariantCulture) : 1.245m);
            Console.WriteLine($"{args[1]} scale stand-in on {scale.PortName} (PosScale.ComPort); type a new weight in kg to put it on the plate");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (decimal.TryParse(line, NumberStyles.Number, CultureInfo.InvariantCulture, out var kg)) scale.Weight = kg;
            }

            return 0;
        }

        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc", EntryPoint = "read")] private static extern IntPtr read_(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    }
}
