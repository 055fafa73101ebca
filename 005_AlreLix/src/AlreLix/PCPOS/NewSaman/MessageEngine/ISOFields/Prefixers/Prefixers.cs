/*
 * Length prefixes for variable-length fields: each prefixer writes a field's length before its
 * data, reads it back at an offset, and reports how many bytes the prefix takes. The BCD prefixer
 * writes 2 or 3 decimal digits, the binary one a single byte, and the null prefixer nothing,
 * returning -1 so fixed-length fields can be told apart.
 */
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Prefixers
{
    public interface Prefixer
    {
        byte[] encodeLength(int length);

        /// <returns>the length written at offset, or -1 for fields of fixed length</returns>
        int decodeLength(byte[] b, int offset);

        int getPackedLength();
    }

    /// <summary>Length as 2 (LL) or 3 (LLL) BCD digits.</summary>
    public class BcdPrefixer : Prefixer
    {
        public static readonly BcdPrefixer LL = new BcdPrefixer { digits = 2 };
        public static readonly BcdPrefixer LLL = new BcdPrefixer { digits = 3 };

        private int digits;

        public byte[] encodeLength(int length) => Utility.StringToBCD(length.ToString().PadLeft(digits, '0'), true);

        public int decodeLength(byte[] b, int offset) => int.Parse(Utility.BCDToString(b, offset, digits, true));

        /// <summary>
        /// Two digits fit in each byte, rounded up: LL takes (2+1)/2 = 1 byte and LLL takes (3+1)/2
        /// = 2 bytes.
        /// </summary>
        public int getPackedLength() => (digits + 1) / 2;
    }

    /// <summary>Length as one binary byte.</summary>
    public class BinaryPrefixer : Prefixer
    {
        public static readonly BinaryPrefixer B = new BinaryPrefixer();

        /// <summary>
        /// Only lengths 0 to 255 fit; the cast keeps the low byte of the value.
        /// </summary>
        public byte[] encodeLength(int length) => new[] { (byte)length };

        public int decodeLength(byte[] b, int offset) => b[offset];

        public int getPackedLength() => 1;
    }

    public class NullPrefixer : Prefixer
    {
        public static readonly NullPrefixer INSTANCE = new NullPrefixer();

        public byte[] encodeLength(int length) => new byte[0];

        public int decodeLength(byte[] b, int offset) => -1;

        public int getPackedLength() => 0;
    }
}
