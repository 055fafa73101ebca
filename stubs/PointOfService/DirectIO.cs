// Stand-in for the POS for .NET SDK's DirectIO and error event types (Microsoft.PointOfService): the result of a
// device-specific command and the events a service object raises to the application.
using System;

namespace Microsoft.PointOfService
{
    public struct DirectIOData
    {
        public DirectIOData(int data, object obj)
        {
            Data = data;
            Object = obj;
        }

        public int Data { get; }
        public object Object { get; }
    }

    public class DirectIOEventArgs : EventArgs
    {
        public DirectIOEventArgs(int eventNumber, int data, object obj)
        {
            EventNumber = eventNumber;
            Data = data;
            Object = obj;
        }

        public int EventNumber { get; }
        public int Data { get; }
        public object Object { get; }
    }

    public delegate void DirectIOEventHandler(object sender, DirectIOEventArgs e);

    /// <summary>
    /// Only ErrorCode here; the SDK's also has ErrorCodeExtended, ErrorLocus, ErrorResponse.
    /// </summary>
    public class DeviceErrorEventArgs : EventArgs
    {
        public DeviceErrorEventArgs(ErrorCode errorCode)
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; }
    }

    public delegate void DeviceErrorEventHandler(object sender, DeviceErrorEventArgs e);
}
