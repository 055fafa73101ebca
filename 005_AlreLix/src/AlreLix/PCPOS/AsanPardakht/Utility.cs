/*
 * Converts between hexadecimal text, byte arrays and strings. HexToBin reverses BinToHex and
 * ByteArrayToString for even-length hex, and those two differ only in letter case.
 */
using System;
using System.Text;

namespace AlreLix.PCPOS.AsanPardakht
{
    class Utility
    {
        /// <summary>
        /// Reads two hex digits per byte, high nibble first, in either case: "1aF0" gives {0x1A,
        /// 0xF0}. Empty input or any non-hex character returns null.
        /// </summary>
        public static byte[] HexToBin(string inputStr)
        {
            byte[] output = new byte[inputStr.Length / 2];
            int outLen = 0;
            int inLen = 0;
            if (inputStr.Length == 0)
            {
                return (null);
            }
            while (inLen < inputStr.Length)
            {
                byte c = 0;
                if ((inputStr[inLen] >= '0') && (inputStr[inLen] <= '9'))
                {
                    c = (byte)(inputStr[inLen] - 0x30);
                }
                else if ((inputStr[inLen] >= 'A') && (inputStr[inLen] <= 'F'))
                {
                    c = (byte)(inputStr[inLen] - 'A' + 10);
                }
                else if ((inputStr[inLen] >= 'a') && (inputStr[inLen] <= 'f'))
                {
                    c = (byte)(inputStr[inLen] - 'a' + 10);
                }
                else
                {
                    /* invalid bin string */
                    return (null);
                }

                // An even position writes the high nibble and overwrites the byte; an odd position
                // adds the low nibble.
                if ((outLen & 0x01) != 0)
                {
                    output[outLen >> 1] += c;
                }
                else
                {
                    output[outLen >> 1] = (byte)(c << 4);
                }

                inLen++;
                outLen++;
            }

            /* return the size of binstr */
            outLen >>= 1;
            return output;
        }

        /// <summary>
        /// Produces uppercase text with two characters per byte: {0x1A, 0xF0} gives "1AF0", and an
        /// empty array gives "".
        /// </summary>
        public static string BinToHex(byte[] inputB)
        {
            int inputLen = inputB.Length;
            string hexDigits = "0123456789ABCDEF"; // 16 characters
            string outputstr = "";

            for (var i = 0; i < inputLen; i++)
            {
                outputstr += hexDigits[inputB[i] >> 4];
                outputstr += hexDigits[inputB[i] & 0x0F];
            }

            return outputstr;
        }

        /// <summary>
        /// Writes each char's code as lowercase hex with at least two digits: "AB" gives "4142",
        /// and characters above 0xFF produce more digits.
        /// </summary>
        public static string Ascii2Hex(string asciiString)
        {
            string hex = "";
            string ascii = asciiString;

            for (int i = 0; i < ascii.Length; i++)
            {
                int valu = (int)ascii[i];
                hex += string.Format("{0:x2}", Convert.ToUInt32(valu.ToString()));
            }
            return hex;
        }

        /// <summary>
        /// Decodes the bytes as UTF-16 little-endian.
        /// </summary>
        private string Hex2Str(string srIn)
        {
            return Encoding.Unicode.GetString(HexToBin(srIn));
        }

        /// <summary>
        /// Works like BinToHex but produces lowercase text, so {0x1A, 0xF0} gives "1af0".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }

            return hex.ToString();
        }
    }
}
