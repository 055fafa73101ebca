/*
 * Carries one line of a transaction hold in two shapes. The create-or-edit form lets Id and
 * TransactionHoldId be null, while TransactionHoldEntryDto requires both, and all other members
 * match in name and type. Quantities are doubles and money fields are decimals. ItemID cannot be
 * null in either shape.
 */
using System;

namespace AlreLix.Models
{
    public class CreateOrEditTransactionHoldEntryDto
    {
        /// <summary>
        /// Nullable, so an entry can be sent without an identifier.
        /// </summary>
        public Guid? Id { get; set; }

        public string EntryKey { get; set; }

        public Guid? RecallID { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Quantities are double, which allows fractional amounts such as 1.5. Multiplying them by
        /// the decimal Price therefore needs a cast.
        /// </summary>
        public double QuantityPurchased { get; set; }

        public double QuantityOnOrder { get; set; }

        public double QuantityRTD { get; set; }

        public double QuantityReserved { get; set; }

        public decimal Price { get; set; }

        public decimal FullPrice { get; set; }

        public short PriceSource { get; set; }

        public string Comment { get; set; }

        public Guid? DetailID { get; set; }

        public bool Taxable { get; set; }

        public Guid ItemID { get; set; }

        public long? SalesRepID { get; set; }

        /// <summary>
        /// Three fixed serial number slots stand in for a collection, so an entry holds at most
        /// three serial numbers.
        /// </summary>
        public string SerialNumber1 { get; set; }

        public string SerialNumber2 { get; set; }

        public string SerialNumber3 { get; set; }

        public string VoucherNumber { get; set; }

        public DateTime? VoucherExpirationDate { get; set; }

        public Guid? DiscountReasonID { get; set; }

        public Guid? ReturnReasonID { get; set; }

        public Guid? TaxChangeReasonID { get; set; }

        public Guid? ItemTaxID { get; set; }

        /// <summary>
        /// ComponentQuantityReserved and KitsBuilt are doubles, like the other quantities.
        /// </summary>
        public double ComponentQuantityReserved { get; set; }

        public string DiscountReasonComment { get; set; }

        public string ReturnReasonComment { get; set; }

        public string TaxChangeReasonComment { get; set; }

        public double KitsBuilt { get; set; }

        public decimal Cost { get; set; }

        /// <summary>
        /// Nullable here, so an entry can be built without a parent reference; in
        /// TransactionHoldEntryDto it is a plain Guid.
        /// </summary>
        public Guid? TransactionHoldId { get; set; }
    }

    /// <summary>
    /// The read shape of an entry, in which Id and TransactionHoldId cannot be null.
    /// </summary>
    public class TransactionHoldEntryDto
    {
        public Guid Id { get; set; }

        public string EntryKey { get; set; }

        public Guid? RecallID { get; set; }

        public string Description { get; set; }

        public double QuantityPurchased { get; set; }

        public double QuantityOnOrder { get; set; }

        public double QuantityRTD { get; set; }

        public double QuantityReserved { get; set; }

        public decimal Price { get; set; }

        public decimal FullPrice { get; set; }

        public short PriceSource { get; set; }

        public string Comment { get; set; }

        public Guid? DetailID { get; set; }

        public bool Taxable { get; set; }

        public Guid ItemID { get; set; }

        public long? SalesRepID { get; set; }

        public string SerialNumber1 { get; set; }

        public string SerialNumber2 { get; set; }

        public string SerialNumber3 { get; set; }

        public string VoucherNumber { get; set; }

        public DateTime? VoucherExpirationDate { get; set; }

        public Guid? DiscountReasonID { get; set; }

        public Guid? ReturnReasonID { get; set; }

        public Guid? TaxChangeReasonID { get; set; }

        public Guid? ItemTaxID { get; set; }

        public double ComponentQuantityReserved { get; set; }

        public string DiscountReasonComment { get; set; }

        public string ReturnReasonComment { get; set; }

        public string TaxChangeReasonComment { get; set; }

        public double KitsBuilt { get; set; }

        public decimal Cost { get; set; }

        public Guid TransactionHoldId { get; set; }
    }
}
