/*
 * Groups the values of one outgoing message as settable properties, and the constructor starts
 * every string at empty and every number at zero so that unset fields never read as null.
 */
using MM_POS_Classlib2_2;

namespace PcPosClassLibrary
{
    /// <summary>
    /// Has no access modifier, so the class is internal and visible only inside its own assembly.
    /// </summary>
    class SendData
    {
        public MessageTypes MessageType { get; set; }
        public long Price { get; set; }
        public int VoucherOperator { get; set; }
        public string BillId { get; set; }
        public string BillPaymentId { get; set; }
        public long InsuranceId { get; set; }
        public int TimeOut { get; set; }
        public string Accounts { get; set; }
        public string InvoiceNumber { get; set; }
        public string MellatID { get; set; }
        public string CompanyID { get; set; }
        public string AmniatGhazai { get; set; }
        public string AvandProductId { get; set; }
        public int AvandAction { get; set; }
        public int AvandCount { get; set; }
        public string SeqNumber { get; set; }
        public string Time { get; set; }
        public byte[] BitMapData { get; set; }

        public SendData()
        {
            // None marks a message whose type has not been chosen yet.
            MessageType = MessageTypes.None;
            Price = 0;
            VoucherOperator = 0;
            BillId = "";
            BillPaymentId = "";
            InsuranceId = 0;
            TimeOut = 0;
            Accounts = "";
            InvoiceNumber = "";
            MellatID = "";
            CompanyID = "";
            SeqNumber = "";
            Time = "";
            AmniatGhazai = "";
            AvandProductId = "";
            AvandAction = 0;
            AvandCount = 0;
            // Unlike the strings, the bitmap stays null, so any reader must check it before use.
            BitMapData = null;
        }
    }
}
