// Stands in for the Parsian bank's PC-POS SDK (AlreLix.PCPOS.ParsianPcPosLibrary), which is not to be had here: only the
// members PosService calls. The vendor protocol is not in the code, so it speaks a plain line protocol of its own with the
// stand-in terminal (stubs/StandIns, "parsian"): one UTF-8 line of KEY=value fields separated by ';', over TCP.
//   PC -> POS  PURCHASE;TERMINAL=..;AMOUNT=..;SIGNCODE=..;CURRENCY=..;PRCODE=..   and, on the same connection, CANCEL
//   POS -> PC  RESP=00;MSG=..;RRN=..;TRACE=..;PAN=..;AMOUNT=..;DATETIME=..;TERMINAL=..   (RESP 00 = approved, 99 = cancelled)
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AlreLix.PCPOS.ParsianPcPosLibrary
{
    public class PCPOS
    {
        public enum cnType { LAN }

        private TcpClient _client;

        public cnType ConnectionType { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string TerminalID { get; set; }
        public string SignCode { get; set; }
        public string Currency { get; set; }
        public string PrCode { get; set; }
        public string Amount { get; set; }

        /// <summary>How long (ms) the customer has at the terminal before the purchase ends without an answer.</summary>
        public int Timeout { get; set; } = 120000;

        /// <summary>Raised with the raw answer line when the purchase ends; <see cref="Response"/> then holds it parsed.</summary>
        public event Action<string> GetResponse;

        public Response Response { get; private set; }

        public bool TestConnection()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    return client.ConnectAsync(Ip, Port).Wait(5000) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Sends the purchase and returns; the answer comes through <see cref="GetResponse"/>.</summary>
        public void send_transaction()
        {
            var client = new TcpClient(Ip, Port) { ReceiveTimeout = Timeout };
            _client = client;
            Send(client, $"PURCHASE;TERMINAL={TerminalID};AMOUNT={Amount};SIGNCODE={SignCode};CURRENCY={Currency};PRCODE={PrCode}");
            new Thread(() =>
            {
                string raw;
                try
                {
                    raw = new StreamReader(client.GetStream(), Encoding.UTF8).ReadLine() ?? throw new IOException();
                }
                catch (Exception)
                {
                    raw = "RESP=68;MSG=پاسخی از کارتخوان دریافت نشد";
                }
                client.Close();
                Response = new Response(raw);
                GetResponse?.Invoke(raw);
            }) { IsBackground = true }.Start();
        }

        public void send_transaction_Trx_Cancel()
        {
            Send(_client, "CANCEL;TERMINAL=" + TerminalID);
        }

        private static void Send(TcpClient client, string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
        }
    }

    public class Response
    {
        private readonly string[] _fields;

        public Response(string raw)
        {
            _fields = (raw ?? "").Split(';');
        }

        private string Field(string key)
        {
            return _fields.FirstOrDefault(f => f.StartsWith(key + "=", StringComparison.Ordinal)) ?? key + "=";
        }

        public string GetTrxnResp() => Field("RESP");
        public string Message() => Field("MSG").Substring(4);
        public string GetTrxnRRN() => Field("RRN");
        public string GetTraceNo() => Field("TRACE");
        public string GetPANID() => Field("PAN");
        public string GetAmount() => Field("AMOUNT");
        public string GetTrxnDateTime() => Field("DATETIME");
        public string GetTerminalID() => Field("TERMINAL");
        public bool IsSuccessful() => GetTrxnResp() == "RESP=00";
    }
}
