// Stands in for a Parsian PC-POS terminal. It speaks the line protocol of the Parsian SDK replacement (stubs/Parsian):
// "PURCHASE;TERMINAL=..;AMOUNT=..;..." in, "RESP=..;MSG=..;RRN=..;TRACE=..;PAN=..;AMOUNT=..;DATETIME=..;TERMINAL=.." out
// (RESP 00 = approved, 51 = insufficient funds, 99 = cancelled); a "CANCEL" line while the customer is at the terminal
// ends the purchase with 99. A connection without a request is the SDK's connection test.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace StandIns.Banks
{
    public class ParsianTerminal : LoopbackTerminal
    {
        public ParsianTerminal(int port = 0) : base(port)
        {
        }

        protected override async Task ServeAsync(TcpClient client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            string request = await reader.ReadLineAsync();
            if (request == null || !request.StartsWith("PURCHASE;"))
                return;
            Console.WriteLine("Parsian: " + request);
            string amount = request.Split(';').FirstOrDefault(f => f.StartsWith("AMOUNT="))?.Substring(7);

            string code = ResponseCode("00", "51", "99");
            Task<string> next = reader.ReadLineAsync();
            if (await Task.WhenAny(next, Task.Delay(Delay)) == next)
                code = "99";
            string message = code == "00" ? "تراکنش موفق" : code == "51" ? "موجودی کافی نیست" : "انصراف از تراکنش";
            var (trace, rrn) = NextNumbers();
            string answer = $"RESP={code};MSG={message};RRN={rrn};TRACE={trace};PAN=603799******1234;AMOUNT={amount};" +
                $"DATETIME={DateTime.Now:yyyy/MM/dd HH:mm:ss};TERMINAL={TerminalId}\n";
            await WriteAsync(stream, Encoding.UTF8.GetBytes(answer));
        }
    }
}
