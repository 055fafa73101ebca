// Stands in for a Sadad (Bank Melli) PC-POS card terminal on the shop's LAN, as AlreLix.PCPOS.Sadad.Core talks to it
// (PcPosBusiness over NetworkModem, PcPosDiscovery). Everything stays on 127.0.0.1.
// TCP frames: STX, PDU length (3 digits), version (3 digits), SYN, packet type, PDU, LRC (XOR from the length to the PDU's end), LF.
// Request PDU: fields "tag (2 digits) + length (4 digits) + value". A sale (message type 0200): Inm -> ACK; request -> ACK, then,
// once the customer has shown the card, the response with the fixed-width UTF-16 fields -> the PC's ACK.
// Search (function code 0015) finds approved sales by RRN or order id. Discovery: a UDP datagram to 127.0.0.1 every half
// second, the PosDevice fields joined by ':'.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns.Banks
{
    public sealed class SadadTerminal : IDisposable
    {
        const byte Stx = 0x02, Lf = 0x0A, Syn = 0x16, Ack = 0x06, Nack = 0x15, Inm = (byte)'I', Request = (byte)'Q', Response = (byte)'R';
        const int MessageType = 1, ProcessingCode = 2, FunctionCode = 3, Amount = 6, OrderId = 9, SearchOrderId = 16, SearchRrn = 17;

        readonly TcpListener listener;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly List<Dictionary<string, string>> sales = new List<Dictionary<string, string>>();
        int trace;

        public SadadTerminal(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptAsync);
        }

        public int Port { get; }
        /// <summary>The bank's answer to the next sales ("00" approves).</summary>
        public string ResponseCode { get; set; } = "00";
        /// <summary>How long the customer takes to show the card.</summary>
        public int CardDelayMs { get; set; } = 200;
        public string TerminalId { get; } = "10203040";
        public string MerchantId { get; } = "000000102030405";
        public string Pan { get; } = "6037991234567890";
        /// <summary>Fields of the last request, by tag.</summary>
        public Dictionary<int, string> LastRequest { get; private set; }

        public static int Run(string[] args)
        {
            var port = args.Length > 1 ? int.Parse(args[1]) : 8888;
            var udpPort = args.Length > 2 ? int.Parse(args[2]) : 8889;
            var terminal = new SadadTerminal(port);
            _ = terminal.AnnounceAsync(udpPort);
            Console.WriteLine($"Sadad terminal on 127.0.0.1:{terminal.Port}, announced to UDP 127.0.0.1:{udpPort}; Ctrl+C stops");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public async Task AnnounceAsync(int udpPort)
        {
            using var udp = new UdpClient();
            var text = Encoding.UTF8.GetBytes(string.Join(":", "SADAD", "فروشگاه نمونه", "127.0.0.1", Port, TerminalId, MerchantId, "BlueBird"));
            while (!stop.IsCancellationRequested)
            {
                await udp.SendAsync(text, text.Length, new IPEndPoint(IPAddress.Loopback, udpPort));
                await Task.Delay(500, stop.Token).ContinueWith(_ => { });
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
        }

        async Task AcceptAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token);
                _ = Task.Run(() => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    for (var frame = ReadFrame(stream); frame != null; frame = ReadFrame(stream))
                    {
                        if (frame[0] == Inm)
                            Write(stream, Ack);
                        else if (frame[0] == Request)
                            Answer(stream, Fields(frame.Skip(1).ToArray()));
                        else if (frame[0] == 0)
                            Write(stream, Nack);
                    }
                }
                catch (IOException)
                {
                    // the PC closed the link (abort)
                }
            }
        }

        void Answer(Stream stream, Dictionary<int, string> request)
        {
            LastRequest = request;
            if (request.GetValueOrDefault(MessageType) == "0200")
            {
                Write(stream, Ack);
                stop.Token.WaitHandle.WaitOne(CardDelayMs);
                var now = DateTime.Now;
                var calendar = new PersianCalendar();
                var sale = new Dictionary<string, string>
                {
                    ["code"] = ResponseCode, ["amount"] = request.GetValueOrDefault(Amount), ["trace"] = Interlocked.Increment(ref trace).ToString("D6"),
                    ["rrn"] = Random.Shared.NextInt64(100000000000, 999999999999).ToString(), ["approval"] = Random.Shared.Next(1000000).ToString("D6"),
                    ["order"] = request.GetValueOrDefault(OrderId) ?? "", ["date"] = now.ToString("yyyyMMdd"), ["time"] = now.ToString("HHmmss")
                };
                var dateTime = new string(new[] { calendar.GetYear(now), calendar.GetMonth(now), calendar.GetDayOfMonth(now), now.Hour, now.Minute, now.Second, 0, 0 }.Select(v => (char)v).ToArray());
                if (sale["code"] == "00")
                    lock (sales) sales.Add(sale); // before the answer, so that a search right after it finds the sale
                Write(stream, Response, Encoding.Unicode.GetBytes(Fixed(sale["code"], 4) + Fixed(sale["amount"], 13) + Fixed(Pan, 17)
                    + Fixed(request.GetValueOrDefault(ProcessingCode), 7) + Fixed(sale["trace"], 7) + Fixed("", 6) + dateTime + Fixed(sale["rrn"], 13)
                    + Fixed(sale["approval"], 7) + Fixed(TerminalId, 9) + Fixed(MerchantId, 16) + Fixed("", 30)));
            }
            else if (request.GetValueOrDefault(FunctionCode) == "0015")
            {
                Write(stream, Ack);
                List<Dictionary<string, string>> found;
                lock (sales)
                    found = sales.Where(s => request.GetValueOrDefault(SearchRrn, s["rrn"]) == s["rrn"] && request.GetValueOrDefault(SearchOrderId, s["order"]) == s["order"]).ToList();
                var records = string.Concat(found.Select(s => "00" + long.Parse(s["amount"]).ToString("D12") + s["trace"] + s["date"] + s["time"] + Pan[..6] + "**" + Pan[^4..]
                    + s["rrn"] + s["code"] + s["order"].Length.ToString("D2") + s["order"] + Pan + TerminalId + MerchantId));
                Write(stream, Response, Encoding.ASCII.GetBytes($"0016{records.Length:D3}{records}"));
            }
            else
                Write(stream, Nack);
        }

        static string Fixed(string value, int width) => (value ?? "").PadRight(width, '\0')[..width];

        static Dictionary<int, string> Fields(byte[] pdu)
        {
            var text = Encoding.UTF8.GetString(pdu);
            var fields = new Dictionary<int, string>();
            for (var i = 0; i + 6 <= text.Length; i += 6 + int.Parse(text.Substring(i + 2, 4)))
                fields[int.Parse(text[i..(i + 2)])] = text.Substring(i + 6, int.Parse(text.Substring(i + 2, 4)));
            return fields;
        }

        // returns the packet type followed by the PDU (type 0 when the LRC is wrong), or null when the link is closed
        static byte[] ReadFrame(Stream stream)
        {
            int b;
            while ((b = stream.ReadByte()) != Stx)
                if (b < 0) return null;
            var head = new byte[8];
            stream.ReadExactly(head);
            var body = new byte[head.Length + int.Parse(Encoding.ASCII.GetString(head, 0, 3))];
            head.CopyTo(body, 0);
            stream.ReadExactly(body, head.Length, body.Length - head.Length);
            var lrc = stream.ReadByte();
            stream.ReadByte();
            return new[] { lrc == Lrc(body) ? head[7] : (byte)0 }.Concat(body.Skip(head.Length)).ToArray();
        }

        static void Write(Stream stream, byte type, byte[] pdu = null)
        {
            pdu ??= Array.Empty<byte>();
            var body = Encoding.ASCII.GetBytes($"{pdu.Length:D3}001").Append(Syn).Append(type).Concat(pdu).ToArray();
            stream.Write(new[] { Stx }.Concat(body).Append(Lrc(body)).Append(Lf).ToArray());
        }

        static byte Lrc(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b));
    }
}
