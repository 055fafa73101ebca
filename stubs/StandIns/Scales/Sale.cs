// A sale made on a stand-in scale (Radin 6700, MK2, Dalbebex M525), typed on its console one receipt a line:
// "[-]code:quantity:price[:q] ..." (quantity in grams, or pieces with :q; price per kg or per piece; "-" for a return).
using System;
using System.Globalization;
using System.Linq;

namespace StandIns
{
    public sealed class SaleItem
    {
        public int Code;
        public int Quantity;
        public bool Counted;
        public int Price;

        public int Total => Counted ? Quantity * Price : (int)((long)Quantity * Price / 1000);
    }

    public sealed class Sale
    {
        public int ReceiptNo;
        public bool IsReturn;
        public DateTime Time = DateTime.Now;
        public SaleItem[] Items;

        public int Total => Items.Sum(i => i.Total);

        public static Sale Parse(string line, int receiptNo)
        {
            line = line.Trim();
            var items = line.TrimStart('-').Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(text =>
            {
                var parts = text.Split(':');
                return new SaleItem { Code = int.Parse(parts[0]), Quantity = int.Parse(parts[1]), Price = int.Parse(parts[2]), Counted = parts.Length > 3 };
            });
            return new Sale { ReceiptNo = receiptNo, IsReturn = line.StartsWith("-"), Items = items.ToArray() };
        }

        // Reads receipts from the console until it ends; each goes to sell.
        public static void ReadConsole(Action<Sale> sell)
        {
            Console.WriteLine("type a receipt a line: [-]code:grams:price-per-kg[ code:pieces:price:q ...]");
            string line;
            for (var number = 1; (line = Console.ReadLine()) != null; number++)
            {
                try { sell(Parse(line, number)); }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException) { Console.WriteLine("? " + ex.Message); }
            }
        }

        // The invoice event of the Radin 6700 / MK2 line protocol (stubs/Radin6700/Invoice.cs).
        public object ToInvoiceEvent() => new
        {
            @event = "invoice",
            header = new
            {
                ReceiptNo, LastReceiptNo = ReceiptNo, TotalAmounts = Total, InvoiceType = IsReturn ? 1 : 0, ReceiptTime = Time,
                TotalItems = Items.Length, TotalWeights = Items.Where(i => !i.Counted).Sum(i => i.Quantity)
            },
            details = Items.Select(i => new
            {
                Name = i.Code.ToString(CultureInfo.InvariantCulture), ItemCode = i.Code.ToString(CultureInfo.InvariantCulture),
                i.Quantity, Unit = i.Counted ? "Q" : "W", i.Price, TotalPrice = i.Total
            })
        };
    }
}
