/*
 * Result record for a card payment. It adds an invoice number to the TransactionResult fields,
 * appends it to the base text form, and copies all of them in Clone.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace AlreLix.PCPOS.AsanPardakht
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PaymentResult : TransactionResult
    {
        public string InvoiceNumber { get; set; } = "";

        public override string ToString()
        {
            return base.ToString() + ";InvocieNumber =" + InvoiceNumber + ";";
        }

        public override TransactionResult Clone()
        {
            // string.Copy throws on a null argument, so each copied string property must be
            // non-null before Clone is called. ErrorCode and TranType are assigned directly.
            PaymentResult result = new PaymentResult
            {
                CardNumber = string.Copy(CardNumber),
                DateTime = string.Copy(DateTime),
                ErrorCode = ErrorCode,
                ErrorMsg = string.Copy(ErrorMsg),
                InvoiceNumber = string.Copy(InvoiceNumber),
                MerchantId = string.Copy(MerchantId),
                MessageId = string.Copy(MessageId),
                PaymentAmount = string.Copy(PaymentAmount),
                RRN = string.Copy(RRN),
                Stan = string.Copy(Stan),
                TerminalId = string.Copy(TerminalId),
                TranType = TranType
            };
            return result;
        }
    }
}
