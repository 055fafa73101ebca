using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AlreLix.Configuration;
using AlreLix.Ef;
using AlreLix.Models;
using AlreLix.Models.Paliz;
using AlreLix.Services;
using StandIns.Tiam;
using AlreLix.Core.Tests;
using Xunit;

namespace AlreLix.Tiam.Tests
{
    // TiamService behind AlreLix.Core's WebSocketServer, as the tray app joins them (the report, printer, POS and scale
    // services are not on the tiam.* path), with the gym API (cgym) and two Tiam devices stood in on 127.0.0.1, and the
    // database and faces folder beside the program, where TiamService keeps them. TiamService holds its state in static
    // fields, so the tests share this one start.
    public sealed class TiamHost : IAsyncLifetime
    {
        public static readonly byte[] Face = Encoding.ASCII.GetBytes("JFIF face of member 1001");
        private static readonly string BaseDirectory = AppContext.BaseDirectory;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly ClientWebSocket _socket = new ClientWebSocket();

        public GymApi Gym { get; private set; }
        public TiamDevice Device1 { get; private set; }
        public TiamDevice Device2 { get; private set; }
        public JsonElement Started { get; private set; }

        public async Task InitializeAsync()
        {
            // Clears what an earlier run may have left, so the two rows below are the only face
            // samples and the folder holds only this one file.
            Cleanup();
            var images = Directory.CreateDirectory(Path.Combine(BaseDirectory, "_CGymImages")).FullName;
            // Only member 1001 gets a file; the row for 1002 names a file that is never written,
            // which the sendmember tests depend on.
            File.WriteAllBytes(Path.Combine(images, "TIAM-1_1001.jpg"), Face);
            var options = new DbContextOptionsBuilder<AgentDbContext>();
            AgentDatabaseConfiguration.Configure(options, BaseDirectory);
            using (var db = new AgentDbContext(options.Options))
            {
                AgentDatabaseConfiguration.EnsureFaceSamplesTable(db);
                db.MemberCoFPoPW_Samples.Add(new MemberCoFPoPW_Samples { memberCode = "1001", memberFullName = "Sara Ahmadi", fileName = "TIAM-1_1001.jpg" });
                db.MemberCoFPoPW_Samples.Add(new MemberCoFPoPW_Samples { memberCode = "1002", memberFullName = "Reza Karimi", fileName = "TIAM-1_1002.jpg" });
                db.SaveChanges();
            }

            var gymPort = LoopbackPort.Free();
            // The serials given here are the ones the two devices connect with below.
            Gym = new GymApi(gymPort, "cgym", "admin", "admin", images, 5, "TIAM-1", "TIAM-2");
            // The copied config points the gym API at port 8081. Rewriting it to the free port
            // sends TiamService's gym calls to this listener.
            var config = File.ReadAllText(Path.Combine(BaseDirectory, "AlreLix.App.config")).Replace("http://127.0.0.1:8081", "http://127.0.0.1:" + gymPort);
            File.WriteAllText(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath, config);
            // Without the refresh, ConfigurationManager keeps serving the appSettings it has
            // already cached.
            ConfigurationManager.RefreshSection("appSettings");

            // Every listener takes a free loopback port, so no fixed port can collide.
            var settings = new AgentSettings { WebSocketIp = "127.0.0.1", WebSocketPort = LoopbackPort.Free() };
            await new WebSocketServer(null, null, new TiamService(), null, null).StartAsync(settings, _cts.Token);
            await _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{settings.WebSocketPort}/"), _cts.Token);

            var tiamPort = LoopbackPort.Free();
            // The server has to be listening before the devices dial its port. The answer is kept
            // for ServerStartsAndTheDevicesConnect to check.
            Started = await AskAsync(new { action = "tiam.startserver", port = tiamPort });
            Device1 = await ConnectAsync(tiamPort, "TIAM-1", 1);
            Device2 = await ConnectAsync(tiamPort, "TIAM-2", 2);
        }

        /// <summary>Sends one WebSocket action and returns its answer {type, success, message, data}.</summary>
        public async Task<JsonElement> AskAsync(object action)
        {
            await _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(action), WebSocketMessageType.Text, true, _cts.Token);
            var buffer = new byte[65536];
            // A missing answer fails the test after 30 s instead of hanging. Cancelling _cts in
            // DisposeAsync also ends the wait.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var received = await _socket.ReceiveAsync(buffer, timeout.Token);
            // Clone detaches the element from its JsonDocument, so the caller can keep it.
            return JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement.Clone();
        }

        // One device at a time, waiting on the count only: TiamService adds a device to its list on the SDK's thread,
        // and its list is no concurrent collection.
        private async Task<TiamDevice> ConnectAsync(int port, string serial, int count)
        {
            var device = new TiamDevice(port, serial, Console.WriteLine);
            // Polls up to 100 times, 100 ms apart, which is about 10 s. The device is returned
            // even if the count is never reached, and the count check in the tests then fails.
            for (var i = 0; i < 100 && (await AskAsync(new { action = "tiam.status" })).GetProperty("data").GetProperty("ConnectedDeviceCount").GetInt32() < count; i++)
            {
                await Task.Delay(100);
            }

            return device;
        }

        public Task DisposeAsync()
        {
            // Cancelling first ends any pending receive before the socket is disposed.
            _cts.Cancel();
            _socket.Dispose();
            Device1?.Dispose();
            Device2?.Dispose();
            Gym?.Dispose();
            // Pooled SQLite connections keep the database file open, and an open file can't be
            // deleted by Cleanup.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Cleanup();
            return Task.CompletedTask;
        }

        private static void Cleanup()
        {
            // File.Delete does not throw for a missing file, but Directory.Delete does, hence the
            // Exists check below.
            File.Delete(Path.Combine(BaseDirectory, AgentDatabaseConfiguration.SqliteFileName));
            if (Directory.Exists(Path.Combine(BaseDirectory, "_CGymImages")))
            {
                Directory.Delete(Path.Combine(BaseDirectory, "_CGymImages"), true);
            }
        }
    }
}
