// Stands in for a SEP (Saman) SSP1126 card terminal in PC-POS mode, for the NewSaman PcPos of 005_AlreLix.
// Wire format as the PcPos message engine writes it: over TCP, each message with a 2-byte length before it;
// MTI 0300 and numbers in BCD, bitmap, texts in ASCII (variable ones with a BCD length), field 64 = MAC (HMAC-SHA256, all-zero key, 8 bytes).
// A request gets the ACK (39 = 15), then the result (39 = ResponseCode, with PAN, amount, trace, RRN, terminal id);
// after the PC's ACK comes the EOT (39 = 17). Silent: after the ACK nothing more, so the PC times out.
// A cancel (3 = 000001) is answered with 39 = 98; a message with a wrong MAC with 39 = 04.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace StandIns.Banks.NewSaman
{
    public sealed class NewSamanTerminal : IDisposable
    {
        private static readonly Dictionary<int, int> Numbers = new() { [3] = 6, [4] = 12, [11] = 6, [12] = 6, [13] = 4, [24] = 3, [25] = 2 };
        private static readonly Dictionary<int, int> Texts = new() { [37] = 12, [39] = 2, [41] = 8, [49] = 3 };

        private readonly TcpListener _listener;
        private int _trace;

        /// <summary>"00" approves; any other response code declines.</summary>
        public string ResponseCode { get; set; } = "00";
        public bool Silent { get; set; }
        public string TerminalId { get; set; } = "13245768";
        public string Pan { get; set; } = "6219861034529871";
        /// <summary>The transaction requests received, field number to value.</summary>
        public ConcurrentQueue<Dictionary<int, string>> Requests { get; } = new();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public NewSamanTerminal(int port = 1197)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>newsaman [port] [response code | silent]</summary>
        public static int Run(string[] args)
        {
            var terminal = new NewSamanTerminal(args.Length > 1 ? int.Parse(args[1]) : 1197);
            if (args.Length > 2 && args[2] == "silent")
                terminal.Silent = true;
            else if (args.Length > 2)
                terminal.ResponseCode = args[2];
            Console.WriteLine($"NewSaman SSP1126 terminal {terminal.TerminalId} on 127.0.0.1:{terminal.Port}, answers {(terminal.Silent ? "nothing after the ACK" : terminal.ResponseCode)}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Dispose() => _listener.Stop();

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var length = new byte[2];
                    bool resultSent = false;
                    while (true)
                    {
                        stream.ReadExactly(length);
                        var data = new byte[(length[0] << 8) | length[1]];
                        stream.ReadExactly(data);
                        var request = Unpack(data, out bool macValid);
                        string code = request.GetValueOrDefault(3);
                        var replies = new List<Dictionary<int, string>>();
                        if (!macValid)
                            replies.Add(new() { [3] = code ?? "000000", [39] = "04" });
                        else if (code == "000001")
                            replies.Add(new() { [3] = code, [39] = "98", [41] = TerminalId });
                        else if (code == "000004" && resultSent)
                        {
                            replies.Add(new() { [3] = code, [39] = "17", [41] = TerminalId });
                            resultSent = false;
                        }
                        else if (code != "000002" && code != "000004" && code != "000005")
                        {
                            Requests.Enqueue(request);
                            replies.Add(new() { [3] = code, [39] = "15" });
                            if (!Silent)
                            {
                                var now = DateTime.Now;
                                string trace = (Interlocked.Increment(ref _trace) % 1000000).ToString("D6");
                                replies.Add(new()
                                {
                                    [2] = Pan, [3] = code[..5] + "3", [4] = request.GetValueOrDefault(4) ?? "0", [11] = trace,
                                    [12] = now.ToString("HHmmss"), [13] = now.ToString("MMdd"), [37] = now.ToString("yyMMdd") + trace,
                                    [39] = ResponseCode, [41] = TerminalId
                                });
                                resultSent = true;
                            }
                        }
                        foreach (var reply in replies)
                        {
                            byte[] message = Pack(reply);
                            stream.Write(new[] { (byte)(message.Length >> 8), (byte)message.Length }.Concat(message).ToArray());
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        private static Dictionary<int, string> Unpack(byte[] data, out bool macValid)
        {
            var fields = new Dictionary<int, string> { [0] = Convert.ToHexString(data, 0, 2) };
            int p = 10;
            for (int i = 2; i < 64; i++)
            {
                if ((data[2 + (i - 1) / 8] & (0x80 >> ((i - 1) % 8))) == 0)
                    continue;
                if (Numbers.TryGetValue(i, out int digits))
                    fields[i] = Bcd(data, ref p, digits);
                else if (i == 2)
                {
                    int n = int.Parse(Bcd(data, ref p, 2));
                    fields[i] = Convert.ToHexString(data, p, (n + 1) / 2)[..n];
                    p += (n + 1) / 2;
                }
                else
                {
                    int n = Texts.TryGetValue(i, out int size) ? size : int.Parse(Bcd(data, ref p, i == 46 ? 2 : 3));
                    fields[i] = Encoding.ASCII.GetString(data, p, n);
                    p += n;
                }
            }
            bool hasMac = (data[9] & 1) == 1;
            var macData = data[..p];
            macData[9] &= 0xFE;
            macValid = hasMac && data.Length == p + 8 && Mac(macData).SequenceEqual(data[p..]);
            return fields;
        }

        private static string Bcd(byte[] data, ref int p, int digits)
        {
            string hex = Convert.ToHexString(data, p, (digits + 1) / 2);
            p += (digits + 1) / 2;
            return hex[^digits..];
        }

        private static byte[] Pack(Dictionary<int, string> fields)
        {
            var bitmap = new byte[8];
            var body = new List<byte>();
            foreach (var (i, value) in fields.OrderBy(f => f.Key))
            {
                bitmap[(i - 1) / 8] |= (byte)(0x80 >> ((i - 1) % 8));
                if (Numbers.TryGetValue(i, out int digits))
                    body.AddRange(Convert.FromHexString(value.PadLeft(digits + digits % 2, '0')));
                else if (i == 2)
                    body.AddRange(Convert.FromHexString(value.Length.ToString("D2") + value + (value.Length % 2 == 1 ? "0" : "")));
                else
                    body.AddRange(Encoding.ASCII.GetBytes(value.PadRight(Texts[i])));
            }
            var message = Convert.FromHexString("0300").Concat(bitmap).Concat(body).ToArray();
            byte[] mac = Mac(message);
            message[9] |= 1;
            return message.Concat(mac).ToArray();
        }

        // HMAC-SHA256 under the all-zero terminal key, first 8 bytes
        private static byte[] Mac(byte[] data) => HMACSHA256.HashData(new byte[8], data)[..8];
    }
}
