/*
 * Turns a POS response packet into RecievedData results and maps a status code to an error flag
 * and message. parseInquiryResponse checks the length and SHA1 trailer, then splits the body into
 * records and fields. parseFinancialResponse keeps the first record, and ParsAckResponse passes
 * that record's status to SetSatus. A packet that fails the check yields one record with status
 * 132, which SetSatus reports as an invalid message.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PcPosClassLibrary
{
    /// <summary>
    /// پاسخ پوز. بسته: سرآیند ۱۶ بایتی (طول بدنه، نوع اصلی و فرعی پیام) + بدنه + ۲۰ بایت SHA1 سرآیند و بدنه.
    /// بدنه: فیلدهای ASCII جدا شده با 0x1C به ترتیب وضعیت، مبلغ، شماره کارت، شماره مرجع، Stan، شماره توالی، ترمینال، پذیرنده، تاریخ؛
    /// در پاسخ استعلام چند رکورد با 0x1E از هم جدا می شوند.
    /// </summary>
    public class RecievedData
    {
        public string TransactionStatus { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public bool HasError { get; set; }
        public string Amount { get; set; }
        public string CardNumber { get; set; }
        public string ReferenceNumber { get; set; }
        public string Stan { get; set; }
        public string SequenceNumber { get; set; }
        public string TerminalCode { get; set; }
        public string MerchantCode { get; set; }
        public string Date { get; set; }
        public string RequestCode { get; set; }

        public RecievedData parseFinancialResponse(byte[] packet)
        {
            // The array is never empty, since splitting even an empty body gives one record.
            return parseInquiryResponse(packet)[0];
        }

        public RecievedData[] parseInquiryResponse(byte[] packet)
        {
            // The first four bytes give the body length big-endian, e.g. 00 00 01 2C gives 300. A
            // packet under 16 bytes gets -1, and a first byte of 0x80 or more makes the value
            // negative, so both are rejected below.
            int length = packet.Length >= 16 ? packet[0] << 24 | packet[1] << 16 | packet[2] << 8 | packet[3] : -1;
            // The header, body and 20-byte hash need length + 36 bytes, 336 for a 300-byte body.
            // The hash covers the first length + 16 bytes, and any bytes after the hash are
            // ignored.
            if (length < 0 || packet.Length < length + 36
                || !SHA1.HashData(packet.AsSpan(0, length + 16)).AsSpan().SequenceEqual(packet.AsSpan(length + 16, 20)))
            {
                return new[] { new RecievedData { TransactionStatus = "132" } };
            }
            // Header bytes 6 and 7 become four upper-case hex digits, e.g. 01 2A gives "012A",
            // shared by every record.
            string requestCode = BitConverter.ToString(packet, 6, 2).Replace("-", "");
            return Encoding.ASCII.GetString(packet, 16, length).Split('\x1e').Select(record =>
            {
                string[] f = record.Split('\x1c');
                // Missing trailing fields read as empty strings instead of throwing.
                string field(int i) => i < f.Length ? f[i] : "";
                return new RecievedData
                {
                    TransactionStatus = field(0), Amount = field(1), CardNumber = field(2), ReferenceNumber = field(3), Stan = field(4),
                    SequenceNumber = field(5), TerminalCode = field(6), MerchantCode = field(7), Date = field(8), RequestCode = requestCode
                };
            }).ToArray();
        }

        public RecievedData SetSatus(byte[] packet, string status)
        {
            // A status that is not an integer leaves code at 0 but still counts as an error, with
            // the unknown-status message. "00" parses to 0 and counts as success.
            bool isNumber = int.TryParse(status, out int code);
            string message;
            switch (code)
            {
                case 0: message = isNumber ? "تراکنش موفق" : "وضعیت تراکنش نامشخص است"; break;
                case 40: message = "تراکنش توسط کاربر لغو شد"; break;
                case 51: message = "موجودی کافی نیست"; break;
                case 55: message = "رمز کارت اشتباه است"; break;
                case 132: message = "پیام دریافتی از پوز معتبر نیست"; break;
                case 133: message = "پاسخی از پوز دریافت نشد"; break;
                // Any other code, e.g. 12, gets the generic failure message.
                default: message = "تراکنش ناموفق"; break;
            }
            return new RecievedData { TransactionStatus = status, ErrorCode = code, HasError = !isNumber || code != 0, ErrorMessage = message };
        }

        public RecievedData setErrorTransactionStatus(int errorCode)
        {
            // For example, 133 gives HasError true with the no-answer message.
            return SetSatus(null, errorCode.ToString());
        }

        public RecievedData ParsAckResponse(byte[] packet)
        {
            // Only the first record's status is kept, so a packet that fails validation ends as
            // code 132.
            return SetSatus(packet, parseFinancialResponse(packet).TransactionStatus);
        }
    }
}
