/*
 * Collects SaleIdData rows and serializes them as a two-digit row count followed by each row's
 * text. The BCD form adds a leading FormatType number, and ToBcd passes that string to
 * Utility.ConvertToBinaryCodedDecimal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlreLix.PCPOS.Sadad.Core
{
    public class SaleIdProvider
    {
        internal FormatType FormatType { get; set; }
        /// <summary>
        /// Only this constructor sets Ascii; the list constructor leaves FormatType at its enum
        /// default.
        /// </summary>
        public SaleIdProvider()
        {
            FormatType = FormatType.Ascii;
        }

        public SaleIdProvider(List<SaleIdData> saleIds)
        {
            SaleIds = saleIds;
        }

        /// <summary>
        /// Treats a null list as zero rows, but ToString and ToBcdString call ForEach and still
        /// need a non-null list.
        /// </summary>
        internal int Count=>
         SaleIds == null ? 0 : SaleIds.Count;

        public List<SaleIdData> SaleIds { get; set; } = new List<SaleIdData>();

        public override string ToString()
        {
            var str = new StringBuilder();
            SaleIds.ForEach(s =>
            {
                str.Append(s.ToString());
            });
            // D2 pads to at least two digits, so 5 rows give "05" and 100 rows give "100".
            return $"{Count.ToString("D2")}{str}";
        }

        public string ToBcdString()
        {
            var str = new StringBuilder();
            SaleIds.ForEach(s =>
            {
                str.Append(s.ToBcdString());
            });
            return $"{(int)FormatType}{Count.ToString("D2")}{str}";
        }

        public byte[] ToBcd()
        {
            return Utility.ConvertToBinaryCodedDecimal(false,ToBcdString());
        }
    }
}
