/*
 * Holds the agent's configuration: network endpoints for its WebSocket and API listeners, remote
 * URLs, lists of barcode scanners, card POS devices and scales, cash drawer and caller ID options,
 * and the Windows service identity. Every reference-typed property has an initializer, so a
 * freshly constructed object has no null lists or nested settings. PosDeviceSettings also builds a
 * Title from its own fields.
 */
using System.Collections.Generic;

namespace AlreLix.Models
{
    public class AgentSettings
    {
        public string WebSocketIp { get; set; } = "0.0.0.0";

        public int WebSocketPort { get; set; } = 5000;

        public int ApiPort { get; set; } = 5005;

        public string SignalRUrl { get; set; } = "http://localhost:21021/cerpsignalr";

        public string ApiBearerKey { get; set; } = string.Empty;

        public string UpdateDirectorUrl { get; set; } = "http://203.0.113.10:8090/update/cerpagent/Director.Xml";

        public string Language { get; set; } = "English";

        /// <summary>
        /// The device collections start as empty lists, so code that iterates them on a default
        /// object needs no null check.
        /// </summary>
        public List<BarcodeDeviceSettings> BarcodeScanners { get; set; } = new List<BarcodeDeviceSettings>();

        public List<PosDeviceSettings> PosDevices { get; set; } = new List<PosDeviceSettings>();

        public List<ScaleSettings> Scales { get; set; } = new List<ScaleSettings>();

        public PosScaleSettings PosScale { get; set; } = new PosScaleSettings();

        public bool ReceiveScaleData { get; set; } = true;

        public bool IsOldDalbebex { get; set; }

        public bool UseDalbebexRegister { get; set; }

        /// <summary>
        /// This property has no initializer, so it holds the enum's default value until it is set.
        /// </summary>
        public CashDrawerType CashDrawerType { get; set; }

        /// <summary>
        /// The default is an array of five integers. The getter returns the array itself, so a
        /// caller that changes an element changes the stored settings.
        /// </summary>
        public int[] CashDrawerCommand { get; set; } = new int[] { 27, 112, 48, 55, 121 };

        public int UsbTriggerPort { get; set; }

        public string CallerIdDriverPath { get; set; } = string.Empty;

        public string CallerIdModel { get; set; } = string.Empty;

        public string CallerIdComPort { get; set; } = string.Empty;

        public string CallerIdBaudRate { get; set; } = string.Empty;

        public WindowsServiceSettings WindowsService { get; set; } = new WindowsServiceSettings();
    }

    public class WindowsServiceSettings
    {
        public string ServiceName { get; set; } = "EvvoDorService";

        public string ServiceUserName { get; set; } = string.Empty;

        public string ServicePassword { get; set; } = string.Empty;
    }

    public class BarcodeDeviceSettings
    {
        public string LogicalName { get; set; } = string.Empty;

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public class PosDeviceSettings
    {
        public string ProviderKey { get; set; } = string.Empty;

        public bool IsActive { get; set; }

        public string DisplayName { get; set; } = string.Empty;

        public string NetworkAddress { get; set; } = string.Empty;

        public string NetworkPort { get; set; } = string.Empty;

        public string ComPort { get; set; } = string.Empty;

        public string BaudRate { get; set; } = string.Empty;

        public string Terminal { get; set; } = string.Empty;

        public string Serial { get; set; } = string.Empty;

        public string Merchant { get; set; } = string.Empty;

        public string LastTerminal { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 1, and Title appends this number only when it is greater than zero.
        /// </summary>
        public int CardReaderNumber { get; set; } = 1;

        public bool RequiresIdentification { get; set; }

        public bool RequiresPaymentConfirmation { get; set; }

        public bool ConvertTomanToRial { get; set; }

        /// <summary>
        /// Joins DisplayName and Terminal with " - " when Terminal is not blank, then appends
        /// CardReaderNumber if it is positive. For example, "Main", "T5" and 2 give "Main - T5 2",
        /// a blank Terminal gives "Main 2", and a number of 0 gives "Main - T5".
        /// </summary>
        public string Title
        {
            get
            {
                string baseTitle = string.IsNullOrWhiteSpace(Terminal)
                    ? DisplayName
                    : DisplayName + " - " + Terminal;

                if (CardReaderNumber > 0)
                {
                    // With no base text and a positive number, the title is the number alone, such
                    // as "2", with no leading space.
                    if (string.IsNullOrWhiteSpace(baseTitle))
                    {
                        return CardReaderNumber.ToString();
                    }

                    return string.Format("{0} {1}", baseTitle, CardReaderNumber);
                }

                return baseTitle;
            }
        }
    }
}
