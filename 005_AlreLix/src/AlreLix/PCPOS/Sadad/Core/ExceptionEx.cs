/*
 * Extension returning the numeric response code as text for bad-input, maximum-value or
 * minimum-value exceptions, and an empty string for any other exception.
 */
using System;
namespace AlreLix.PCPOS.Sadad.Core
{
    public static class ExceptionEx
    {
        public static string GetPcPosError(this Exception exception)
        {
            return (exception is PcPosBadInputException || exception is MaximumValueException || exception is MinimumValueException) ? ((int)(exception as BaseExceptions).ResponseCode).ToString() : string.Empty;
        }
    }
}
