/*
 * Turns PcPosMsg objects into bytes and back, and reads a received message into a PosResult. pack
 * writes the header, the MTI and a bitmap of the fields the message holds, then writes each field
 * through its packager from a static table. unpack reads the MTI, walks the bitmap and lets each
 * field's packager report how many bytes it used. The MAC check repacks the message without field
 * 64 through mac_pack, so the message needs this packager set, as unpack does.
 */
using System;
using System.IO;
using System.Linq;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.MessageEngine
{
    /// <summary>
    /// ISO-8583 as the SSP1126 terminal speaks it: header, MTI (4 BCD digits), 8-byte bitmap, then the fields in order;
    /// numbers in BCD, texts in ASCII with a BCD length, field 64 the 8-byte MAC.
    /// </summary>
    public class HypercomPackager
    {
        private static readonly IFB_NUMERIC Mti = new IFB_NUMERIC(4, "MESSAGE TYPE INDICATOR", true);

        /// <summary>
        /// Indexed by field number, and a null slot is a field this class cannot handle. Field 64
        /// never comes from here, because the MAC is copied raw.
        /// </summary>
        private static readonly ISOStringFieldPackager[] Fields = CreateFields();

        private static ISOStringFieldPackager[] CreateFields()
        {
            var f = new ISOStringFieldPackager[64];
            f[2] = new IFB_LLNUM(19, "PRIMARY ACCOUNT NUMBER", false);
            f[3] = new IFB_NUMERIC(6, "PROCESSING CODE", true);
            f[4] = new IFB_NUMERIC(12, "AMOUNT, TRANSACTION", true);
            f[11] = new IFB_NUMERIC(6, "SYSTEM TRACE AUDIT NUMBER", true);
            f[12] = new IFB_NUMERIC(6, "TIME, LOCAL TRANSACTION", true);
            f[13] = new IFB_NUMERIC(4, "DATE, LOCAL TRANSACTION", true);
            f[24] = new IFB_NUMERIC(3, "NETWORK INTERNATIONAL IDENTIFIER", true);
            f[25] = new IFB_NUMERIC(2, "POS CONDITION CODE", true);
            f[37] = new IF_CHAR(12, "RETRIEVAL REFERENCE NUMBER");
            f[39] = new IF_CHAR(2, "RESPONSE CODE");
            f[41] = new IF_CHAR(8, "CARD ACCEPTOR TERMINAL IDENTIFICATION");
            f[46] = new IFB_LLCHAR(99, "TRANSACTION STEP");
            f[49] = new IF_CHAR(3, "CURRENCY CODE, TRANSACTION");
            // These fields all share one packager type: text with a three-digit length, up to 999
            // characters.
            foreach (int i in new[] { 47, 48, 55, 56, 57, 58, 59, 60, 61, 62, 63 })
                f[i] = new IFB_LLLCHAR(999, "ADDITIONAL DATA " + i);
            return f;
        }

        public byte[] pack(PcPosMsg msg, bool withMac)
        {
            var output = new MemoryStream();
            output.Write(msg.header);
            output.Write(Mti.pack(msg.getMTI()));
            // The keys are sorted, so fields go out in ascending number, as the bitmap requires.
            // mac_pack leaves out 64.
            var fields = msg.fields.Keys.Where(i => withMac || i != 64).ToList();
            var bitmap = new byte[8];
            // Field i sets bit (i-1)%8, counted from the left, in byte (i-1)/8. Field 3 gives byte
            // 0 mask 0x20, and field 64 gives byte 7 mask 0x01.
            foreach (int i in fields)
                bitmap[(i - 1) / 8] |= (byte)(0x80 >> ((i - 1) % 8));
            output.Write(bitmap);
            foreach (int i in fields)
            {
                // Only the first eight MAC bytes are written; a shorter byte array makes Write
                // throw. Field 1 is refused here even though its bit was set.
                if (i == 64)
                    output.Write(msg.getBytes(64), 0, 8);
                else if (i < 2 || i > 64 || Fields[i] == null)
                    throw new ArgumentException($"Field {i} is not defined in HypercomPackager");
                else
                    output.Write(Fields[i].pack(msg.getString(i)));
            }
            return output.ToArray();
        }

        public PcPosMsg unpack(byte[] b)
        {
            // The MTI is read from byte 0, so the bytes passed in must not start with the header
            // that pack writes. offset comes back just past the MTI.
            var msg = new PcPosMsg(Mti.unpack(b, 0, out int offset));
            msg.setPackager(this);
            // bitmap keeps the start of the eight bitmap bytes, and offset moves past them to the
            // first field.
            int bitmap = offset;
            offset += 8;
            // Starts at 2, so bit 1 is never read as a field.
            for (int i = 2; i <= 64; i++)
            {
                if ((b[bitmap + (i - 1) / 8] & (0x80 >> ((i - 1) % 8))) == 0)
                    continue;
                if (i == 64)
                {
                    // The range copies the eight MAC bytes into a new array.
                    msg.set(new ISOBinaryField(64, b[offset..(offset + 8)]));
                    offset += 8;
                }
                else
                {
                    // An unknown field stops the parse, because without its length the later
                    // fields cannot be found.
                    if (Fields[i] == null)
                        throw new FormatException($"Field {i} is not defined in HypercomPackager");
                    // offset moves by the bytes the field used, which for a prefixed field
                    // includes its length prefix.
                    msg.set(new ISOField(i, Fields[i].unpack(b, offset, out int consumed)));
                    offset += consumed;
                }
            }
            return msg;
        }

        /// <summary>
        /// The result of a message once its MAC is checked (a missing or wrong MAC gives "20", invalid response).
        /// Messages the PC makes itself (timeout, cancel, NAK, invalid data) carry no field 39: their processing code gives the result.
        /// </summary>
        public PosResult ConvertValidatedPosResult(PcPosMsg posMsg, ResponseLanguage language)
        {
            var result = new PosResult();
            // mac is null when posMsg is null, when field 64 is missing, or when field 64 does not
            // hold bytes.
            byte[] mac = posMsg?.getBytes(64);
            // The MAC is recomputed under the shared key over the message packed without field 64,
            // and compared byte by byte. If there is no field 39, field 3 of a message the PC made
            // itself names the event, and any other processing code also counts as "20".
            if (mac == null || !mac.SequenceEqual(ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack())))
                result.ResponseCode = "20";
            else if (posMsg.hasField(39))
                result.ResponseCode = posMsg.getString(39);
            else
                result.ResponseCode = posMsg.getString(3) == Common.SSPTimeout ? Common.SSPTimeOutRes
                    : posMsg.getString(3) == Common.SSPCancle ? Common.SSPCancleRes
                    : posMsg.getString(3) == Common.SSPNack ? "03"
                    : posMsg.getString(3) == Common.SSPInvalid ? Common.SSPInvalidRes : "20";
            // A description is looked up for every outcome, "20" included.
            result.ResponseDescription = Common.GetResponseMessage(language, result.ResponseCode);
            // When the check fails, nothing else is copied, so the result holds only the code and
            // its description.
            if (result.ResponseCode == "20")
                return result;

            // getString gives null for a missing field, so these properties may be null.
            result.AffectiveAmount = posMsg.getString(4);
            result.TraceNumber = posMsg.getString(11);
            result.RRN = posMsg.getString(37);
            result.TerminalId = posMsg.getString(41);
            // Date (field 13), a space, then time (field 12), only when both fields are present.
            if (posMsg.hasField(12) && posMsg.hasField(13))
                result.TxnDate = posMsg.getString(13) + " " + posMsg.getString(12);
            // The full card number does not go into the result; only its masked form and its hash
            // do.
            string pan = posMsg.getString(2);
            if (!string.IsNullOrEmpty(pan))
            {
                result.CardNumberMask = Utility.GetMasked(pan);
                result.CardNumberHash_Sha1 = Utility.SepHash(pan);
            }
            return result;
        }
    }
}
