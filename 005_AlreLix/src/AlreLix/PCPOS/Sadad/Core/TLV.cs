/*
 * Holds a raw string and renders it as a length-prefixed field, the length written with
 * LengthFormat (four digits unless another format is given). Length and the rendered forms fall
 * back to 0 and an empty string when RawData is null.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    internal class TLV
    {
        public string RawData { get; private set; }
        public int Length
        {
            get
            {
                if (RawData != null)
                {
                    return RawData.Length;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// For "ABC" with D2 this gives "03ABC", and with D4 "0003ABC". The format pads to a
        /// minimum, so 100 characters under D2 give a three-digit prefix.
        /// </summary>
        public string Data
        {
            get
            {
                if (RawData != null)
                {
                    return $"{Length.ToString(LengthFormat)}{RawData}";
                }
                else
                {
                    return "";
                }
            }
        }
        public string LengthFormat { get; private set; } = "D4";

        public TLV(string rawData,string lengthFormat= "D4")
        {
            RawData = rawData;
            LengthFormat = lengthFormat;
        }


        public override string ToString()
        {
            if (RawData != null)
            {
                return $"{Length.ToString(LengthFormat)}{RawData}";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Gives the same text as ToString for non-null data, but reads RawData.Length directly, so
        /// a null RawData throws here.
        /// </summary>
        public string ToBcdString()
        {
            var isOdd = false;
            var length = RawData.Length + (isOdd ? 1 : 0);
            return $"{length.ToString(LengthFormat)}{RawData }";
        }

       
    }
}
