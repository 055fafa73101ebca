using System.Linq;
using System.Text;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Interpreters
{
    public interface Interpreter
    {
        byte[] interpret(string data);

        string uninterpret(byte[] rawData, int offset, int length);

        int getPackedLength(int nDataUnits);
    }

    /// <summary>One byte per character, in the given single-byte encoding.</summary>
    public class AsciiInterpreter : Interpreter
    {
        public static readonly AsciiInterpreter INSTANCE = new AsciiInterpreter(Encoding.ASCII);

        private readonly Encoding encoding;

        protected AsciiInterpreter(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public virtual byte[] interpret(string data) => encoding.GetBytes(data);

        public virtual string uninterpret(byte[] rawData, int offset, int length) => encoding.GetString(rawData, offset, length);

        /// <summary>
        /// One byte per character, so the packed length equals the character count.
        /// </summary>
        public int getPackedLength(int nDataUnits) => nDataUnits;
    }

    /// <summary>Characters taken as they are (ISO-8859-1).</summary>
    public class LiteralInterpreter : AsciiInterpreter
    {
        public static new readonly LiteralInterpreter INSTANCE = new LiteralInterpreter();

        private LiteralInterpreter() : base(Encoding.Latin1)
        {
        }
    }

    /// <summary>
    /// Iran System code page, as far as the fixed fields need it: the digits are 0x80-0x89 (as in NewMellat's
    /// ConvertUniToIransystem), other characters stay single bytes.
    /// </summary>
    public class IransystemInterpreter : AsciiInterpreter
    {
        public static new readonly IransystemInterpreter INSTANCE = new IransystemInterpreter();

        private IransystemInterpreter() : base(Encoding.Latin1)
        {
        }

        /// <summary>
        /// Only ASCII digits change, '0'..'9' becoming 0x80..0x89. For example, "12" packs to 0x81
        /// 0x82.
        /// </summary>
        public override byte[] interpret(string data) =>
            base.interpret(data).Select(b => b >= '0' && b <= '9' ? (byte)(b - '0' + 0x80) : b).ToArray();

        /// <summary>
        /// Slices first, so the digit mapping applies only to the field's bytes. Bytes 0x80..0x89
        /// map back to '0'..'9'; other bytes pass through as Latin-1.
        /// </summary>
        public override string uninterpret(byte[] rawData, int offset, int length) =>
            base.uninterpret(rawData.Skip(offset).Take(length).Select(b => b >= 0x80 && b <= 0x89 ? (byte)(b - 0x80 + '0') : b).ToArray(), 0, length);
    }

    /// <summary>Two digits a byte; an odd count is padded with 0 on the left or right, or with F on the right.</summary>
    public class BCDInterpreter : Interpreter
    {
        public static readonly BCDInterpreter LEFT_PADDED = new BCDInterpreter(true, false);
        public static readonly BCDInterpreter RIGHT_PADDED = new BCDInterpreter(false, false);
        public static readonly BCDInterpreter RIGHT_PADDED_F = new BCDInterpreter(false, true);

        private readonly bool leftPadded;
        private readonly bool fPadded;

        private BCDInterpreter(bool leftPadded, bool fPadded)
        {
            this.leftPadded = leftPadded;
            this.fPadded = fPadded;
        }

        /// <summary>
        /// With F padding an odd count gets a trailing F before packing. For example, "123" becomes
        /// "123F", which packs to 0x12 0x3F. Even counts are packed as given.
        /// </summary>
        public byte[] interpret(string data) =>
            Utility.StringToBCD(fPadded && data.Length % 2 == 1 ? data + "F" : data, leftPadded);

        public string uninterpret(byte[] rawData, int offset, int length) =>
            Utility.BCDToString(rawData, offset, length, leftPadded);

        /// <summary>
        /// Rounds up. For example, 5 digits take 3 bytes.
        /// </summary>
        public int getPackedLength(int nDataUnits) => (nDataUnits + 1) / 2;
    }
}
