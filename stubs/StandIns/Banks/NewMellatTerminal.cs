// Stands in for a Bank Mellat PC-POS terminal (POS_PC_v3, TCP). Frame = 4 ASCII digits of the whole length + TLV
// (tag, 1-byte length or FF + 2-byte length, value) + CRC-16 (0x8005 reflected, init 0) of the TLV, little endian.
// Answer to a purchase (A2 = 01): A2, A4, B0, BA echoed, C0 response ("00", "51", "FU" = user abort), C1 serial,
// C2 trace, C3 date, C4 time, C5/C6 card number tail/head, C7 terminal; a request with a bad CRC gets C0 "FR".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace StandIns.Banks
{
    public class NewMellatTerminal : LoopbackTerminal
    {
        public NewMellatTerminal(int port = 0) : base(port)
        {
        }

        protected override async Task ServeAsync(TcpClient client)
        {
            var stream = client.GetStream();
            byte[] head = await ReadAsync(stream, 4);
            byte[] rest = await ReadAsync(stream, int.Parse(Encoding.ASCII.GetString(head)) - 4);
            var request = new Dictionary<byte, byte[]>();
            for (int i = 0; i < rest.Length - 2;)
            {
                byte tag = rest[i++];
                int length = rest[i++];
                if (length == 0xFF)
                {
                    length = rest[i] | rest[i + 1] << 8;
                    i += 2;
                }
                request[tag] = rest.Skip(i).Take(length).ToArray();
                i += length;
            }
            bool crcOk = BitConverter.ToUInt16(rest, rest.Length - 2) == Crc16(rest, rest.Length - 2);
            Console.WriteLine($"NewMellat: process code {Hex(request, 0xA2)}, amount {Hex(request, 0xB0)}, CRC {(crcOk ? "ok" : "bad")}");
            if (crcOk)
                await Task.Delay(Delay);

            var (trace, rrn) = NextNumbers();
            var answer = new List<byte>();
            void Add(byte tag, byte[] value)
            {
                answer.Add(tag);
                answer.Add((byte)value.Length);
                answer.AddRange(value);
            }
            foreach (byte tag in new byte[] { 0xA2, 0xA4, 0xB0, 0xBA }.Where(request.ContainsKey))
                Add(tag, request[tag]);
            Add(0xC0, Encoding.ASCII.GetBytes(crcOk ? ResponseCode("00", "51", "FU") : "FR"));
            Add(0xC1, Bcd(rrn));
            Add(0xC2, Bcd(trace));
            Add(0xC3, Encoding.ASCII.GetBytes(DateTime.Now.ToString("yyyy/MM/dd")));
            Add(0xC4, Encoding.ASCII.GetBytes(DateTime.Now.ToString("HH:mm:ss")));
            Add(0xC5, Bcd("1234"));
            Add(0xC6, Bcd("603799"));
            Add(0xC7, Bcd(TerminalId));
            answer.AddRange(BitConverter.GetBytes(Crc16(answer.ToArray(), answer.Count)));
            answer.InsertRange(0, Encoding.ASCII.GetBytes((answer.Count + 4).ToString("D4")));
            await WriteAsync(stream, answer.ToArray());
        }

        private static async Task<byte[]> ReadAsync(Stream stream, int count)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer, 0, count);
            return buffer;
        }

        private static string Hex(Dictionary<byte, byte[]> tlv, byte tag) =>
            tlv.TryGetValue(tag, out var value) ? Convert.ToHexString(value) : "-";

        private static byte[] Bcd(string digits)
        {
            if (digits.Length % 2 != 0)
                digits = "0" + digits;
            return Enumerable.Range(0, digits.Length / 2)
                .Select(i => (byte)((digits[2 * i] - '0') << 4 | (digits[2 * i + 1] - '0'))).ToArray();
        }

        private static ushort Crc16(byte[] data, int count)
        {
            int crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
            }
            return (ushort)crc;
        }
    }
}
