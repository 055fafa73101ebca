namespace AlreLix.Models
{
    /// <summary>
    /// Limits mirror the MaxLength attributes on TransactionHoldRecord (50, 255, 18). Change a
    /// value here and there together. Min 0 means empty strings are accepted.
    /// </summary>
    public class TransactionHoldConsts
    {
        public const int MinReferenceNumberLength = 0; //Minimum length limit for the ReferenceNumber property.
        public const int MaxReferenceNumberLength = 50; //Maximum length limit for the ReferenceNumber property.

        public const int MinShippingTrackingNumberLength = 0; //Minimum length limit for the ShippingTrackingNumber property.
        public const int MaxShippingTrackingNumberLength = 255; //Maximum length limit for the ShippingTrackingNumber property.

        public const int MinShippingNotesLength = 0; //Minimum length limit for the ShippingNotes property.
        /// <summary>
        /// ShippingNotes has no MaxLength attribute on the record, so only code that reads this
        /// constant enforces it.
        /// </summary>
        public const int MaxShippingNotesLength = 1073741823; //Maximum length limit for the ShippingNotes property.

        public const int MinReasonCommentLength = 0; //Minimum length limit for the ReasonComment property.
        public const int MaxReasonCommentLength = 255; //Maximum length limit for the ReasonComment property.

        public const int MinDefaultDiscountReasonCommentLength = 0; //Minimum length limit for the DefaultDiscountReasonComment property.
        public const int MaxDefaultDiscountReasonCommentLength = 255; //Maximum length limit for the DefaultDiscountReasonComment property.

        public const int MinDefaultReturnReasonCommentLength = 0; //Minimum length limit for the DefaultReturnReasonComment property.
        public const int MaxDefaultReturnReasonCommentLength = 255; //Maximum length limit for the DefaultReturnReasonComment property.

        public const int MinDefaultTaxChangeReasonCommentLength = 0; //Minimum length limit for the DefaultTaxChangeReasonComment property.
        public const int MaxDefaultTaxChangeReasonCommentLength = 255; //Maximum length limit for the DefaultTaxChangeReasonComment property.

        public const int MinReceiptNumberLength = 0; //Minimum length limit for the ReceiptNumber property.
        /// <summary>
        /// Must stay equal to [MaxLength(18)] on TransactionHoldRecord.ReceiptNumber.
        /// </summary>
        public const int MaxReceiptNumberLength = 18; //Maximum length limit for the ReceiptNumber property.
    }
}
