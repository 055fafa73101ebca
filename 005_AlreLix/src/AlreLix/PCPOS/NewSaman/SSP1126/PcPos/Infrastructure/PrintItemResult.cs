/*
 * Holds one receipt print line: the text, an optional value, its alignment and which receipt copy
 * it belongs on. Common.ConvertXmlToPrintResult fills it and Common.CreatePrintMessage encodes it.
 * ReceiptType lacks DataMember, so data-contract serialization omits it.
 */
using System.Runtime.Serialization;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure
{
    [DataContract]
    public class PrintItemResult
    {
        [DataMember]
        public Alignment Alignment { get; set; }

        [DataMember]
        public string Item { get; set; }

        public ReceiptType ReceiptType { get; set; }

        [DataMember]
        public string Value { get; set; }

        public PrintItemResult(string item, string value, Alignment alignment, ReceiptType receiptType)
        {
            this.Item = item;
            this.Value = value;
            this.Alignment = alignment;
            this.ReceiptType = receiptType;
        }

        public PrintItemResult()
        {

        }
    }
}
