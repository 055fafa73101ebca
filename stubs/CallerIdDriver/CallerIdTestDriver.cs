// Stand-in for a caller-ID device driver DLL (any vendor's), in the shape AlreLix's CallerIdReflectionBridge loads:
// a processor with GetProcessors(), devices with DeviceProcessorKey, GetName(lcid), StartMonitoring, StopMonitoring
// and Lines whose StatusChanged / NumberChanged events carry (line, previous value). There is no telephone line here:
// CallerIdTestDevice.Ring(line, number) stands for a call arriving on a device being monitored.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallerIdTestDriver
{
    public class CallerIdLine
    {
        public event Action<CallerIdLine, string> StatusChanged;

        public event Action<CallerIdLine, string> NumberChanged;

        public int LineNumber { get; internal set; }

        public string Number { get; private set; } = string.Empty;

        public string Status { get; private set; } = "Idle";

        internal void Ring(string number)
        {
            var previousStatus = Status;
            Status = "Ringing";
            StatusChanged?.Invoke(this, previousStatus);
            var previousNumber = Number;
            Number = number;
            NumberChanged?.Invoke(this, previousNumber);
        }
    }

    public class CallerIdTestDevice
    {
        private static readonly List<CallerIdTestDevice> Monitoring = new List<CallerIdTestDevice>();

        public string DeviceProcessorKey => "TestDriver";

        public List<CallerIdLine> Lines { get; } = Enumerable.Range(1, 2).Select(n => new CallerIdLine { LineNumber = n }).ToList();

        public string GetName(int lcid) => lcid == 1065 ? "درایور آزمایشی" : "Test driver";

        public void StartMonitoring(string port, string baudRate)
        {
            lock (Monitoring) Monitoring.Add(this);
        }

        public void StopMonitoring()
        {
            lock (Monitoring) Monitoring.Remove(this);
        }

        /// <summary>A call with the given number arrives on the line of every device being monitored.</summary>
        public static void Ring(int lineNumber, string number)
        {
            CallerIdTestDevice[] devices;
            lock (Monitoring) devices = Monitoring.ToArray();
            foreach (var device in devices)
            {
                device.Lines.FirstOrDefault(l => l.LineNumber == lineNumber)?.Ring(number);
            }
        }
    }

    public class CallerIdProcessor
    {
        public IEnumerable<CallerIdTestDevice> GetProcessors() => new[] { new CallerIdTestDevice() };
    }
}
