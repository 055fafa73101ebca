/*
 * One invoice line, as stored in InvoiceDetails (InvoiceDetailEntity) and as passed around without
 * database fields (InvoiceDetailModel); both carry the same item, unit, quantity, price and
 * discount values as whole ints.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlreLix.Models
{
    public class InvoiceDetailEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// Holds the Id of the owning invoice; AgentDbContext makes deleting that invoice delete
        /// this line.
        /// </summary>
        [Required]
        public int InvoiceDbId { get; set; }

        [Required]
        [MaxLength(128)]
        public string ItemCode { get; set; } = string.Empty;

        [Required]
        [MaxLength(256)]
        public string Name { get; set; } = string.Empty;

        [Required]
        [MaxLength(64)]
        public string Unit { get; set; } = string.Empty;

        public int Quantity { get; set; }
        public int Price { get; set; }
        public int TotalPrice { get; set; }
        public int Discount { get; set; }
        public int TotalDiscount { get; set; }
        /// <summary>
        /// Older databases get this column from EnsureInvoiceSyncColumns with default 0, which
        /// matches false.
        /// </summary>
        public bool IsSynced { get; set; } = false;

        /// <summary>
        /// null! only silences the nullable warning; the navigation stays null until EF loads or
        /// sets the invoice.
        /// </summary>
        public InvoiceEntity Invoice { get; set; } = null!;
    }

    public class InvoiceDetailModel
    {
        public string Name { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public string Unit { get; set; } = string.Empty;
        public int Price { get; set; }
        public int TotalPrice { get; set; }
        public int Discount { get; set; }
        public int TotalDiscount { get; set; }
    }
}
