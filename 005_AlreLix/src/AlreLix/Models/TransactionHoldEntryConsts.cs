namespace AlreLix.Models
{
    /// <summary>
    /// Limits mirror the MaxLength attributes on TransactionHoldEntryRecord: EntryKey 10,
    /// Description 128, serials and voucher 20, reason comments 255. Keep both in step. Min 0
    /// everywhere, so empty strings are allowed.
    /// </summary>
    public class TransactionHoldEntryConsts
    {
        public const int MinEntryKeyLength = 0; //Minimum length limit for the EntryKey property.
        public const int MaxEntryKeyLength = 10; //Maximum length limit for the EntryKey property.

        public const int MinDescriptionLength = 0; //Minimum length limit for the Description property.
        public const int MaxDescriptionLength = 128; //Maximum length limit for the Description property.

        public const int MinSerialNumber1Length = 0; //Minimum length limit for the SerialNumber1 property.
        public const int MaxSerialNumber1Length = 20; //Maximum length limit for the SerialNumber1 property.

        public const int MinSerialNumber2Length = 0; //Minimum length limit for the SerialNumber2 property.
        public const int MaxSerialNumber2Length = 20; //Maximum length limit for the SerialNumber2 property.

        public const int MinSerialNumber3Length = 0; //Minimum length limit for the SerialNumber3 property.
        public const int MaxSerialNumber3Length = 20; //Maximum length limit for the SerialNumber3 property.

        public const int MinVoucherNumberLength = 0; //Minimum length limit for the VoucherNumber property.
        public const int MaxVoucherNumberLength = 20; //Maximum length limit for the VoucherNumber property.

        public const int MinDiscountReasonCommentLength = 0; //Minimum length limit for the DiscountReasonComment property.
        public const int MaxDiscountReasonCommentLength = 255; //Maximum length limit for the DiscountReasonComment property.

        public const int MinReturnReasonCommentLength = 0; //Minimum length limit for the ReturnReasonComment property.
        public const int MaxReturnReasonCommentLength = 255; //Maximum length limit for the ReturnReasonComment property.

        public const int MinTaxChangeReasonCommentLength = 0; //Minimum length limit for the TaxChangeReasonComment property.
        public const int MaxTaxChangeReasonCommentLength = 255; //Maximum length limit for the TaxChangeReasonComment property.
    }
}
