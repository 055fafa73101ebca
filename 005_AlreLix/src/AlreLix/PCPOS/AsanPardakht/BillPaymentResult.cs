/*
 * Result record for a bill payment. It adds payment and bill identifiers to the fields inherited
 * from TransactionResult, appends them to the base text form, and builds a field-by-field copy in
 * Clone.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace AlreLix.PCPOS.AsanPardakht
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BillPaymentResult : TransactionResult
    {
        public string PaymentId { get; set; } = "";

        public string BillId { get; set; } = "";

        public override string ToString()
        {
            // The base text comes first and the two new fields follow it as ';'-separated
            // key/value pairs.
            return base.ToString() + ";PaymentId =" + PaymentId + ";BillId = " + BillId + ";";
        }

        public override TransactionResult Clone()
        {
            // string.Copy throws on a null argument, so every string property copied here must be
            // non-null before Clone is called. ErrorCode and TranType are assigned directly.
            BillPaymentResult result = new BillPaymentResult
            {
                BillId = string.Copy(BillId),
                CardNumber = string.Copy(CardNumber),
                DateTime = string.Copy(DateTime),
                ErrorCode = ErrorCode,
                ErrorMsg = string.Copy(ErrorMsg),
                MerchantId = string.Copy(MerchantId),
                MessageId = string.Copy(MessageId),
                PaymentAmount = string.Copy(PaymentAmount),
                PaymentId = string.Copy(PaymentId),
                RRN = string.Copy(RRN),
                Stan = string.Copy(Stan),
                TerminalId = string.Copy(TerminalId),
                TranType = TranType
            };
            return result;
        }
    }
}
