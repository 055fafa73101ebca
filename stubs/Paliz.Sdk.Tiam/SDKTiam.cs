// Stand-in for the Paliz Tiam access-control SDK server (Paliz.Sdk.Tiam.SDKTiam): the devices connect to the port given to
// Initializer. The vendor protocol is not in the code, so server and devices speak a plain JSON-line protocol of their own:
//   device -> server  {"hello":"<serial>"}                  first line of each connection
//   server -> device  {"id":n,"cmd":"info|logs|users|getuser|setuser|deleteuser|clean","args":...}
//   device -> server  {"id":n,"result":...}                 the answer to request n
//   device -> server  {"traffic":<userId>}                  a passage; the server answers
//   server -> device  {"traffic":<userId>,"access":true|false,"message":"..."}
//   device -> server  {"newUser":{...}}                     a user enrolled on the device itself
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Paliz.Sdk.Tiam
{
    public interface IDevice
    {
        string Serial { get; }
        Task<DeviceInfo> GetDeviceInfoAsync();
        Task GetAllLogsAsync(DateTime? from, DateTime? to);
        Task<bool> DeleteUserAsync(User user);
        Task CleanUserAsync();
        Task<UserListReader> GetUserListsAsync();
        Task<bool> SetUserInfoAsync(User user);
        Task<User> GetUserInfoAsync(long userId, IdentificationType identificationType);
        User GetRemoteUser(long userId, IdentificationType identificationType, bool admin, string name);
    }

    public class SDKTiam
    {
        private readonly ConcurrentDictionary<string, Device> _devices = new ConcurrentDictionary<string, Device>();
        private TcpListener _listener;

        public event Func<IDevice, bool> OnConnected;
        public event Action<IDevice> OnDisconnected;
        public event Action<IDevice, User> OnNewUserDevice;
        public event Func<ITraffic, bool> OnRealTimeTraffic;
        public event Action<string, SystemLogType> OnLogSystem;

        public bool IsInitializer { get; private set; }

        public IDevice this[string serial] => serial != null && _devices.TryGetValue(serial, out var device) ? device : null;

        public void Initializer(ushort port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            IsInitializer = true;
            Log($"Tiam server listening on port {port}", SystemLogType.Information);
            _ = AcceptAsync();
        }

        internal void Log(string text, SystemLogType type) => OnLogSystem?.Invoke(text, type);

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    IsInitializer = false;
                    return;
                }

                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            Device device = null;
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    var hello = JsonDocument.Parse(await reader.ReadLineAsync() ?? "{}").RootElement;
                    device = new Device(this, hello.GetProperty("hello").GetString(), writer);
                    _devices[device.Serial] = device;
                    Log($"device {device.Serial} connected from {client.Client.RemoteEndPoint}", SystemLogType.Connection);
                    if (OnConnected != null && !OnConnected(device))
                    {
                        return;
                    }

                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        var message = JsonDocument.Parse(line).RootElement;
                        if (message.TryGetProperty("id", out var id))
                        {
                            device.Answer(id.GetInt32(), message.GetProperty("result"));
                        }
                        else if (message.TryGetProperty("traffic", out var userId))
                        {
                            _ = Task.Run(() => Decide(device, userId.GetInt64()));
                        }
                        else if (message.TryGetProperty("newUser", out var user))
                        {
                            OnNewUserDevice?.Invoke(device, user.Deserialize<User>());
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
                {
                    Log($"device {device?.Serial}: {ex.Message}", SystemLogType.Connection);
                }
                finally
                {
                    if (device != null && _devices.TryRemove(new KeyValuePair<string, Device>(device.Serial, device)))
                    {
                        device.Close();
                        Log($"device {device.Serial} disconnected", SystemLogType.Connection);
                        OnDisconnected?.Invoke(device);
                    }
                }
            }
        }

        // The gate opens on the device when the application sets Access in its OnRealTimeTraffic handler.
        private void Decide(Device device, long userId)
        {
            var traffic = new Traffic { UserID = userId, Device = device };
            OnRealTimeTraffic?.Invoke(traffic);
            device.Send(new { traffic = userId, access = traffic.Access, message = traffic.Message });
        }
    }

    internal sealed class Device : IDevice
    {
        private readonly SDKTiam _sdk;
        private readonly StreamWriter _writer;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<JsonElement>>();
        private int _lastId;

        public Device(SDKTiam sdk, string serial, StreamWriter writer)
        {
            _sdk = sdk;
            Serial = serial;
            _writer = writer;
        }

        public string Serial { get; }

        public async Task<DeviceInfo> GetDeviceInfoAsync() => (await RequestAsync("info")).Deserialize<DeviceInfo>();

        public async Task GetAllLogsAsync(DateTime? from, DateTime? to)
        {
            foreach (var log in (await RequestAsync("logs", new { from, to })).EnumerateArray())
            {
                _sdk.Log($"device {Serial}: {log.GetString()}", SystemLogType.DeviceLog);
            }
        }

        public async Task<bool> DeleteUserAsync(User user) => (await RequestAsync("deleteuser", new { user.UserID, user.IdentificationType })).GetBoolean();

        public Task CleanUserAsync() => RequestAsync("clean");

        public async Task<UserListReader> GetUserListsAsync() => new UserListReader((await RequestAsync("users")).Deserialize<List<User>>());

        public async Task<bool> SetUserInfoAsync(User user) => (await RequestAsync("setuser", user)).GetBoolean();

        public async Task<User> GetUserInfoAsync(long userId, IdentificationType identificationType)
            => (await RequestAsync("getuser", new { UserID = userId, IdentificationType = identificationType })).Deserialize<User>();

        // The user as the device holds it, under the name and role given.
        public User GetRemoteUser(long userId, IdentificationType identificationType, bool admin, string name)
        {
            var user = GetUserInfoAsync(userId, identificationType).GetAwaiter().GetResult();
            if (user != null)
            {
                user.Name = name;
                user.Admin = admin;
            }

            return user;
        }

        internal void Send(object message)
        {
            lock (_writer)
            {
                _writer.WriteLine(JsonSerializer.Serialize(message));
            }
        }

        internal void Answer(int id, JsonElement result)
        {
            if (_pending.TryRemove(id, out var request))
            {
                request.TrySetResult(result.Clone());
            }
        }

        internal void Close()
        {
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var request))
                {
                    request.TrySetException(new IOException($"device {Serial} disconnected"));
                }
            }
        }

        private async Task<JsonElement> RequestAsync(string cmd, object args = null)
        {
            var id = System.Threading.Interlocked.Increment(ref _lastId);
            var request = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = request;
            try
            {
                Send(new { id, cmd, args });
                return await request.Task.WaitAsync(TimeSpan.FromSeconds(15));
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }
    }
}
