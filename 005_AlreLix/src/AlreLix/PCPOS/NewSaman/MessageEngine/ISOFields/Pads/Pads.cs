/*
 * Padding strategies that widen a field value to maxLength: unchanged, zeros on the left, or
 * spaces on the right, each used through its shared static instance.
 */
namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Pads
{
    public interface Padder
    {
        string pad(string data, int maxLength);
    }

    public class NullPadder : Padder
    {
        public static readonly NullPadder INSTANCE = new NullPadder();

        public string pad(string data, int maxLength) => data;
    }

    public class LeftPadder : Padder
    {
        public static readonly LeftPadder ZERO_PADDER = new LeftPadder { padChar = '0' };

        private char padChar;

        /// <summary>
        /// PadLeft never truncates, so "12345" with maxLength 3 stays "12345", while "7" with
        /// maxLength 3 becomes "007".
        /// </summary>
        public string pad(string data, int maxLength) => data.PadLeft(maxLength, padChar);
    }

    public class RightPadder : Padder
    {
        public static readonly RightPadder SPACE_PADDER = new RightPadder { padChar = ' ' };

        private char padChar;

        public string pad(string data, int maxLength) => data.PadRight(maxLength, padChar);
    }
}
