/*
 * Sends a purchase to a POS device over TCP/IP and turns the device's result into a flat response
 * with a Persian message for its return code. The constructor builds one connection description
 * from host, port and timeout. Each PurchaseAsync call wraps that description in a new
 * transaction, runs the blocking purchase on the thread pool and passes the result to
 * NewMellatResponse.FromResult. BuildMerchantMessage is static and needs no connection; its text
 * is meant for the merchantMessage argument of PurchaseAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Models;
using AlreLix.PCPOS.NewMellat.POS_PC_v3;
using WinResult = AlreLix.PCPOS.NewMellat.POS_PC_v3.Result;
using WinConnection = AlreLix.PCPOS.NewMellat.POS_PC_v3.Transaction.Connection;
using WinTransaction = AlreLix.PCPOS.NewMellat.POS_PC_v3.Transaction;

namespace AlreLix.PCPOS.NewMellat
{
    public sealed class NewMellatClient
    {
        private readonly string _host;
        private readonly int _port;
        private readonly TimeSpan _timeout;
        /// <summary>
        /// Connection description handed to every new transaction; the constructor is the only
        /// place that assigns it, so host, port and timeout stay fixed for the life of this client.
        /// </summary>
        private readonly WinConnection _conn;

        public NewMellatClient(string host, int port, TimeSpan? timeout = null)
        {
            _host = host;
            _port = port;
            // With no timeout given the default is three minutes, which the initializer below
            // turns into a socket receive timeout of 180000 milliseconds; the int cast drops any
            // fraction of a millisecond.
            _timeout = timeout ?? TimeSpan.FromMinutes(3);
            _conn = new WinConnection
            {
                CommunicationType = "TCP/IP",
                POS_IP = host,
                POS_PORTtcp = port,
                POSPC_TCPCOMMU_SocketRecTimeout = (int)_timeout.TotalMilliseconds,
            };
        }

        /// <summary>
        /// Runs a purchase on the POS device and completes when the device returns its result.
        /// </summary>
        /// <param name="merchantMessage">
        /// Optional message sent to the POS device with the purchase request.
        /// </param>
        public Task<NewMellatResponse> PurchaseAsync(
            decimal amount,
            CancellationToken token,
            string pcId = "1",
            string requestId = null,
            string merchantMessage = "",
            string additionalData = "",
            string payerId = "")
        {
            // The token goes to Task.Run and is checked once at the start, so cancelling stops
            // only a purchase that has not begun; once the device call starts it runs to
            // completion.
            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();

                var t = new WinTransaction(_conn);
                // Math.Round without a MidpointRounding argument rounds halves to even, so 1500.5
                // becomes 1500 and 1501.5 becomes 1502, unlike the away-from-zero rounding used
                // for receipt prices below. Invariant culture keeps the text to plain digits.
                var amountStr = ((long)Math.Round(amount, 0)).ToString(CultureInfo.InvariantCulture);

                // Null arguments are replaced before the call: the request and PC ids default to
                // "1" and the text fields to empty strings.
                var r = t.Debits_Goods_And_Service(
                    requestId ?? "1",
                    pcId ?? "1",
                    amountStr,
                    payerId ?? "",
                    merchantMessage ?? "",
                    additionalData ?? "",
                    true);

                return NewMellatResponse.FromResult(r);
            }, token);
        }

        /// <summary>
        /// Builds the optional merchant-side printed-receipt text shown by the POS device.
        /// </summary>
        public static string BuildMerchantMessage(string invoiceNumber, IReadOnlyList<PosReceiptItem> receiptItems, int? dailyNumber = null)
        {
            // A null or empty item list counts as no items, and a daily number of zero or less
            // counts as absent.
            var hasItems = receiptItems != null && receiptItems.Count > 0;
            var hasDailyNumber = dailyNumber.HasValue && dailyNumber.Value > 0;
            // With nothing to print the result is an empty string rather than null, so it can go
            // straight into merchantMessage.
            if (!hasItems && !hasDailyNumber && string.IsNullOrWhiteSpace(invoiceNumber))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // Only one header line is written, and a positive daily number wins over the invoice
            // number.
            if (hasDailyNumber)
            {
                // Center the daily number so it is easy to spot on the small thermal strip.
                sb.AppendLine(CenterPad("شماره فیش:" + dailyNumber.Value.ToString(CultureInfo.InvariantCulture), 32));
            }
            else if (!string.IsNullOrWhiteSpace(invoiceNumber))
            {
                sb.AppendLine(CenterPad("فیش: " + invoiceNumber.Trim(), 32));
            }

            // The blank separator line appears only when a header was written.
            if (sb.Length > 0)
            {
                sb.AppendLine();
            }

            if (hasItems)
            {
                sb.AppendLine("ردیف | شرح | قیمت");
                // Row numbers come from the list index, so a skipped null item leaves a gap: items
                // a, null, b print as rows 1 and 3.
                for (var i = 0; i < receiptItems.Count; i++)
                {
                    var item = receiptItems[i];
                    if (item == null)
                    {
                        continue;
                    }

                    var description = (item.Description ?? string.Empty).Trim();
                    // Midpoints round away from zero here, so a price of 2500.5 prints as 2501.
                    var price = Math.Round(item.Price, 0, MidpointRounding.AwayFromZero);
                    sb.AppendLine($"{i + 1}) {description} - {price.ToString(CultureInfo.InvariantCulture)}");
                }
            }

            // TrimEnd drops the line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Pads only on the left, so there are no trailing spaces. For a 20-character text and
        /// width 32 the pad is (32 - 20) / 2 = 6 spaces, and an odd difference rounds down. Text as
        /// long as the width or longer comes back unchanged, and null becomes empty.
        /// </summary>
        private static string CenterPad(string text, int width)
        {
            if (string.IsNullOrEmpty(text) || text.Length >= width)
            {
                return text ?? string.Empty;
            }

            var pad = (width - text.Length) / 2;
            return new string(' ', pad) + text;
        }
    }

    /// <summary>
    /// Flat copy of a POS_PC_v3 Result with an added cashier message; the setters are private, so
    /// FromResult is the only way to fill it.
    /// </summary>
    public sealed class NewMellatResponse
    {
        public string Raw { get; private set; }
        public int? ReturnCode { get; private set; }
        public string ReasonCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public string Pan { get; private set; }
        public string AccountNumber { get; private set; }
        public string SerialTransaction { get; private set; }
        public string TraceNumber { get; private set; }
        public string TerminalNumber { get; private set; }
        public string TransactionDate { get; private set; }
        public string TransactionTime { get; private set; }
        public string Amount { get; private set; }
        public string RequestId { get; private set; }
        public string PcId { get; private set; }

        /// <summary>
        /// Raw and ReasonCode both hold the return code as text, not the result's own ReasonCode
        /// property. ReturnCode comes from an int, so its nullable type is never null here.
        /// </summary>
        public static NewMellatResponse FromResult(WinResult r)
        {
            return new NewMellatResponse
            {
                Raw = r.ReturnCode.ToString(),
                ReturnCode = r.ReturnCode,
                ReasonCode = r.ReturnCode.ToString(),
                ErrorMessage = TranslateReturnCode(r.ReturnCode),
                AccountNumber = r.AccountNo,
                Pan = r.PAN,
                SerialTransaction = r.SerialTransaction,
                TraceNumber = r.TraceNumber,
                TerminalNumber = r.TerminalNo,
                TransactionDate = r.TransactionDate,
                TransactionTime = r.TransactionTime,
                Amount = r.Amount,
                RequestId = r.RequestId,
                PcId = r.PcID,
            };
        }

        /// <summary>
        /// Translates the POS transaction return code into a Persian message
        /// that can be shown directly to the cashier.
        /// </summary>
        private static string TranslateReturnCode(int returnCode)
        {
            // Only the seven codes listed get their own text. Any other value, such as 51, falls
            // to the default message with the number appended.
            switch (returnCode)
            {
                case 100: return "تراکنش موفق بود.";
                case 109: return "تراکنش توسط بانک رد شد.";
                case 111: return "ارتباط با کارتخوان برقرار نشد.";
                case 112: return "کارتخوان نتوانست درخواست را به سرور ارسال کند.";
                case 114: return "عملیات توسط کاربر لغو شد یا تایید انجام نشد.";
                case 108: return "پاسخ کارتخوان دیر دریافت شد.";
                case 178: return "کارتخوان در حال پردازش تراکنش دیگر است.";
                default: return string.Format("تراکنش ناموفق بود. کد خطا: {0}.", returnCode);
            }
        }
    }
}
