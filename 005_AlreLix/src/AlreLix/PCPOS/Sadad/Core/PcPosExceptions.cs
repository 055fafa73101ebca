/*
 * Exceptions for rejected input and out-of-range values, each passing a SadadErrorCodes value and
 * an optional message to BaseExceptions; the three differ only in type, so callers can catch
 * minimum and maximum failures apart from other bad input.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    public class PcPosBadInputException : BaseExceptions
    {
        public PcPosBadInputException(SadadErrorCodes responseCode) : base(responseCode)
        {
        }

        public PcPosBadInputException(string message, SadadErrorCodes responseCode) : base(message, responseCode)
        {
        }
    }

    public class MaximumValueException : BaseExceptions
    {
        public MaximumValueException(string message, SadadErrorCodes responseCode) : base(message, responseCode)
        {
        }
    }

    public class MinimumValueException : BaseExceptions
    {
        public MinimumValueException(string message, SadadErrorCodes responseCode) : base(message, responseCode)
        {
        }
    }
}
