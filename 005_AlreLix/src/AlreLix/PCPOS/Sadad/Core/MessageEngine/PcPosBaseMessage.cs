/*
 * Builds the byte frames the PC sends to the Sadad terminal. A message keeps its fields in a
 * dictionary sorted by field number, and each setter fills one field, most of them turning null
 * into empty text. Build turns the fields into the data part, wraps it in control bytes, length
 * and version, and ends it with an LRC and LF. TransactionMessage adds the fields of a payment
 * request, NonTransactionMessage those of function, report and search requests. PacketType and
 * Version should be set before Build, or their default 0 is written.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlreLix.PCPOS.Sadad.Core.MessageEngine
{
    internal static class PcPosConstants
    {
        /// <summary>
        /// The ASCII control codes STX, LF and SYN.
        /// </summary>
        internal enum ControlChar : byte { Stx = 0x02, Lf = 0x0A, Syn = 0x16 }
    }

    /// <summary>
    /// نوع بسته در قاب پیام
    /// </summary>
    internal enum PacketType : byte { Eot = 0x04, Enq = 0x05, Ack = 0x06, Nack = 0x15, Inm = (byte)'I', Request = (byte)'Q', Response = (byte)'R' }

    /// <summary>
    /// Written into the frame as three digits, so SadadV2 becomes "002".
    /// </summary>
    internal enum FrameVersion { Sadad = 1, SadadV2 = 2 }

    /// <summary>
    /// شماره فیلدهای داده درخواست
    /// </summary>
    internal enum MessageField
    {
        MessageType = 1, ProcessingCode = 2, FunctionCode = 3, SerialNo = 4, DllVersion = 5, Amount = 6, SaleId = 7, FixedDuty = 8,
        OrderId = 9, MultiAccount = 10, CardInfo = 11, BillInfo = 12, Advertisement = 13, ReportCount = 14, ReportType = 15,
        SearchOrderId = 16, SearchRrn = 17
    }

    /// <summary>
    /// قاب پیام (FramePduLen): STX، طول داده (3 رقم)، نسخه (3 رقم)، SYN، نوع بسته، داده، LRC و LF.
    /// LRC یای انحصاری بایت های طول تا پایان داده است. داده: فیلدهای مقداردهی شده به ترتیب شماره، هر یک شماره دو رقمی و TLV
    /// </summary>
    internal abstract class PcPosBaseMessage
    {
        public PacketType PacketType { get; private set; }

        public FrameVersion Version { get; private set; }

        /// <summary>
        /// Sorted by field number, so Build writes the fields in ascending order; setting a field
        /// twice keeps the last value.
        /// </summary>
        public SortedDictionary<MessageField, string> Fields { get; } = new SortedDictionary<MessageField, string>();

        public void SetPacketType(PacketType packetType) => PacketType = packetType;

        public void SetVersion(FrameVersion version) => Version = version;

        public void SetSerialNo(string serialNo) => Fields[MessageField.SerialNo] = serialNo ?? "";

        /// <summary>
        /// Drops any fraction without rounding and ignores the culture: 1234.99 gives "1234", and
        /// -5.5 gives "-5".
        /// </summary>
        public void SetAmount(decimal amount) => Fields[MessageField.Amount] = decimal.Truncate(amount).ToString(CultureInfo.InvariantCulture);

        public byte[] Build()
        {
            // Each field is its two-digit number followed by its TLV form, so the amount field
            // starts with "06". The data is counted in UTF-8 bytes, so text outside ASCII takes
            // more bytes than characters.
            var pdu = Encoding.UTF8.GetBytes(string.Concat(Fields.Select(f => ((int)f.Key).ToString("D2") + new TLV(f.Value).Data)));
            var frame = new List<byte> { (byte)PcPosConstants.ControlChar.Stx };
            // Data length and version take three digits each; data over 999 bytes gives a
            // four-digit length and shifts every later byte.
            frame.AddRange(Encoding.ASCII.GetBytes(pdu.Length.ToString("D3") + ((int)Version).ToString("D3")));
            frame.Add((byte)PcPosConstants.ControlChar.Syn);
            frame.Add((byte)PacketType);
            frame.AddRange(pdu);
            // Computed while the list still ends with the data, so neither the LRC nor LF is part
            // of it.
            frame.Add(Lrc(frame, FramePduLen.Header, frame.Count));
            frame.Add((byte)PcPosConstants.ControlChar.Lf);
            return frame.ToArray();
        }

        /// <summary>
        /// XOR of frame[from] through frame[to-1], and 0 for an empty range; for example, bytes
        /// 0x30 and 0x31 give 0x01.
        /// </summary>
        internal static byte Lrc(IList<byte> frame, int from, int to)
        {
            byte lrc = 0;
            for (var i = from; i < to; i++)
            {
                lrc ^= frame[i];
            }

            return lrc;
        }
    }

    // 0200
    internal class TransactionMessage : PcPosBaseMessage
    {
        public void SetMessageType(string messageType) => Fields[MessageField.MessageType] = messageType;

        public void SetProcessingCode(string processingCode) => Fields[MessageField.ProcessingCode] = processingCode;

        public void SetDllVersion(string dllVersion) => Fields[MessageField.DllVersion] = dllVersion ?? "";

        public void SetSaleId(string saleId) => Fields[MessageField.SaleId] = saleId ?? "";

        /// <summary>
        /// A null provider sends an empty sale id.
        /// </summary>
        public void SetSaleId(SaleIdProvider multiSaleId) => Fields[MessageField.SaleId] = multiSaleId?.ToString() ?? "";

        /// <summary>
        /// Zero-padded to widths 3, 4 and 3: provider 5, service 12 and count 1 give "0050012001".
        /// </summary>
        public void SetFixedDuty(int providerId, int serviceCode, int count) => Fields[MessageField.FixedDuty] = $"{providerId:D3}{serviceCode:D4}{count:D3}";

        public void SetOrderId(string orderId) => Fields[MessageField.OrderId] = orderId ?? "";

        public void SetMultiAccount(string multiAccountInfo) => Fields[MessageField.MultiAccount] = multiAccountInfo ?? "";

        public void SetCardInfo(string cardInfo) => Fields[MessageField.CardInfo] = cardInfo ?? "";

        public void SetBillInfo(string billInfo) => Fields[MessageField.BillInfo] = billInfo ?? "";

        public void SetAdvertisement(string advertisementText) => Fields[MessageField.Advertisement] = advertisementText ?? "";
    }

    /// <summary>
    /// پیام های غیر مالی با کد عملیات (FunctionCodeV1)
    /// </summary>
    internal class NonTransactionMessage : PcPosBaseMessage
    {
        public void SetFunctionCode(string functionCode) => Fields[MessageField.FunctionCode] = functionCode;

        public void SetReportData(ReportParam reportParam)
        {
            Fields[MessageField.ReportCount] = reportParam.Count.ToString();
            // The report type is sent as the number of its enum value.
            Fields[MessageField.ReportType] = ((int)reportParam.ReportTransactionType).ToString();
        }

        public void SetSearchParam(Dictionary<SearchParam, TLV> searchData)
        {
            foreach (var item in searchData)
            {
                // Rrn goes to SearchRrn and every other key to SearchOrderId, so several non-Rrn
                // keys overwrite one another. RawData is sent, not the TLV form.
                Fields[item.Key == SearchParam.Rrn ? MessageField.SearchRrn : MessageField.SearchOrderId] = item.Value.RawData ?? "";
            }
        }
    }
}
