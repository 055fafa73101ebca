/*
 * Base class for the parsed POS responses. ExtractTransactionResult fills the common fields by
 * position from a response frame, and the subclasses add their own fields. The string fields
 * default to "", so a field missing from the frame reads as empty rather than null. ErrorCode
 * defaults to 0, the success code, until a frame sets it.
 */
using System.Runtime.InteropServices;
using static AlreLix.PCPOS.AsanPardakht.Enums;

namespace AlreLix.PCPOS.AsanPardakht
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public abstract class TransactionResult
    {
        public TransactionType TranType { get; set; }

        public int ErrorCode { get; set; }
        public string ErrorMsg { get; set; } = "";
        public string PaymentAmount { get; set; } = "";
        public string RRN { get; set; } = "";
        public string Stan { get; set; } = "";
        public string DateTime { get; set; } = "";
        public string MerchantId { get; set; } = "";
        public string TerminalId { get; set; } = "";
        public string CardNumber { get; set; } = "";
        public string MessageId { get; set; } = "";

        private string SendId { get; set; }
        private int RecievedLen { get; set; }
        private string RecievdId { get; set; }
        private byte[] RecievedDataByte { get; set; }
        private string RecivedDatastr { get; set; }
        private string Recievdutf8 { get; set; }

        /// <summary>
        /// Joins the public fields as "Name = value" pairs separated by ';'. TranType is not
        /// included.
        /// </summary>
        public override string ToString()
        {
            return "ErrorCode = " + ErrorCode.ToString() + ";ErrorMsg = " + ErrorMsg + ";PaymentAmount = " + PaymentAmount + ";RRN = " + RRN
                + ";Stan = " + Stan + ";DateTime = " + DateTime + ";MerchantId = " + MerchantId + ";TerminalId = " + TerminalId
                + ";CardNumber = " + CardNumber + ";MessageId = " + MessageId;
        }

        public abstract TransactionResult Clone();
    }
}
