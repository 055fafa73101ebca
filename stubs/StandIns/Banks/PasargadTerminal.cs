// Stands in for a Pasargad PC-POS terminal (PcPosClassLibrary, LAN). Packet = 16-byte header (body length, 4 bytes big
// endian; main type, 2 bytes big endian; sub type, 2 bytes) + body + SHA1 of header and body. A sale (main type 1) body
// is "1245", 0x1C, amount, 0x1C, ...; the answer has the request's header types and the body fields of RecievedData
// joined by 0x1C: status ("00", "51", "40" = cancelled), amount, card, reference number, stan, sequence number,
// terminal, merchant, date. A PC cancel (main type 4) on the same connection ends a waiting sale with status 40.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns.Banks
{
    public class PasargadTerminal : LoopbackTerminal
    {
        public PasargadTerminal(int port = 0) : base(port)
        {
        }

        protected override async Task ServeAsync(TcpClient client)
        {
            var stream = client.GetStream();
            Task<byte[]> next = ReadPacketAsync(stream);
            while (await next is byte[] packet)
            {
                next = ReadPacketAsync(stream);
                int mainType = packet[4] << 8 | packet[5];
                string[] body = Encoding.ASCII.GetString(packet, 16, packet.Length - 36).Split('\x1c');
                Console.WriteLine($"Pasargad: main type {mainType}, amount {(body.Length > 1 ? body[1] : "-")}");
                if (mainType != 1)
                    continue;

                string status = ResponseCode("00", "51", "40");
                if (await Task.WhenAny(next, Task.Delay(Delay)) == next)
                    status = "40"; // the PC cancelled (or went away) while the customer was at the terminal
                var (stan, rrn) = NextNumbers();
                byte[] answer = Encoding.ASCII.GetBytes(string.Join("\x1c", status, body[1], "603799******1234", rrn, stan, stan,
                    TerminalId, MerchantId, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
                byte[] reply = new byte[answer.Length + 36];
                reply[0] = (byte)(answer.Length >> 24);
                reply[1] = (byte)(answer.Length >> 16);
                reply[2] = (byte)(answer.Length >> 8);
                reply[3] = (byte)answer.Length;
                Array.Copy(packet, 4, reply, 4, 4);
                answer.CopyTo(reply, 16);
                SHA1.HashData(reply.AsSpan(0, answer.Length + 16)).CopyTo(reply, answer.Length + 16);
                await WriteAsync(stream, reply);
            }
        }

        private static async Task<byte[]> ReadPacketAsync(Stream stream)
        {
            var header = new byte[16];
            if (await stream.ReadAtLeastAsync(header, 16, false) < 16)
                return null;
            int length = header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3];
            var packet = new byte[length + 36];
            header.CopyTo(packet, 0);
            await stream.ReadExactlyAsync(packet, 16, length + 20);
            return packet;
        }
    }
}
