/*
 * Bundles a transaction hold with its entries in three shapes: read, create, and an edit output
 * that adds customer, user, store and register names.
 */
using System.Collections.Generic;

namespace AlreLix.Models
{
    // نسخه‌هایی که TransactionHold و entries را یکجا برمی‌گردانند.
    public class TransactionHoldWithEntriesDto
    {
        public TransactionHoldDto TransactionHold { get; set; }

        public List<TransactionHoldEntryDto> Entries { get; set; }
    }

    public class CreateTransactionHoldWithEntriesDto
    {
        public CreateOrEditTransactionHoldDto TransactionHold { get; set; }

        public List<CreateOrEditTransactionHoldEntryDto> Entries { get; set; }
    }

    /// <summary>
    /// Combines the create-or-edit hold shape with read-shape entries. Entries has no initializer,
    /// so it stays null unless it is set.
    /// </summary>
    public class GetTransactionHoldWithEntriesForEditOutput
    {
        public CreateOrEditTransactionHoldDto TransactionHold { get; set; }

        public List<TransactionHoldEntryDto> Entries { get; set; }

        public string CustomerLastName { get; set; }

        public string UserName { get; set; }

        public string StoreName { get; set; }

        public string RegisterDescription { get; set; }
    }
}
