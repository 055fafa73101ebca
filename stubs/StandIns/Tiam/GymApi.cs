// Stand-in for the gym web API that TiamService calls at WebServiceURL, in either of its ApiType forms (gymsoft, cgym), on
// 127.0.0.1: sign-in (/api/auth, a bearer token), the access-control devices (gymsoft /api/device, cgym
// /api/attendance-device with schedules), the anti-passback delay setting (/api/setting/11 or 13), the passage report
// (/api/device-detect or /api/remote/device: the member gets a locker, the same one on each passage), the refused-passage
// report (…/unableToReception) and the members' pictures (/api/media/<file>, from a folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace StandIns.Tiam
{
    public sealed class GymApi : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly bool _gymsoft;
        private readonly string _username, _password, _mediaFolder, _token = Guid.NewGuid().ToString("N");
        private readonly string[] _devices;
        private readonly Dictionary<string, int> _lockers = new Dictionary<string, int>();

        /// <param name="devices">device codes, each optionally followed by ":operation" (e.g. TIAM-2:Locker)</param>
        public GymApi(int port, string apiType, string username, string password, string mediaFolder, int delaySeconds, params string[] devices)
        {
            _gymsoft = apiType == "gymsoft";
            (_username, _password, _mediaFolder, DelaySeconds, _devices) = (username, password, mediaFolder, delaySeconds, devices);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = ServeAsync();
        }

        public int DelaySeconds { get; }

        /// <summary>"member/device" of each passage refused for coming again too soon.</summary>
        public List<string> Refused { get; } = new List<string>();

        public Action<string> Log { get; set; } = text => { };

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Log($"gym API: {ex.Message}");
                    context.Response.Abort();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Log($"gym API: {request.HttpMethod} {request.Url.PathAndQuery} {body}");
            var detect = _gymsoft ? "/api/device-detect" : "/api/remote/device";
            var response = context.Response;
            var media = path.StartsWith("/api/media/") ? Path.Combine(_mediaFolder, Path.GetFileName(path)) : null;
            if (media != null && File.Exists(media))
            {
                response.ContentType = "image/jpeg";
                response.Close(File.ReadAllBytes(media), false);
                return;
            }

            var (status, reply) = path switch
            {
                "/api/auth" => SignIn(JsonNode.Parse(body)),
                _ when path == (_gymsoft ? "/api/setting/11" : "/api/setting/13") => (200, new JsonObject { ["delay-time"] = DelaySeconds }),
                _ when path == (_gymsoft ? "/api/device" : "/api/attendance-device") =>
                    request.Headers["Authorization"] == "Bearer " + _token ? (200, Devices()) : (401, new JsonObject { ["message"] = "Unauthorized" }),
                _ when path == detect => Detected(JsonNode.Parse(body)),
                _ when path == detect + "/unableToReception" => Refuse(request.QueryString["userId"], request.QueryString["deviceCode"]),
                _ => (404, null)
            };

            response.StatusCode = status;
            response.ContentType = "application/json";
            response.Close(Encoding.UTF8.GetBytes(reply?.ToJsonString() ?? ""), false);
        }

        private (int, JsonNode) SignIn(JsonNode credentials)
        {
            return (string)credentials["username"] == _username && (string)credentials["password"] == _password
                ? (201, new JsonObject { ["accessToken"] = _token, ["expiresIn"] = 3600 })
                : (401, new JsonObject { ["message"] = "Invalid username or password" });
        }

        private JsonArray Devices()
        {
            return new JsonArray(_devices.Select((entry, index) =>
            {
                var parts = entry.Split(':');
                var device = new JsonObject { ["id"] = index + 1, ["deviceCode"] = parts[0], ["deviceOperation"] = parts.Length > 1 ? parts[1] : "Reception" };
                if (_gymsoft)
                {
                    device["name"] = "Gate " + parts[0];
                    device["ip"] = "127.0.0.1";
                }
                else
                {
                    device["title"] = "Gate " + parts[0];
                    device["ipAddress"] = "127.0.0.1";
                    device["hasGate"] = true;
                    device["schedules"] = new JsonArray(new JsonObject { ["organizationUnit"] = new JsonObject { ["id"] = 1 }, ["saleUnit"] = new JsonObject { ["id"] = 1 } });
                }

                return (JsonNode)device;
            }).ToArray());
        }

        private (int, JsonNode) Detected(JsonNode passage)
        {
            var member = (string)passage["code"];
            if (!_devices.Any(d => d.Split(':')[0] == (string)passage["deviceId"]))
            {
                return (404, new JsonObject { ["message"] = "Device not found" });
            }

            lock (_lockers)
            {
                if (!_lockers.TryGetValue(member, out var locker))
                {
                    _lockers[member] = locker = _lockers.Count + 1;
                }

                return (200, new JsonObject { ["lockerNumber"] = locker });
            }
        }

        private (int, JsonNode) Refuse(string member, string device)
        {
            lock (Refused)
            {
                Refused.Add($"{member}/{device}");
            }

            return (200, new JsonObject());
        }

        // dotnet run --project stubs/StandIns -- gym-api [port, default 8081] [cgym|gymsoft, default cgym] [device codes, default TIAM-1]
        // signs in admin/admin (as the shipped App.config), serves pictures from ./media, anti-passback delay 5 s; Ctrl+C ends it.
        public static int Run(string[] args)
        {
            var port = args.Length > 1 ? int.Parse(args[1]) : 8081;
            var apiType = args.Length > 2 ? args[2] : "cgym";
            var devices = args.Length > 3 ? args.Skip(3).ToArray() : new[] { "TIAM-1" };
            using var api = new GymApi(port, apiType, "admin", "admin", Path.GetFullPath("media"), 5, devices) { Log = Console.WriteLine };
            Console.WriteLine($"gym API ({apiType}) on http://127.0.0.1:{port}/ for devices {string.Join(", ", devices)}");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
