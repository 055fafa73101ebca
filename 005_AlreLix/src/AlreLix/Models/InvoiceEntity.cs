/*
 * Stores one scale invoice row. Data-annotation attributes make Id a database-generated identity
 * key, require ScaleDbId and ReceiptNo, and cap the text lengths. Details and Scale expose the
 * related detail rows and the owning scale. Totals, discount and tax are whole-number ints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlreLix.Models
{
    public class InvoiceEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Required]
        public int ScaleDbId { get; set; }

        [Required]
        public int ReceiptNo { get; set; }
        public int SerialNo { get; set; }
        public int TotalAmounts { get; set; }
        public int TotalWeights { get; set; }

        public int TotalItems { get; set; }

        public int Discount { get; set; }


        public int TotalTax { get; set; }

        [MaxLength(256)]
        public string UserName { get; set; } = string.Empty;

        [MaxLength(256)]
        public string GorfehName { get; set; } = string.Empty;

        [MaxLength(64)]
        public string? RFID { get; set; }
        [MaxLength(64)]
        public string? RFIDNormalized { get; set; }
        public byte InvoiceType { get; set; }
        public DateTime ReceiptTime { get; set; }
        public int LastReceiptNo { get; set; }
        public DateTime? ScanTime { get; set; }
        public bool IsSynced { get; set; } = false; // همگام‌سازی state

        /// <summary>
        /// Starts as an empty list, so details can be added to a new invoice without a null check.
        /// </summary>
        public ICollection<InvoiceDetailEntity> Details { get; set; } = new List<InvoiceDetailEntity>();
        /// <summary>
        /// null! only suppresses the nullable warning; a new instance holds null here until a scale
        /// is assigned.
        /// </summary>
        public ScaleEntity Scale { get; set; } = null!;
    }
}
