/*
 * Exception type with no added members, created either empty or with a message.
 */
using System;

namespace AlreLix.PCPOS.AsanPardakht
{
    internal class CustomException : Exception
    {
        public CustomException()
        {
        }

        public CustomException(string Message) : base(Message)
        {
        }
    }
}
