// Stand-in for the Radin 6700 SDK workstation (Radin6700.LegacyRadinHelperClasses). The vendor protocol is not in the
// code, so this speaks a plain line protocol of its own over TCP to the scale's address: each command is one JSON line
// {"cmd":name,"scaleId":n,"args":...}; the scale answers one JSON line {"result":"null_ok"|..., "error":..., "out":{...}}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Radin6700.LegacyRadinModel;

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
        private TcpClient _client;
        private StreamReader _reader;
        private StreamWriter _writer;
        private int _scaleId;

        public string LastError { get; private set; }

        public CommandResult Start(string ip, int port, int scaleId, string keyClassCode, bool isDirectConnection)
        {
            try
            {
                _scaleId = scaleId;
                _client = new TcpClient();
                if (!_client.ConnectAsync(ip, port).Wait(TimeSpan.FromSeconds(5)))
                {
                    throw new TimeoutException($"No answer from {ip}:{port}.");
                }

                var stream = _client.GetStream();
                stream.ReadTimeout = 10000;
                _reader = new StreamReader(stream, Encoding.UTF8);
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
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

        public CommandResult SendPing(out int count, out string dateTime, out string serial)
        {
            var result = Send("SendPing", null, out var output);
            var hasOutput = output.ValueKind == JsonValueKind.Object;
            count = hasOutput && output.TryGetProperty("count", out var c) ? c.GetInt32() : 0;
            dateTime = hasOutput && output.TryGetProperty("dateTime", out var d) ? d.GetString() : null;
            serial = hasOutput && output.TryGetProperty("serial", out var s) ? s.GetString() : null;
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
            _client?.Dispose();
            _client = null;
        }

        private CommandResult Send(string command, object args, out JsonElement output)
        {
            output = default;
            if (_client == null)
            {
                LastError = "Not connected.";
                return CommandResult.NoConnection;
            }

            try
            {
                lock (_client)
                {
                    _writer.WriteLine(JsonSerializer.Serialize(new { cmd = command, scaleId = _scaleId, args }));
                    var line = _reader.ReadLine() ?? throw new IOException("Connection closed by the scale.");
                    var reply = JsonDocument.Parse(line).RootElement;
                    LastError = reply.TryGetProperty("error", out var error) ? error.GetString() : null;
                    output = reply.TryGetProperty("out", out var o) ? o : default;
                    return Enum.TryParse<CommandResult>(reply.GetProperty("result").GetString(), out var result) ? result : CommandResult.Reject;
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return CommandResult.NoConnection;
            }
        }
    }
}
