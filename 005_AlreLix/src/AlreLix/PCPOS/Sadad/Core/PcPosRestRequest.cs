/*
 * Plain data for a request to a card reader over a network or serial connection, with the amount
 * held as a string and an Async flag.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    public class PcPosRestRequest
    {
        public string DeviceIp { set; get; }
        public string DevicePort { set; get; }
        public string SerialPort { set; get; }
        public string ConnectionType { set; get; }
        public string SerialNo { set; get; }
        public string MultiMerchant { set; get; }
        public int DivideType { set; get; }
        public string Amount { set; get; }
        public bool Async { set; get; }
    }
}
