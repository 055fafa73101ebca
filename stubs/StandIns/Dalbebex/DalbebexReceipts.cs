// The Dalbebex M525 scale's sending side: each sale goes to the PC (port 3000 + scale number) as 130-byte "LY" records,
// two articles a record, the connection then closed.
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace StandIns
{
    public sealed partial class DalbebexScaleStandIn
    {
        public static string ReceiptRecords(Sale sale)
        {
            var persian = new PersianCalendar();
            var t = sale.Time;
            var time = $"{t:HHmm}{persian.GetDayOfMonth(t):00}{persian.GetMonth(t):00}{persian.GetYear(t) - 1400:00}";
            var sign = sale.IsReturn ? "-" : "+";
            var records = new StringBuilder();
            for (var i = 0; i < sale.Items.Length; i += 2)
            {
                var a = sale.Items[i];
                var b = i + 1 < sale.Items.Length ? sale.Items[i + 1] : null;
                records.Append($"01LY000{sale.ReceiptNo:000000}00001"); // address, key, group, key 2, ticket, client
                records.Append($"0101{sign}{sale.Total:000000000}0000100+0000"); // section, message, total, seller, discount, rounding, cents
                records.Append($"{a.Code:000000}{a.Quantity:000000}{sign}{a.Total:000000000}{a.Price:0000000}{(a.Counted ? 1 : 0)}00000000");
                records.Append(b == null ? new string(' ', 38) : $"{b.Code:000000}{b.Quantity:000000}{b.Total:0000000000}{b.Price:0000000}{(b.Counted ? 1 : 0)}        ");
                records.Append(time);
            }

            return records.ToString();
        }

        public static void SendReceipt(string pcAddress, int pcPort, Sale sale)
        {
            using (var client = new TcpClient(pcAddress, pcPort))
            {
                var bytes = Encoding.ASCII.GetBytes(ReceiptRecords(sale));
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }

        // dotnet run --project stubs/StandIns -- dalbebex-receipts [PC port, default 3001]: the receipts typed go to 127.0.0.1
        public static int RunReceipts(string[] args)
        {
            var port = args.Length > 1 ? int.Parse(args[1]) : 3001;
            Sale.ReadConsole(sale =>
            {
                try { SendReceipt("127.0.0.1", port, sale); Console.WriteLine($"receipt {sale.ReceiptNo} sent to 127.0.0.1:{port}"); }
                catch (SocketException ex) { Console.WriteLine(ex.Message); }
            });
            return 0;
        }
    }
}
