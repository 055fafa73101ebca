/*
 * A weighing scale as stored in the Scales table: its number, name, network address, port and
 * model, whether it is active, and its invoices.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlreLix.Models
{
    public class ScaleEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// Unique by the index in AgentDbContext and separate from the generated Id.
        /// </summary>
        public int ScaleId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; } = string.Empty;

        [Required]
        [MaxLength(100)]
        public string IpAddress { get; set; } = string.Empty;

        /// <summary>
        /// A scale saved without a port gets 8899; IsActive likewise starts true.
        /// </summary>
        public int Port { get; set; } = 8899;

        public bool IsActive { get; set; } = true;

        public ScaleModel Model { get; set; }

        public ICollection<InvoiceEntity> Invoices { get; set; } = new List<InvoiceEntity>();
    }
}
