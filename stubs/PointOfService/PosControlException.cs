// Stand-in for Microsoft.PointOfService.PosControlException (POS for .NET SDK): an error of a device with its UPOS code.
using System;

namespace Microsoft.PointOfService
{
    /// <summary>
    /// Lacks the SDK's ErrorCodeExtended.
    /// </summary>
    public class PosControlException : Exception
    {
        public PosControlException(string message, ErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; }
    }
}
