/*
 * Input naming two holds by Guid, SourceId and TargetId, each marked Required for validation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AlreLix.Models
{
    public class MergeTransactionHoldsInput
    {
        [Required]
        public Guid SourceId { get; set; }

        [Required]
        public Guid TargetId { get; set; }
    }
}
