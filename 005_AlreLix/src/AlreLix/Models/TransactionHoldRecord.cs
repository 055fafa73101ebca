using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AlreLix.Models
{
    /// <summary>
    /// Header of a held transaction that owns its Entries. TenantId defaults to 1 like the entries.
    /// </summary>
    public class TransactionHoldRecord
    {
        [Key]
        public Guid Id { get; set; }
        public int TenantId { get; set; } = 1;
        /// <summary>
        /// The property itself starts at 0. Any default described in the comment has to be set by
        /// whoever creates the record.
        /// </summary>
        public short TransactionType { get; set; } //Required (default = item sale)
        public string HoldComment { get; set; } //Optional
        public Guid? RecallID { get; set; } //Optional
        public string Comment { get; set; } //Optional
        /// <summary>
        /// Starts at 0 here, not 1, unless the creator assigns it.
        /// </summary>
        public short PriceLevel { get; set; } //Required (default = 1) Price level associated with the item being held. This is required when the HoldEntryItem is null.
        public short DiscountMethod { get; set; } //Item-level discount (i.e. after tax, before tax etc).
        public double DiscountPercent { get; set; } //Optional (default = 0) Could be negative for a surcharge
        public bool Taxable { get; set; } //Optional Indicate whether this item is taxable or not
        public decimal DeltaDeposit { get; set; } //Required
        public bool DepositOverride { get; set; } //optional for recall
        public decimal DepositPrevious { get; set; } //optional for recall
        public decimal PaymentsPrevious { get; set; } //optional for recall
        public decimal TaxPrevious { get; set; } //optional for recall
        public double? CurrentTareValue { get; set; } //optional for recall
        public Guid? ShipToID { get; set; } //optional Identity of the ship to associated with the transaction identified by the object.
        /// <summary>
        /// Nullable, and nothing in this class fills in the current time.
        /// </summary>
        public DateTime? TransactionTime { get; set; } //Required (default = TimeStamp.getCurrentTime()) )
        public DateTime? ExpirationOrDueDate { get; set; } // The expiration date if the transaction type is order, or the due date otherwise.
        public bool ReturnMode { get; set; } //Optional True if the item being refunded, else False (default) )
        public bool NoKitchenTransactionReceipt { get; set; } //Optional (default = false)
        [MaxLength(50)]
        public string ReferenceNumber { get; set; } ////Optional (default = null) )
        public decimal? ShippingChargePurchased { get; set; } //Optional (default = null) )
        public bool ShippingChargeOverride { get; set; } //Optional (default = false) )
        public Guid? ShippingServiceID { get; set; } //Optional (default = null) )
        [MaxLength(255)]
        public string ShippingTrackingNumber { get; set; } //Optional (default = null)
        /// <summary>
        /// The only string without a MaxLength attribute, so the attributes leave its length
        /// unbounded.
        /// </summary>
        public string ShippingNotes { get; set; } //Optional (default = null)
        public Guid? ReasonID { get; set; } //Optional
        public Guid? ExchangeID { get; set; } //Optional
        public int? ChannelType { get; set; } //Optional
        public Guid? DefaultDiscountReasonID { get; set; }
        /// <summary>
        /// This one is int? while the other default reason IDs, and the entry's ReturnReasonID, are
        /// Guid?. Values do not carry across between them directly.
        /// </summary>
        public int? DefaultReturnReasonID { get; set; }
        public Guid? DefaultTaxChangeReasonID { get; set; }
        public Guid? BatchID { get; set; } //Optional
        [MaxLength(255)]
        public string ReasonComment { get; set; } //Optional
        [MaxLength(255)]
        public string DefaultDiscountReasonComment { get; set; } //Optional
        [MaxLength(255)]
        public string DefaultReturnReasonComment { get; set; } //Optional
        [MaxLength(255)]
        public string DefaultTaxChangeReasonComment { get; set; } //Optional
        [MaxLength(18)]
        public string ReceiptNumber { get; set; } //Optional
        public Guid? TaxLocationID { get; set; } //Optional
        public short FiscalYear { get; set; }
        public Guid? CustomerId { get; set; } //Optional
        public long? SalesRepID { get; set; } //Optional
        /// <summary>
        /// Non-nullable, so they always hold a value even when never assigned.
        /// </summary>
        public Guid StoreId { get; set; }
        public Guid RegisterId { get; set; }
        /// <summary>
        /// Initialized so Entries is never null on a new instance.
        /// </summary>
        public ICollection<TransactionHoldEntryRecord> Entries { get; set; } = new List<TransactionHoldEntryRecord>();
    }
}
