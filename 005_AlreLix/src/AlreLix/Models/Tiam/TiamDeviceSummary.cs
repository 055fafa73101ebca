/*
 * Summarizes one device: its name, network endpoint, traffic and new traffic counts, current and
 * maximum user counts, gate flag, and serial and model strings that start empty.
 */
namespace AlreLix.Models.Tiam
{
    public class TiamDeviceSummary
    {
        public string DeviceName { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public int TrafficCount { get; set; }
        public int NewTrafficCount { get; set; }
        public int UserCount { get; set; }
        public int MaxUserCount { get; set; }
        public bool HasGate { get; set; }
        public string DeviceSerial { get; set; } = string.Empty;
        public string DeviceModel { get; set; } = string.Empty;
    }
}
