// Stand-in for the scanner part of Microsoft POS for .NET (PosExplorer, DeviceInfo, Scanner, ControlState, DataEventArgs).
// No service objects are installed here: PosExplorer knows one simulated scanner, "ScannerSimulator" (Scanner.Simulator),
// whose scans are handed in with Scanner.Simulator.SimulateScan and reach the application through DataEvent, as a real
// scanner's would.
using System;
using System.Collections.Generic;

namespace Microsoft.PointOfService
{
    public enum ControlState
    {
        Closed,
        Idle,
        Busy,
        Error
    }

    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(int status)
        {
            Status = status;
        }

        public int Status { get; }
    }

    public delegate void DataEventHandler(object sender, DataEventArgs e);

    public class DeviceInfo
    {
        public DeviceInfo(string type, string serviceObjectName)
        {
            Type = type;
            ServiceObjectName = serviceObjectName;
        }

        public string Type { get; }

        public string ServiceObjectName { get; }
    }

    public class PosExplorer
    {
        private static readonly DeviceInfo SimulatedScanner = new DeviceInfo("Scanner", "ScannerSimulator");

        public IList<DeviceInfo> GetDevices(string type)
        {
            return string.Equals(type, SimulatedScanner.Type, StringComparison.OrdinalIgnoreCase)
                ? new List<DeviceInfo> { SimulatedScanner }
                : new List<DeviceInfo>();
        }

        public object CreateInstance(DeviceInfo device)
        {
            if (device == null || device.Type != "Scanner")
            {
                throw new ArgumentException("Unknown device.", nameof(device));
            }

            return Scanner.Simulator;
        }
    }

    public class Scanner
    {
        /// <summary>The one simulated device that PosExplorer hands out.</summary>
        public static Scanner Simulator { get; } = new Scanner();

        public event DataEventHandler DataEvent;

        public ControlState State { get; private set; } = ControlState.Closed;

        public bool Claimed { get; private set; }

        public bool DeviceEnabled { get; set; }

        public bool DataEventEnabled { get; set; }

        public byte[] ScanData { get; private set; }

        public void Open() => State = ControlState.Idle;

        public void Claim(int timeout) => Claimed = State != ControlState.Closed;

        public void Release() => Claimed = false;

        public void Close()
        {
            Claimed = false;
            State = ControlState.Closed;
        }

        /// <summary>Delivers a scan as the device would: only when claimed, enabled and data events are on.</summary>
        public bool SimulateScan(byte[] data)
        {
            if (!Claimed || !DeviceEnabled || !DataEventEnabled)
            {
                return false;
            }

            ScanData = data;
            DataEventEnabled = false;
            DataEvent?.Invoke(this, new DataEventArgs(0));
            return true;
        }
    }
}
