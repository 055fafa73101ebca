/*
 * Declares the shared types of the POS library: an event delegate carrying DataRecievedArgs, a
 * logging delegate taking one string, a set of named message kinds and the numeric main message
 * type codes.
 */
namespace PcPosClassLibrary
{
    public delegate void DataRecievedEventHandler(object sender, DataRecievedArgs e);

    public delegate void WriteLog(string message);

    public enum MessageTypes
    {
        /// <summary>
        /// None comes first, so it takes the value 0 and is what an unset MessageTypes holds.
        /// </summary>
        None,
        Banking_Sale,
        Banking_Kipaad_Sale,
        MultiPaymentSale,
        Insurance,
        Evoucher,
        BalanceEnquiry,
        BillPayment,
        AmniatGhazai,
        PartedSalse,
        PartedConfirm,
        PartedReverse,
        Avand,
        AvandImmediate,
        InqLastTran,
        InqSeqNum,
        InqDate,
        InqUniqInvNum,
        InqFactor,
        GeneralReport,
        POSStatus,
        PCCancel,
        Finish,
        AccessibilityCheck,
        PrintReceipt
    }

    // نوع اصلی پیام: دو بایت ۴ و ۵ سرآیند (big endian)
    public enum MessageMainType : ushort
    {
        None = 0,
        TransactionRequest = 1,
        Inquiry = 2,
        POSReport = 3,
        PCCancel = 4,
        PosCheck = 5,
        PrintReceipt = 6,
        Finished = 7
    }
}
