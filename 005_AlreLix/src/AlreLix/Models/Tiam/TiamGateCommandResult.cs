/*
 * Reports whether a gate command was sent to a named device.
 */
namespace AlreLix.Models.Tiam
{
    public class TiamGateCommandResult
    {
        public string DeviceName { get; set; }
        public bool CommandSent { get; set; }
        public string DeviceCode { get; set; } = string.Empty;
    }
}
