// Stand-in for the Radin 6700 SDK data classes (Radin6700.LegacyRadinModel): the fields AlreLix fills or binds from JSON.
namespace Radin6700.LegacyRadinModel
{
    public class netPLU
    {
        public int memory { get; set; }
        public string name { get; set; } = string.Empty;
        public string barcode { get; set; } = string.Empty;
        public int price { get; set; }
        public int prod_id { get; set; }
        public byte unit { get; set; }
        public bool change_price { get; set; }
        public int discount { get; set; }
        public int point_order { get; set; }
        public int purchase_price { get; set; }
        public int reserve { get; set; }
        public int stock { get; set; }
        public int tax { get; set; }
        public int total_discount { get; set; }
        public int total_price { get; set; }
        public int total_quantity { get; set; }
    }

    public class netPrinterSetting
    {
    }

    public class netSystemSetting
    {
    }

    public class netUser
    {
    }
}
