/*
 * Runs the agent's WebSocket server on a free loopback port with the caller ID and barcode
 * services attached, and talks to it as the web page would through one ClientWebSocket. xUnit
 * makes a new instance for each test, so InitializeAsync starts a fresh server, fresh services and
 * a fresh connection before every test, and DisposeAsync tears them down after it. AskAsync sends
 * a request and takes the very next message as its answer. ReceiveAsync is used for pushes from
 * devices: it takes a predicate and skips every message that does not match it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Models;
using AlreLix.Services;
using CallerIdTestDriver;
using Microsoft.PointOfService;
using AlreLix.Core.Tests;
using Xunit;

namespace AlreLix.App.Tests
{
    // The tray app's WebSocket server with the core services App joins to it (the WPF-only report and POS services
    // are not constructed here), on a free port of 127.0.0.1, and the web page's side as a WebSocket client.
    public sealed class AgentWebSocketTests : IAsyncLifetime
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly ClientWebSocket _client = new ClientWebSocket();
        private WebSocketServer _server;
        private CallerIdService _callerId;
        private BarcodeService _barcode;

        public async Task InitializeAsync()
        {
            // The caller ID driver is loaded from the assembly that holds CallerIdProcessor, under
            // the model name TestDriver. The barcode scanner is opened by the logical name
            // ScannerSimulator. The tests' Ring and SimulateScan calls depend on both of these to
            // reach the services.
            var settings = new AgentSettings
            {
                WebSocketIp = "127.0.0.1",
                WebSocketPort = LoopbackPort.Free(),
                CallerIdDriverPath = typeof(CallerIdProcessor).Assembly.Location,
                CallerIdModel = "TestDriver",
                BarcodeScanners = { new BarcodeDeviceSettings { LogicalName = "ScannerSimulator" } }
            };
            // The server is built before the services because each service takes it as the channel
            // for its pushes. DisabledScaleService is the scale service here, and the scale test
            // expects it to refuse.
            _server = new WebSocketServer(null, new PrinterService(new SettingsService()), new TiamService(), null, new DisabledScaleService());
            await _server.StartAsync(settings, _cts.Token);
            _callerId = new CallerIdService(_server);
            _callerId.Start(settings, _cts.Token);
            _barcode = new BarcodeService(_server);
            _barcode.Start(settings, _cts.Token);
            // The client connects last, so the server is already listening. The 15-second token
            // from Timeout bounds the handshake.
            await _client.ConnectAsync(new Uri($"ws://127.0.0.1:{settings.WebSocketPort}/"), Timeout());
        }

        public Task DisposeAsync()
        {
            // The services are stopped before the token they were started with is cancelled. Abort
            // drops the client without a close handshake.
            _barcode.Stop();
            _callerId.Stop();
            _client.Abort();
            _cts.Cancel();
            return Task.CompletedTask;
        }

        [Fact]
        public async Task ScaleAndTiamActionsAreAnsweredByTheirServicesAndUnknownOnesWithAnError()
        {
            // With DisabledScaleService the scale action still gets a typed .result reply, but a
            // failed one whose message names EvvoDorService.
            var scale = await AskAsync(new { action = "scale.start", number = 1 });
            Assert.Equal("scale.start.result", scale.GetProperty("type").GetString());
            Assert.False(scale.GetProperty("success").GetBoolean());
            Assert.Contains("EvvoDorService", scale.GetProperty("message").GetString());

            var tiam = await AskAsync(new { action = "tiam.status" });
            Assert.Equal("tiam.status.result", tiam.GetProperty("type").GetString());
            Assert.True(tiam.GetProperty("success").GetBoolean());
            // This TiamService is never started, so the status call succeeds but reports IsRunning
            // false.
            Assert.False(tiam.GetProperty("data").GetProperty("IsRunning").GetBoolean());

            var unknown = await AskAsync(new { action = "coffee.make" });
            // An action that no service knows is answered with type error and the action's name in
            // the message, not with a .result type.
            Assert.Equal("error", unknown.GetProperty("type").GetString());
            Assert.Contains("coffee.make", unknown.GetProperty("message").GetString());
        }

        [Fact]
        public async Task ScannedBarcodeIsPushedToThePage()
        {
            Assert.True(ScannerSimulator.Current.SimulateScan(Encoding.UTF8.GetBytes("6261234567890")));

            // Barcode pushes carry a lowercase type property, while caller ID pushes use Type.
            // Each predicate therefore checks its own casing.
            var push = await ReceiveAsync(m => m.TryGetProperty("type", out var type) && type.GetString() == "barcode");
            Assert.Equal("6261234567890", push.GetProperty("value").GetString());
            Assert.True(ScannerSimulator.Current.DataEventEnabled);
        }

        [Fact]
        public async Task CallerIdRingIsPushedAsAnIncomingCall()
        {
            CallerIdTestDevice.Ring(2, "09121234567");

            // Caller ID pushes use PascalCase names (Type, LineNumber, Number). The line number 2
            // given to Ring comes back unchanged.
            var push = await ReceiveAsync(m => m.TryGetProperty("Type", out var type) && type.GetString() == "callerIdIncoming");
            Assert.Equal(2, push.GetProperty("LineNumber").GetInt32());
            Assert.Equal("09121234567", push.GetProperty("Number").GetString());
        }

        [Fact]
        public async Task WithAnApiKeySetOnlyAPageThatGivesItIsConnected()
        {
            var settings = new AgentSettings { WebSocketIp = "127.0.0.1", WebSocketPort = LoopbackPort.Free(), ApiBearerKey = "shop-key" };
            // A second server on its own free port, with no services at all, is enough to check
            // the key during the handshake. It keeps running until DisposeAsync cancels the shared
            // token.
            await new WebSocketServer(null, null, null, null, null).StartAsync(settings, _cts.Token);
            var address = $"ws://127.0.0.1:{settings.WebSocketPort}/";

            using var stranger = new ClientWebSocket();
            // Without the key the upgrade is refused, and ClientWebSocket reports that by throwing
            // WebSocketException from ConnectAsync.
            await Assert.ThrowsAsync<WebSocketException>(() => stranger.ConnectAsync(new Uri(address), Timeout()));
            using var page = new ClientWebSocket();
            // The key is given in the access_token query string of the address.
            await page.ConnectAsync(new Uri(address + "?access_token=shop-key"), Timeout());
            Assert.Equal(WebSocketState.Open, page.State);
        }

        private async Task<JsonElement> AskAsync(object request)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(request);
            await _client.SendAsync(bytes, WebSocketMessageType.Text, true, Timeout());
            // Whatever message arrives next is taken as the answer. This relies on no push
            // reaching the client between the send and the reply.
            return await ReceiveAsync(_ => true);
        }

        private async Task<JsonElement> ReceiveAsync(Func<JsonElement, bool> wanted)
        {
            // One token covers the whole loop, so the 15 seconds include every skipped message,
            // not just each single receive.
            var token = Timeout();
            var buffer = new byte[8192];
            while (true)
            {
                var message = new StringBuilder();
                WebSocketReceiveResult result;
                // A message may arrive in several frames. They are appended until EndOfMessage,
                // and the 8192-byte buffer is reused for each frame.
                do
                {
                    result = await _client.ReceiveAsync(buffer, token);
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                var element = JsonDocument.Parse(message.ToString()).RootElement;
                // Messages that do not match are parsed and then dropped.
                if (wanted(element))
                {
                    return element;
                }
            }
        }

        private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token;
    }
}
