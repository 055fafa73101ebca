/*
 * Input for a hold transfer: the hold's Id and a new hold comment, both marked Required.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AlreLix.Models
{
    public class TransferTransactionHoldInput
    {
        [Required]
        public Guid Id { get; set; }

        [Required]
        public string NewHoldComment { get; set; }
    }
}
