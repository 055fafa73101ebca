// Stands in for an AsanPardakht PC-POS terminal (LAN). Messages are ASCII "$text*XX\r\n", XX = hex XOR of the text.
// The PC connects, sends "$PCBUY,amount,invoice,yyyyMMddHHmmss,messageId,shebaCount,...,appId,*XX" and disconnects,
// then listens on the same port number; the terminal stops listening, connects back to the PC and, when the customer is
// done, sends "$POSBUY,error,amount,rrn,stan,dateTime,merchantId,terminalId,cardNumber,messageId,billId,payId*XX"
// (error 0 = approved, 51 = insufficient funds, 502 = cancelled by the user). The PC takes the first "*" as the checksum
// mark, so the masked card number uses X.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace StandIns.Banks
{
    public class AsanPardakhtTerminal : LoopbackTerminal
    {
        public AsanPardakhtTerminal(int port = 0) : base(port)
        {
        }

        protected override bool DialsBack => true;

        protected override async Task ServeAsync(TcpClient client)
        {
            try
            {
                var pc = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                string line = await new StreamReader(client.GetStream(), Encoding.ASCII).ReadLineAsync() ?? "";
                int star = line.LastIndexOf('*');
                bool checksumOk = line.StartsWith("$PCBUY,") && star > 0 && line.Substring(star + 1) == Checksum(line.Substring(1, star - 1));
                Console.WriteLine($"AsanPardakht: {line} (checksum {(checksumOk ? "ok" : "bad")})");
                client.Close();
                if (!checksumOk)
                    return;

                string[] f = line.Substring(0, star).Split(',');
                using (var answer = await ConnectBackAsync(pc))
                {
                    if (answer == null)
                        return;
                    await Task.Delay(Delay);
                    var (stan, rrn) = NextNumbers();
                    string text = string.Join(",", "POSBUY", ResponseCode("0", "51", "502"), f[1], rrn, stan,
                        DateTime.Now.ToString("yyyyMMddHHmmss"), MerchantId, TerminalId, "603799XXXXXX1234", f[4], "", "");
                    await WriteAsync(answer.GetStream(), Encoding.ASCII.GetBytes("$" + text + "*" + Checksum(text) + "\r\n"));
                }
            }
            finally
            {
                await ListenAgainAsync();
            }
        }

        private async Task<TcpClient> ConnectBackAsync(IPAddress pc)
        {
            for (int i = 0; i < 100; i++)
            {
                var answer = new TcpClient();
                try
                {
                    await answer.ConnectAsync(pc, Port);
                    return answer;
                }
                catch (SocketException)
                {
                    answer.Dispose();
                    await Task.Delay(100);
                }
            }
            Console.WriteLine("AsanPardakht: the PC is not listening for the answer");
            return null;
        }

        private static string Checksum(string text) =>
            Encoding.ASCII.GetBytes(text).Aggregate((byte)0, (x, b) => (byte)(x ^ b)).ToString("X2");
    }
}
