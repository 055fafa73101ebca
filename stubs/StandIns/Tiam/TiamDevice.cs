// Stand-in for a Paliz Tiam face/fingerprint access-control device: connects to the Tiam server on 127.0.0.1 (TiamService
// through the SDK stand-in stubs/Paliz.Sdk.Tiam), speaks that SDK's JSON-line protocol (see SDKTiam.cs), keeps the users it
// is sent and its passage log, and reports passages: its gate opens when the server's answer grants access.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns.Tiam
{
    public sealed class TiamDevice : IDisposable
    {
        private const int AllTypes = 0, MaxUsers = 3000, MaxLogs = 100000;
        private readonly TcpClient _client = new TcpClient();
        private readonly StreamWriter _writer;
        private readonly Dictionary<string, JsonNode> _users = new Dictionary<string, JsonNode>();
        private readonly List<(DateTime Time, string Text)> _logs = new List<(DateTime, string)>();
        private readonly ConcurrentDictionary<long, TaskCompletionSource<(bool, string)>> _passages = new ConcurrentDictionary<long, TaskCompletionSource<(bool, string)>>();
        private int _newLogs;

        public TiamDevice(int port, string serial, Action<string> log = null)
        {
            Serial = serial;
            Log = log ?? (text => { });
            _client.Connect(IPAddress.Loopback, port);
            var stream = _client.GetStream();
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Send(new JsonObject { ["hello"] = serial });
            new Thread(() => ReadLoop(new StreamReader(stream, Encoding.UTF8))) { IsBackground = true }.Start();
        }

        public string Serial { get; }

        public Action<string> Log { get; }

        /// <summary>The user as stored for one identification type (13 = face), or null.</summary>
        public JsonNode User(long userId, int identificationType)
        {
            lock (_users)
            {
                return _users.GetValueOrDefault($"{userId}/{identificationType}");
            }
        }

        /// <summary>A user shows a face or finger: the device asks the server and opens its gate if the answer grants access.</summary>
        public Task<(bool Access, string Message)> PassAsync(long userId)
        {
            var answer = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            _passages[userId] = answer;
            Send(new JsonObject { ["traffic"] = userId });
            return answer.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        public void Dispose() => _client.Dispose();

        private void Send(JsonNode message)
        {
            lock (_writer)
            {
                _writer.WriteLine(message.ToJsonString());
            }
        }

        private void ReadLoop(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var message = JsonNode.Parse(line);
                    if (message["traffic"] is JsonNode traffic)
                    {
                        Decided((long)traffic, (bool)message["access"], (string)message["message"]);
                    }
                    else
                    {
                        Send(new JsonObject { ["id"] = (int)message["id"], ["result"] = Answer((string)message["cmd"], message["args"]) });
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }

            Log($"device {Serial}: disconnected");
        }

        private void Decided(long userId, bool access, string message)
        {
            var text = $"user {userId}: {(access ? "gate opened" : "refused")} - {message}";
            lock (_logs)
            {
                _logs.Add((DateTime.Now, text));
                _newLogs++;
            }

            Log($"device {Serial}: {text}");
            if (_passages.TryRemove(userId, out var answer))
            {
                answer.TrySetResult((access, message));
            }
        }

        private JsonNode Answer(string cmd, JsonNode args)
        {
            lock (_users)
            lock (_logs)
            {
                var key = $"{args?["UserID"]}/{args?["IdentificationType"]}";
                switch (cmd)
                {
                    case "info":
                        return new JsonObject
                        {
                            ["ModelName"] = "Tiam stand-in",
                            ["TrafficCount"] = _logs.Count,
                            ["MaxTrafficStorage"] = MaxLogs,
                            ["NewTrafficCount"] = _newLogs,
                            ["UserCount"] = _users.Values.Select(u => (long)u["UserID"]).Distinct().Count(),
                            ["MaxUserStorage"] = MaxUsers
                        };
                    case "logs":
                        _newLogs = 0;
                        var from = (DateTime?)args?["from"] ?? DateTime.MinValue;
                        var to = (DateTime?)args?["to"] ?? DateTime.MaxValue;
                        return new JsonArray(_logs.Where(l => l.Time >= from && l.Time <= to).Select(l => (JsonNode)$"{l.Time:O} {l.Text}").ToArray());
                    case "users":
                        return new JsonArray(_users.Values.Select(u => u.DeepClone()).ToArray());
                    case "getuser":
                        return _users.GetValueOrDefault(key)?.DeepClone();
                    case "setuser":
                        _users[key] = args.DeepClone();
                        Log($"device {Serial}: user {args["UserID"]} '{args["Name"]}' stored (identification type {args["IdentificationType"]})");
                        return true;
                    case "deleteuser":
                        var userId = (long)args["UserID"];
                        var removed = _users.Where(u => (long)u.Value["UserID"] == userId && ((int)args["IdentificationType"] == AllTypes || u.Key == key)).Select(u => u.Key).ToList();
                        removed.ForEach(k => _users.Remove(k));
                        return removed.Count > 0;
                    case "clean":
                        _users.Clear();
                        return true;
                    default:
                        return null;
                }
            }
        }

        // dotnet run --project stubs/StandIns -- tiam-device [server port, default 7789] [serial, default TIAM-1]
        // then type a user id for each passage; an empty line ends it.
        public static int Run(string[] args)
        {
            var port = args.Length > 1 ? int.Parse(args[1]) : 7789;
            var serial = args.Length > 2 ? args[2] : "TIAM-1";
            using var device = new TiamDevice(port, serial, Console.WriteLine);
            Console.WriteLine($"Tiam device {serial} connected to 127.0.0.1:{port}; type a user id to pass, an empty line to end.");
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                device.PassAsync(long.Parse(line)).Wait();
            }

            return 0;
        }
    }
}
