/*
 * Packs and unpacks BCD digit strings, computes an XOR checksum over a byte array, masks card
 * numbers, and turns bytes into hex text or a SHA-1 hex digest. BCD holds two digits per byte,
 * high nibble first. With padLeft and an odd digit count, the first high nibble is skipped so the
 * digits end right-aligned. Every StringToBCD overload ends in the four-argument form, which ORs
 * nibbles into the target, so target bytes must start at zero.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Net.Security;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure
{
    internal static class Utility
    {
        internal static string BCDToString(byte[] b, int offset, int len, bool padLeft)
        {
            var sb = new StringBuilder(len);
            // For an odd len with padLeft, positions start at 1, skipping the first high nibble.
            // Example: len 3 over bytes 0x01 0x23 reads positions 1..3, giving "123".
            var startByte = ((len & 1) == 1) & padLeft ? 1 : 0;
            for (var i = startByte; i < len + startByte; ++i)
            {
                var shift = ((i & 1) == 1) ? 0 : 4;

                // i >> 1 selects the byte, and even positions take the high nibble; the nibble is
                // added to '0', so values above 9 map to the characters that follow '9'.
                var ch = (char)(((b[offset + (i >> 1)] >> (shift & 0x1F)) & 0xF) + '0');
                if (ch == 'd')
                    ch = '=';
                sb.Append(char.ToUpper(ch));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Decodes nibbles exactly as BCDToString, but without the '=' substitution.
        /// </summary>
        internal static string BCDToString2(byte[] b, int offset, int len, bool padLeft)
        {
            var sb = new StringBuilder(len);
            var startByte = ((len & 1) == 1) & padLeft ? 1 : 0;
            for (var i = startByte; i < len + startByte; ++i)
            {
                var shift = ((i & 1) == 1) ? 0 : 4;

                var ch = (char)(((b[offset + (i >> 1)] >> (shift & 0x1F)) & 0xF) + '0');
                sb.Append(char.ToUpper(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Accepts only '0'-'9' and uppercase 'A'-'F' ('C' gives 12); lowercase or any other byte
        /// throws.
        /// </summary>
        internal static byte GetDigit(byte b)
        {
            if (b >= '0' && b <= '9')
                return (byte)(b - '0');

            if (b >= 'A' && b <= 'F')
                return (byte)(10 + b - 'A');

            throw new Exception("Invalid Hex String");
        }

        /// <summary>
        /// XORs every byte in order, and empty input returns 0. Example: 0x02, 0x31, 0x03 gives
        /// 0x33, then 0x30.
        /// </summary>
        internal static byte GetLRC(byte[] input)
        {
            byte LRC = 0x00;
            int temp = 0;
            int lenMsg = input.Length;

            while (lenMsg-- > 0)
            {
                LRC ^= input[temp++];
            }

            return LRC;
        }

        /// <summary>
        /// Keeps the first six and last four digits around "-**-". For 19 digits ending "000",
        /// positions 12-15 are shown instead of the zeros. Other lengths come back unchanged.
        /// </summary>
        internal static string GetMasked(string pan)
        {
            if (pan.Length == 16)
            {
                return pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 4, 4);
            }
            else if (pan.Length == 19)
            {
                if (pan.Substring(16, 3) == "000")
                {
                    return pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 7, 4);
                }
                else
                {
                    return pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 4, 4);
                }
            }
            else
                return pan;

        }

        /// <summary>
        /// Writes two lowercase characters per byte, high nibble first, so 0xAB becomes "ab".
        /// </summary>
        internal static string hexString(byte[] b)
        {
            StringBuilder d = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++)
            {
                // look up high nibble char
                char c = (char)(((b[i] >> 4) & 0xf) + '0');

                // shift c to produce alphabetic hex digits
                c = (char)((c > '9') ? c + ('A' - '9' - 1) : c);

                // append high nibble
                d.Append(char.ToLower(c));

                // look up low nibble char
                c = (char)((b[i] & 0xf) + '0');

                // shift c to produce alphabetic hex digits
                c = (char)((c > '9') ? c + ('A' - '9' - 1) : c);

                // append low nibble
                d.Append(char.ToLower(c));
            }
            return d.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of input and returns 40 uppercase hex characters.
        /// </summary>
        internal static string SepHash(string input)
        {
            byte[] data;
            string result;
            using (System.Security.Cryptography.SHA1Managed sha = new System.Security.Cryptography.SHA1Managed())
            {
                data = sha.ComputeHash(Encoding.UTF8.GetBytes(input));

                StringBuilder sBuilder = new StringBuilder(data.Length * 2);

                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("X2"));
                }

                result = sBuilder.ToString();
            }

            return result;
        }

        internal static byte[] StringToBCD(string s, bool padLeft)
        {
            // Allocates one byte per two digits, rounded up, so five digits need three bytes.
            var d = new byte[(s.Length + 1) >> 1];
            return StringToBCD(s, padLeft, d, 0);
        }

        internal static byte[] StringToBCD(string s, bool padLeft, int outputLen)
        {
            var l = s.Length;
            // A requested length shorter than the packed digits is raised to fit them.
            if (outputLen < (l + 1) >> 1)
            {
                outputLen = (l + 1) >> 1;
            }
            var t = new byte[(s.Length + 1) >> 1];
            var d = new byte[outputLen];

            t = StringToBCD(s, padLeft, t, 0);

            // Copies right-aligned, leaving leading bytes zero. Example: "123" with outputLen 4
            // fills d[2] and d[3].
            Array.Copy(t, 0, d, outputLen - t.Length, t.Length);

            return d;
        }

        internal static byte[] StringToBCD(string s, bool padLeft, byte[] d, int offset)
        {
            var l = s.Length;
            var startByte = ((l & 1) == 1) & padLeft ? 1 : 0;
            for (var i = startByte; i < l + startByte; ++i)
            {
                // Shifts even positions into the high nibble and ORs them in. "123" gives 0x12
                // 0x30 without padLeft and 0x01 0x23 with it.
                d[offset + (i >> 1)] |= (byte)(GetDigit((byte)(s[i - startByte])) << ((((i & 1) == 1) ? 0 : 4) & 0x1F));
            }
            return d;
        }
        /// <summary>
        /// Yields the same bytes as StringToBCD, reading each target byte and ORing the shifted
        /// digit into it.
        /// </summary>
        internal static byte[] StringToBCD2(string s, bool padLeft, byte[] d, int offset)
        {
            var l = s.Length;
            var startByte = ((l & 1) == 1) & padLeft ? 1 : 0;
            for (var i = startByte; i < l + startByte; ++i)
            {
                var doffset = (offset + (i >> 1));
                var current = d[doffset];

                byte r = GetDigit((byte)(s[i - startByte]));
                byte p = ((i & 1) != 1) ? (byte)(r << 4) : r;

                d[doffset] = (byte)(current | p);
            }
            return d;
        }
    }
}
