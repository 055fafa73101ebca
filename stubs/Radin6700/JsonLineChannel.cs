// Shared by the Radin 6700 and MKII SDK stand-ins (their vendor protocols are not in the code): over one TCP connection
// each command is one JSON line and is answered by one JSON line; a line with "event" may come from the scale at any time
// (an invoice, MKII's hello) and goes to the event handler instead.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ScaleSdkStandIn
{
    internal sealed class JsonLineChannel : IDisposable
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private readonly TcpClient _client;
        private readonly StreamWriter _writer;
        private readonly BlockingCollection<JsonElement> _replies = new BlockingCollection<JsonElement>();

        public JsonLineChannel(TcpClient client, Action<JsonLineChannel, JsonElement> onEvent)
        {
            _client = client;
            var stream = client.GetStream();
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(stream, Encoding.UTF8);
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var message = JsonDocument.Parse(line).RootElement;
                        if (message.TryGetProperty("event", out _))
                        {
                            onEvent(this, message);
                        }
                        else
                        {
                            _replies.Add(message);
                        }
                    }
                }
                catch (Exception)
                {
                    // connection closed
                }

                _replies.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        public JsonElement Request(object command, int timeoutMs = 10000)
        {
            lock (_writer)
            {
                _writer.WriteLine(JsonSerializer.Serialize(command));
                if (!_replies.TryTake(out var reply, timeoutMs))
                {
                    throw new IOException(_replies.IsAddingCompleted ? "Connection closed by the scale." : "No answer from the scale.");
                }

                return reply;
            }
        }

        public void Dispose() => _client.Dispose();
    }
}
