// Stand-in for the scanner part of Microsoft POS for .NET (Scanner, DataEventArgs, DataEventHandler), with one simulated
// scanner service object, "ScannerSimulator", that PosExplorer finds like any other. Scans are handed in with
// ScannerSimulator.Current.SimulateScan and reach the application through DataEvent, as a real scanner's would.
using System;

namespace Microsoft.PointOfService
{
    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(int status)
        {
            Status = status;
        }

        public int Status { get; }
    }

    public delegate void DataEventHandler(object sender, DataEventArgs e);

    public abstract class Scanner : PosCommon
    {
        public abstract event DataEventHandler DataEvent;

        public abstract bool DataEventEnabled { get; set; }

        public abstract byte[] ScanData { get; }
    }

    [ServiceObject("Scanner", "ScannerSimulator", "Simulated barcode scanner", 1, 14)]
    public class ScannerSimulator : Scanner
    {
        public ScannerSimulator()
        {
            Current = this;
        }

        /// <summary>The scanner PosExplorer created last.</summary>
        public static ScannerSimulator Current { get; private set; }

        public override event DataEventHandler DataEvent;

        /// <summary>
        /// Handlers of DirectIOEvent and ErrorEvent are dropped, so neither is ever raised.
        /// </summary>
        public override event DirectIOEventHandler DirectIOEvent { add { } remove { } }

        public override event DeviceErrorEventHandler ErrorEvent { add { } remove { } }

        public override bool DataEventEnabled { get; set; }

        public override byte[] ScanData => scanData;

        public override string CheckHealthText => "OK";

        private byte[] scanData;

        /// <summary>
        /// Ignores the level and always returns "OK" without a test.
        /// </summary>
        public override string CheckHealth(HealthCheckLevel level) => CheckHealthText;

        public override DirectIOData DirectIO(int command, int data, object obj) => new DirectIOData(data, obj);

        /// <summary>Delivers a scan as the device would: only when claimed, enabled and data events are on.</summary>
        public bool SimulateScan(byte[] data)
        {
            if (!Claimed || !DeviceEnabled || !DataEventEnabled)
            {
                return false;
            }

            scanData = data;
            DataEventEnabled = false;
            DataEvent?.Invoke(this, new DataEventArgs(0));
            return true;
        }
    }
}
