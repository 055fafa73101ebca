/*
 * Carries the fields of a transaction hold in two shapes whose members match except for Id:
 * CreateOrEditTransactionHoldDto allows a missing Id, while TransactionHoldDto always has one.
 * Because every other name and type matches, values copy between the two without conversion. Money
 * amounts are decimal, but the discount percent and the tare value are double, so arithmetic that
 * mixes them needs an explicit cast.
 */
using System;

namespace AlreLix.Models
{
    public class CreateOrEditTransactionHoldDto
    {
        /// <summary>
        /// Nullable, so an instance can be sent with no identifier, whereas TransactionHoldDto.Id
        /// cannot be null.
        /// </summary>
        public Guid? Id { get; set; }

        public short TransactionType { get; set; }

        public string HoldComment { get; set; }

        public Guid? RecallID { get; set; }

        public string Comment { get; set; }

        public short PriceLevel { get; set; }

        public short DiscountMethod { get; set; }

        /// <summary>
        /// Stored as double, unlike the decimal amounts below, so combining it with DeltaDeposit or
        /// the Previous totals needs a cast to decimal.
        /// </summary>
        public double DiscountPercent { get; set; }

        public bool Taxable { get; set; }

        /// <summary>
        /// The deposit, payment and tax amounts are decimal, so they keep exact base-10 values
        /// without binary rounding.
        /// </summary>
        public decimal DeltaDeposit { get; set; }

        public bool DepositOverride { get; set; }

        public decimal DepositPrevious { get; set; }

        public decimal PaymentsPrevious { get; set; }

        public decimal TaxPrevious { get; set; }

        /// <summary>
        /// Nullable, so "no tare reading" stays distinct from a reading of zero.
        /// </summary>
        public double? CurrentTareValue { get; set; }

        public Guid? ShipToID { get; set; }

        public DateTime? TransactionTime { get; set; }

        public DateTime? ExpirationOrDueDate { get; set; }

        public bool ReturnMode { get; set; }

        public bool NoKitchenTransactionReceipt { get; set; }

        public string ReferenceNumber { get; set; }

        /// <summary>
        /// Nullable, unlike the deposit amounts, so it can be absent, while the
        /// ShippingChargeOverride beside it is a plain bool.
        /// </summary>
        public decimal? ShippingChargePurchased { get; set; }

        public bool ShippingChargeOverride { get; set; }

        public Guid? ShippingServiceID { get; set; }

        public string ShippingTrackingNumber { get; set; }

        public string ShippingNotes { get; set; }

        public Guid? ReasonID { get; set; }

        public Guid? ExchangeID { get; set; }

        public int? ChannelType { get; set; }

        public Guid? DefaultDiscountReasonID { get; set; }

        /// <summary>
        /// The only default reason ID typed int?; the discount and tax-change default reason IDs
        /// are Guid?, so their values are not interchangeable with this one.
        /// </summary>
        public int? DefaultReturnReasonID { get; set; }

        public Guid? DefaultTaxChangeReasonID { get; set; }

        public Guid? BatchID { get; set; }

        public string ReasonComment { get; set; }

        public string DefaultDiscountReasonComment { get; set; }

        public string DefaultReturnReasonComment { get; set; }

        public string DefaultTaxChangeReasonComment { get; set; }

        public string ReceiptNumber { get; set; }

        public Guid? TaxLocationID { get; set; }

        public short FiscalYear { get; set; }

        public Guid? CustomerId { get; set; }

        /// <summary>
        /// Typed long?, while the other references in this type are Guid values.
        /// </summary>
        public long? SalesRepID { get; set; }

        /// <summary>
        /// StoreId and RegisterId are non-nullable Guids, so unlike CustomerId they always carry a
        /// value, even when they were never set.
        /// </summary>
        public Guid StoreId { get; set; }

        public Guid RegisterId { get; set; }
    }

    /// <summary>
    /// The read shape of a hold: apart from the non-nullable Id, every member matches
    /// CreateOrEditTransactionHoldDto.
    /// </summary>
    public class TransactionHoldDto
    {
        public Guid Id { get; set; }

        public short TransactionType { get; set; }

        public string HoldComment { get; set; }

        public Guid? RecallID { get; set; }

        public string Comment { get; set; }

        public short PriceLevel { get; set; }

        public short DiscountMethod { get; set; }

        public double DiscountPercent { get; set; }

        public bool Taxable { get; set; }

        public decimal DeltaDeposit { get; set; }

        public bool DepositOverride { get; set; }

        public decimal DepositPrevious { get; set; }

        public decimal PaymentsPrevious { get; set; }

        public decimal TaxPrevious { get; set; }

        public double? CurrentTareValue { get; set; }

        public Guid? ShipToID { get; set; }

        public DateTime? TransactionTime { get; set; }

        public DateTime? ExpirationOrDueDate { get; set; }

        public bool ReturnMode { get; set; }

        public bool NoKitchenTransactionReceipt { get; set; }

        public string ReferenceNumber { get; set; }

        public decimal? ShippingChargePurchased { get; set; }

        public bool ShippingChargeOverride { get; set; }

        public Guid? ShippingServiceID { get; set; }

        public string ShippingTrackingNumber { get; set; }

        public string ShippingNotes { get; set; }

        public Guid? ReasonID { get; set; }

        public Guid? ExchangeID { get; set; }

        public int? ChannelType { get; set; }

        public Guid? DefaultDiscountReasonID { get; set; }

        public int? DefaultReturnReasonID { get; set; }

        public Guid? DefaultTaxChangeReasonID { get; set; }

        public Guid? BatchID { get; set; }

        public string ReasonComment { get; set; }

        public string DefaultDiscountReasonComment { get; set; }

        public string DefaultReturnReasonComment { get; set; }

        public string DefaultTaxChangeReasonComment { get; set; }

        public string ReceiptNumber { get; set; }

        public Guid? TaxLocationID { get; set; }

        public short FiscalYear { get; set; }

        public Guid? CustomerId { get; set; }

        public long? SalesRepID { get; set; }

        public Guid StoreId { get; set; }

        public Guid RegisterId { get; set; }
    }
}
