/*
 * Internal holder for one terminal payment outcome: success flag, message, response code, raw
 * reply and a device-cancel flag.
 */
using System;

namespace AlreLix.Models
{
    internal sealed class PosPaymentResult
    {
        public Guid Id { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string ResponseCode { get; set; }
        public string RawResponse { get; set; }
        public bool IsCancelledByDevice { get; set; }
    }
}
