/*
 * A snapshot of the server: its running flag, port, connected device and registered user counts,
 * and a timestamp.
 */
using System;

namespace AlreLix.Models.Tiam
{
    public class TiamServerStatus
    {
        public bool IsRunning { get; set; }
        public int Port { get; set; }
        public int ConnectedDeviceCount { get; set; }
        public int RegisteredUserCount { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
