/*
 * Defines the data passed to and returned from a card POS provider: a payment request with its
 * receipt lines, and a result that records amounts, card details, cancellation flags, identifiers
 * and the raw response.
 */
using System;
using System.Collections.Generic;

namespace AlreLix.Models
{
    /// <summary>
    /// Parameters used to instruct the POS provider to start a payment.
    /// </summary>
    public class PosPaymentRequest
    {
        public Guid Id { get; set; }

        public decimal Total { get; set; }

        public string Code { get; set; } = string.Empty;

        public int Number { get; set; }

        public bool ShowDialog { get; set; }

        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Nullable, so a request may leave out the daily number, while Number always has a value.
        /// </summary>
        public int? DailyNumber { get; set; }

        /// <summary>
        /// Starts as an empty list, so a request with no receipt lines has no null to guard
        /// against.
        /// </summary>
        public List<PosReceiptItem> ReceiptItems { get; set; } = new List<PosReceiptItem>();
    }

    /// <summary>
    /// Represents a single line that is rendered on the card reader receipt.
    /// </summary>
    public class PosReceiptItem
    {
        public string Description { get; set; } = string.Empty;

        public decimal Price { get; set; }
    }

    /// <summary>
    /// Standardised payment outcome that is returned to the POS info endpoint.
    /// </summary>
    public class PosTransactionResult
    {
        public Guid Id { get; set; }

        public int Number { get; set; }

        public bool Success { get; set; }

        public string ResponseCode { get; set; }

        public string ReferenceNumber { get; set; }

        public string TraceNumber { get; set; }

        public string CardNumberMask { get; set; }

        public string CardNumber { get; set; }

        public decimal RequestedAmount { get; set; }

        /// <summary>
        /// RequestedAmount always has a value, but this amount is nullable, so a result can report
        /// no effective amount.
        /// </summary>
        public decimal? EffectiveAmount { get; set; }

        public string RequestedAmountFormatted { get; set; }

        public string EffectiveAmountFormatted { get; set; }

        public bool IsManual { get; set; }

        public bool IsCancelled { get; set; }

        public bool IsCancelledByDevice { get; set; }

        public string RawResponse { get; set; }

        /// <summary>
        /// ProviderKey and Message start as empty strings, while the other strings stay null until
        /// they are set.
        /// </summary>
        public string ProviderKey { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public string TerminalNumber { get; set; }

        public string SerialNumber { get; set; }

        public string MerchantId { get; set; }

        public string TransactionDateTime { get; set; }

        public string Rrn { get; set; }
    }
}
