/*
 * Holds one line of a held transaction. Quantities are doubles and money values are decimals. The
 * MaxLength caps equal the limits in TransactionHoldEntryConsts. TransactionHoldId and
 * TransactionHold tie each entry to the TransactionHoldRecord whose Entries collection holds it.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AlreLix.Models
{
    public class TransactionHoldEntryRecord
    {
        [Key]
        public Guid Id { get; set; }
        /// <summary>
        /// A new entry belongs to tenant 1 unless the caller sets another tenant.
        /// </summary>
        public int TenantId { get; set; } = 1;
        /// <summary>
        /// The 10-character cap equals TransactionHoldEntryConsts.MaxEntryKeyLength; changing only
        /// one of them lets the two limits disagree.
        /// </summary>
        [MaxLength(10)]
        public string EntryKey { get; set; } //Optional (default = index of the entry)
        public Guid? RecallID { get; set; } //Optional
        [MaxLength(128)]
        public string Description { get; set; } //Optional. The desired description the hold transaction entry.
        public double QuantityPurchased { get; set; } //Quantity to purchase
        public double QuantityOnOrder { get; set; }  //Quantity to order
        public double QuantityRTD { get; set; } //Quantity to RTD
        public double QuantityReserved { get; set; }
        public decimal Price { get; set; }
        public decimal FullPrice { get; set; }
        public short PriceSource { get; set; }
        public string Comment { get; set; } //Optional
        public Guid? DetailID { get; set; } //Optional
        public bool Taxable { get; set; } //Optional
        public Guid ItemID { get; set; }
        public long? SalesRepID { get; set; } //Optional
        /// <summary>
        /// These 20-character caps match the SerialNumber and VoucherNumber maxima in
        /// TransactionHoldEntryConsts.
        /// </summary>
        [MaxLength(20)]
        public string SerialNumber1 { get; set; } //Optional
        [MaxLength(20)]
        public string SerialNumber2 { get; set; } //Optional
        [MaxLength(20)]
        public string SerialNumber3 { get; set; } //Optional
        [MaxLength(20)]
        public string VoucherNumber { get; set; } //Optional
        public DateTime? VoucherExpirationDate { get; set; } //Optional
        public Guid? DiscountReasonID { get; set; } //Optional
        public Guid? ReturnReasonID { get; set; } //Optional
        public Guid? TaxChangeReasonID { get; set; } //Optional
        public Guid? ItemTaxID { get; set; } //Optional
        public double ComponentQuantityReserved { get; set; }
        /// <summary>
        /// The 255-character reason-comment caps match the comment maxima in
        /// TransactionHoldEntryConsts.
        /// </summary>
        [MaxLength(255)]
        public string DiscountReasonComment { get; set; } //Optional
        [MaxLength(255)]
        public string ReturnReasonComment { get; set; } //Optional
        [MaxLength(255)]
        public string TaxChangeReasonComment { get; set; } //Optional
        public double KitsBuilt { get; set; }
        public decimal Cost { get; set; }
        /// <summary>
        /// Holds the Id of the owning TransactionHoldRecord; TransactionHold is the navigation to
        /// that same record, so when both are set by hand they must agree.
        /// </summary>
        public Guid TransactionHoldId { get; set; }
        public TransactionHoldRecord TransactionHold { get; set; }
    }
}
