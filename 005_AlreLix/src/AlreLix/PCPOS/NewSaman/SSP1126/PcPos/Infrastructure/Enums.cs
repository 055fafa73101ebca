/*
 * Enumerations and delegates shared by the SSP1126 PC-POS code. They cover the response language,
 * how calls wait, message state, transaction kinds, report, receipt and print options, and the
 * callbacks that hand a PosResult to listeners.
 */
namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure
{
    public enum ResponseLanguage
    {
        Farsi,
        /// <summary>
        /// Persian is another name for Farsi with the same value 0, so the two compare equal.
        /// </summary>
        Persian = Farsi,
        English
    }

    public enum AsyncType
    {
        Sync,
        Async,
        SyncCall
    }

    public enum MsgState
    {
        Start,
        CardSwiped,
        ResultReceived,
        End
    }

    public enum TransactionType
    {
        None,
        Purchase,
        Balance,
        BillPay,
        BillRequest,
        EchoTest,
        GetAuthorizedOperations,
        GetReport,
        Inquiry,
        MCIBillInquery,
        MCIBillPay,
        MCIBillRequest,
        PaymentService,
        PinCharge,
        QRInqueryTransaction,
        QRTransaction,
        TCIBillInquery,
        TCIBillPay,
        TCIBillRequest,
        TopupCarge
    }

    public enum MultiPurchaseID
    {
        PurchaseMD,
        MultiPurchadeMID
    }

    public enum MediaType
    {
        Network,
        Serial
    }

    // دوره قبض تلفن (میان دوره / پایان دوره)
    public enum PhoneBillType
    {
        /// <summary>
        /// Numbered from 1, so default(PhoneBillType), which is 0, is neither named value.
        /// </summary>
        MidTerm = 1,
        EndTerm = 2
    }

    // (int)ReportAction - 1 is the transaction type of the report rows (0 Purchase ... 6 PaymentService, 4 = sums)
    public enum ReportAction
    {
        /// <summary>
        /// Values are explicit; no member has 6, so a cast from 6 gives an unnamed value.
        /// </summary>
        Purchase = 1,
        Bill = 2,
        PinCharge = 3,
        TopupCharge = 4,
        Sum = 5,
        PaymentService = 7
    }

    public enum ReportFilterType
    {
        ByDate,
        BySerial,
        ByTime
    }

    public enum ReceiptType
    {
        Customer = 0,
        Merchant = 1,
        Both = 2
    }

    public enum Alignment
    {
        Right = 0,
        Left = 1,
        Center = 2
    }

    /// <summary>
    /// Both delegates have the same signature, so one handler fits either.
    /// </summary>
    public delegate void SSPPosResultReceivedDelegate(PosResult posResult);

    public delegate void SSPCardSwipedDelegate(PosResult posResult);
}
