// Stand-in for the Radin 6700 SDK workstation (Radin6700.LegacyRadinHelperClasses). The vendor protocol is not in the
// code, so this speaks a plain line protocol of its own over TCP to the scale's address: each command is one JSON line
// {"cmd":name,"scaleId":n,"args":...}; the scale answers one JSON line {"result":"null_ok"|..., "error":..., "out":{...}}.
// While reading is on, the scale sends each invoice as {"event":"invoice","header":{...},"details":[...]}.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text.Json;
using Radin6700.LegacyRadinModel;
using ScaleSdkStandIn;

namespace Radin6700.LegacyRadinHelperClasses
{
    public enum CommandResult
    {
        null_ok,
        Accept,
        Reject,
        NoConnection
    }

    public class Workstation : IDisposable
    {
        private JsonLineChannel _channel;
        private int _scaleId;

        public event EventHandler<InvoiceReceivedEventArgs> InvoiceReceived;

        public string LastError { get; private set; }

        public CommandResult Start(string ip, int port, int scaleId, string keyClassCode, bool isDirectConnection)
        {
            try
            {
                _scaleId = scaleId;
                var client = new TcpClient();
                if (!client.ConnectAsync(ip, port).Wait(TimeSpan.FromSeconds(5)))
                {
                    throw new TimeoutException($"No answer from {ip}:{port}.");
                }

                _channel = new JsonLineChannel(client, (_, e) => InvoiceReceived?.Invoke(this, e.Deserialize<InvoiceReceivedEventArgs>(JsonLineChannel.Json)));

                return Send("Start", new { keyClassCode, isDirectConnection }, out _);
            }
            catch (Exception ex)
            {
                LastError = ex.GetBaseException().Message;
                Dispose();
                return CommandResult.NoConnection;
            }
        }

        public CommandResult ResetInvoiceNumber() => Send("ResetInvoiceNumber", null, out _);

        public CommandResult SendDateTime(DateTime dateTime) => Send("SendDateTime", dateTime, out _);

        public CommandResult SendEnableMemoryMap(bool enable) => Send("SendEnableMemoryMap", enable, out _);

        public CommandResult SendMemoryMap(List<int> memories) => Send("SendMemoryMap", memories, out _);

        public CommandResult SendMessage(string message, string title, int duration, bool closeByKey, bool beep)
            => Send("SendMessage", new { message, title, duration, closeByKey, beep }, out _);

        public CommandResult SendPing(out int workstationNumber, out string activeUserName, out string activeUserRole)
        {
            var result = Send("SendPing", null, out var output);
            var hasOutput = output.ValueKind == JsonValueKind.Object;
            workstationNumber = hasOutput && output.TryGetProperty("workstationNumber", out var n) ? n.GetInt32() : 0;
            activeUserName = hasOutput && output.TryGetProperty("activeUserName", out var u) ? u.GetString() : null;
            activeUserRole = hasOutput && output.TryGetProperty("activeUserRole", out var r) ? r.GetString() : null;
            return result;
        }

        public CommandResult SendPluAll(List<netPLU> plus, out int sentCount)
        {
            var result = Send("SendPluAll", plus, out _);
            sentCount = result == CommandResult.null_ok ? plus.Count : 0;
            return result;
        }

        public CommandResult SendPluSingle(netPLU plu) => Send("SendPluSingle", plu, out _);

        public CommandResult SendPrinterSetting(netPrinterSetting setting) => Send("SendPrinterSetting", setting, out _);

        public CommandResult SendSystemSetting(netSystemSetting setting) => Send("SendSystemSetting", setting, out _);

        public CommandResult SendUserList(IList<netUser> users) => Send("SendUserList", users, out _);

        public CommandResult StartReadingInvoice() => Send("StartReadingInvoice", null, out _);

        public CommandResult StopReadingInvoice() => Send("StopReadingInvoice", null, out _);

        public void Dispose()
        {
            _channel?.Dispose();
            _channel = null;
        }

        private CommandResult Send(string command, object args, out JsonElement output)
        {
            output = default;
            if (_channel == null)
            {
                LastError = "Not connected.";
                return CommandResult.NoConnection;
            }

            try
            {
                var reply = _channel.Request(new { cmd = command, scaleId = _scaleId, args });
                LastError = reply.TryGetProperty("error", out var error) ? error.GetString() : null;
                output = reply.TryGetProperty("out", out var o) ? o : default;
                return Enum.TryParse<CommandResult>(reply.GetProperty("result").GetString(), out var result) ? result : CommandResult.Reject;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return CommandResult.NoConnection;
            }
        }
    }
}
