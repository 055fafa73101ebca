/*
 * Base exception that carries a SadadErrorCodes value, exposed read-only as ResponseCode, along
 * with the usual message and inner exception. The serialization constructor takes the code as an
 * extra argument rather than reading it from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;
namespace AlreLix.PCPOS.Sadad.Core
{
    public class BaseExceptions : Exception
    {
        private SadadErrorCodes _responseCode;
        public SadadErrorCodes ResponseCode { get { return _responseCode; } }

        /// <summary>
        /// Without an explicit code, ResponseCode defaults to ApproveSadad.
        /// </summary>
        public BaseExceptions()
        {
            this._responseCode = SadadErrorCodes.ApproveSadad;
        }
        public BaseExceptions(SadadErrorCodes responseCode)
        {
            this._responseCode = responseCode;
        }
        public BaseExceptions(string message, SadadErrorCodes responseCode) : base(message)
        {
            this._responseCode = responseCode;
        }
        public BaseExceptions(string message, SadadErrorCodes responseCode, Exception innerException) : base(message, innerException)
        {
            this._responseCode = responseCode;
        }
        protected BaseExceptions(SerializationInfo info, SadadErrorCodes responseCode, StreamingContext context) : base(info, context)
        {
            this._responseCode = responseCode;
        }
    }
}
