/*
 * Describes one access control device: its id, name, IP and port, string codes for its operation,
 * type and device, a gate flag, and two unit strings that start empty rather than null.
 */
namespace AlreLix.Models.Paliz
{
    public class AccessControlDevice
    {
        public int id { get; set; }

        public string name { get; set; }

        public string ip { get; set; }

        public int port { get; set; }

        public string deviceOperation { get; set; }

        public string deviceType { get; set; }

        public string deviceCode { get; set; }

        public bool hasGate { get; set; }

        public string organizationUnits { get; set; } = string.Empty;

        public string saleUnits { get; set; } = string.Empty;
    }
}
