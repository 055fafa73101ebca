namespace AlreLix.PCPOS.Sadad.Core
{
    public enum PcPosConnectionType { Serial, Lan }

    /// <summary>
    /// نوع درگاه، هم ارز PcPosConnectionType
    /// </summary>
    internal static class PortMode
    {
        internal const PcPosConnectionType Comport = PcPosConnectionType.Serial;
    }

    /// <summary>
    /// مدل دستگاه پوز
    /// </summary>
    public enum DeviceType { BlueBird, Magic, Bitel }

    public enum PcPosOperationMode { Sync, Async }

    /// <summary>
    /// نحوه چندسهیمی؛ مقدار عددی آن در پیام فرستاده می شود
    /// </summary>
    public enum MultiAccountMode : byte { None, PercentOld, AmountOld, PercentNew, AmountNew }

    /// <summary>
    /// کد پردازش تراکنش؛ مقدار عددی آن شش رقمی در پیام فرستاده می شود
    /// </summary>
    internal enum ProcessingCode { Normal = 0, Bill = 1, FixedDuty = 2, Government = 3, Inquired = 4, MultiSaleIdGovernment = 5 }

    /// <summary>
    /// نوع تراکنش در گزارش دستگاه (دو رقم)
    /// </summary>
    internal enum TransactionType
    {
        [EnumDescription("خرید")] Sale = 0,
        [EnumDescription("پرداخت قبض")] Bill = 1,
        [EnumDescription("پرداخت عوارض")] FixedDuty = 2,
        [EnumDescription("خرید شناسه دار دولتی")] Government = 3,
        [EnumDescription("خرید شناسه دار")] Inquired = 4,
        [EnumDescription("خرید دولتی چند شناسه")] MultiSaleIdGovernment = 5
    }

    public enum SearchParam { OrderId, Rrn }

    public enum ReportTransactionType { All }

    public enum SadadStopBits { One = 1, Two = 2 }

    public enum RowType { Private }

    public enum FormatType { Ascii }

    public enum FrameExchangeResponse { Success }

    /// <summary>
    /// کدهای خطای کتابخانه؛ در پاسخ به جای کد پاسخ سوییچ قرار می گیرند
    /// </summary>
    public enum SadadErrorCodes
    {
        ApproveSadad = 0,
        InvalidAmount = 201,
        InvalidOrderId = 202,
        InvalidSaleOrInquiryId = 203,
        SaleOrInquiryIdLengthMaxExceed = 204,
        InvalidBillId = 205,
        InvalidPayId = 206,
        InvalidProviderId = 207,
        InvalidServiceCode = 208,
        InvalidCount = 209,
        MultiAccountCount = 210,
        MultiAccountInvalidData = 211,
        UnallowableAccountRowIndex = 212,
        InvalidIban = 213,
        InvalidTerminalId = 214,
        InvalidAccountId = 215,
        InvalidIP = 216,
        RevocationMode = 217,
        PcPosNotConnected = 223
    }

    /// <summary>
    /// وضعیت عملیات (PcPosStatusCode)؛ متن هر مقدار در Utility.ErrorMessage است
    /// </summary>
    internal enum PcPosStatusCode { Cancel = 0, Success = 4, Failed = 5 }

    internal enum SadadExceptions { PcPosIsNotReady = 0, NotInitialized = 5 }

    internal enum p006 { LocalNotConnect = 0, LocalTokenFaild = 2, LocalUnExpected = 5 }

    public interface IMultiAccountProvider
    {
    }

    /// <summary>
    /// سهم یک حساب با شماره ردیف حساب در دستگاه
    /// </summary>
    public class MultiAccountPosDivider : IMultiAccountProvider
    {
        public int Index { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// سهم یک حساب با شماره شبا
    /// </summary>
    public class MultiAccountPosDividerEx : IMultiAccountProvider
    {
        public string Iban { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// داده تراکنش دستگاه مگنت
    /// </summary>
    public class MagicData
    {
        public string Amount { get; set; }
        public string BillNo { get; set; }
        public string MerchantId { get; set; }
        public string RequestId { get; set; }
        public string TerminalId { get; set; }
    }
}
