// Stand-in for the invoice of the Radin 6700 and MKII SDKs (one file built into both, in each SDK's namespace): the header
// and detail members ScaleReceiptPersistenceService reads.
using System;
using System.Collections.Generic;

#if MKII
namespace MKII.Model
#else
namespace Radin6700.LegacyRadinHelperClasses
#endif
{
    public class InvoiceHeader
    {
        public int ReceiptNo { get; set; }
        public int TotalAmounts { get; set; }
        public int TotalWeights { get; set; }
        public int TotalItems { get; set; }
        public int Discount { get; set; }
        public int TotalTax { get; set; }
        public string RFID { get; set; }
        public byte InvoiceType { get; set; }
        public string UserName { get; set; }
        public string GorfehName { get; set; }
        public DateTime ReceiptTime { get; set; }
        public int LastReceiptNo { get; set; }
    }

    public class InvoiceDetail
    {
        public string Name { get; set; }
        public string ItemCode { get; set; }
        public int Quantity { get; set; }
        public string Unit { get; set; }
        public int Price { get; set; }
        public int TotalPrice { get; set; }
        public int Discount { get; set; }
        public int TotalDiscount { get; set; }
    }
#if !MKII

    public class InvoiceReceivedEventArgs : EventArgs
    {
        public InvoiceHeader Header { get; set; }
        public List<InvoiceDetail> Details { get; set; }
    }
#endif
}
