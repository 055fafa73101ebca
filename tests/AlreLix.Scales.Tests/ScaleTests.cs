/*
 * Runs the agent's API in process through ApiHost and checks three things: receipts from several
 * scale models end up as invoices, PLU lists and workstation commands reach the scales, and
 * counter scales on serial ports report their weight. Most tests register a scale through POST
 * /api/scales, act on it, then poll /api/sales/invoices until the expected invoices appear.
 * TwoItems and AssertTwoItems supply a shared receipt and its expected totals. Free scale ids are
 * found by trying to bind, and the tests that use NetworkManager's static server start it on a
 * free port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using AlreLix.Core.Tests;
using AlreLix.Models;
using AlreLix.PCPOS;
using AlreLix.Services;
using AlreLix.Services.Interfaces;
using AlreLix.Services.Radin;
using MKII.Model;
using MKII.Net;
using StandIns;
using Xunit;

// The scale API, its repositories, the MKII server and the ZEQB port are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreLix.Scales.Tests
{
    // Receipts, PLUs and commands through EvvoDorService's services, against the stand-in scales of stubs/StandIns.
    public class ScaleTests
    {
        const string TwoItems = "1001:1250:200000 2002:3:15000:q"; // 1.250 kg at 200000 a kg, 3 pieces at 15000

        static readonly Random Random = new Random();

        // A scale number whose Dalbebex port (3000 + number) is free.
        static int FreeScaleId()
        {
            while (true)
            {
                // Next excludes its upper bound, so ids run from 1000 to 9998 and receipt ports
                // from 4000 to 12998.
                var id = Random.Next(1000, 9999);
                try
                {
                    // Binding on all interfaces and releasing at once is the probe; a
                    // SocketException means the port is taken and another id is drawn, with no cap
                    // on tries.
                    var listener = new TcpListener(IPAddress.Any, 3000 + id);
                    listener.Start();
                    listener.Stop();
                    return id;
                }
                catch (SocketException)
                {
                }
            }
        }

        static Task AddScaleAsync(ApiHost host, int scaleId, ScaleModel model, int port) =>
            host.SendAsync(HttpMethod.Post, "/api/scales", new { scaleId, name = "Scale " + scaleId, ipAddress = "127.0.0.1", port, model, isEnabled = true });

        static async Task<JsonElement[]> InvoicesAsync(ApiHost host, int scaleId, Func<JsonElement[], bool> done)
        {
            // Up to 100 polls 100 ms apart, about 10 s plus request time; done decides when the
            // list is complete, since an early poll can see an empty or outdated list.
            for (var i = 0; i < 100; i++)
            {
                var (_, body) = await host.SendAsync(HttpMethod.Get, "/api/sales/invoices?scaleId=" + scaleId);
                var invoices = body.EnumerateArray().ToArray();
                if (done(invoices)) return invoices;
                await Task.Delay(100);
            }

            throw new TimeoutException("The receipt was not stored.");
        }

        static int Int(JsonElement e, string name) => e.GetProperty(name).GetInt32();

        static string[] Details(JsonElement invoice, string name) =>
            invoice.GetProperty("details").EnumerateArray().Select(d => d.GetProperty(name).ToString()).ToArray();

        static void AssertTwoItems(JsonElement invoice, int receiptNo)
        {
            Assert.Equal(receiptNo, Int(invoice, "receiptNo"));
            // Worked totals for TwoItems: 1.250 kg at 200000 a kg is 250000, plus 3 × 15000 =
            // 45000, giving 295000; only the weighed line counts toward totalWeights (1250); two
            // lines; invoiceType 0, against 1 for the return test below.
            Assert.Equal((2, 1250, 295000, 0), (Int(invoice, "totalItems"), Int(invoice, "totalWeights"), Int(invoice, "totalAmounts"), Int(invoice, "invoiceType")));
            Assert.Equal(new[] { "W", "Q" }, Details(invoice, "unit"));
            // Details uses ToString, so numbers compare as their JSON text: "1250" for the weighed
            // line, "3" for the pieces.
            Assert.Equal(new[] { "1250", "3" }, Details(invoice, "quantity"));
        }

        // The Dalbebex receiver starts on its own task: send once it listens.
        static async Task SendToDalbebexReceiverAsync(int scaleId, Sale sale)
        {
            // The exception filter lets SocketException through once i reaches 50, so there are 51
            // tries about 100 ms apart before the test fails.
            for (var i = 0; ; i++)
            {
                try
                {
                    DalbebexScaleStandIn.SendReceipt("127.0.0.1", 3000 + scaleId, sale);
                    return;
                }
                catch (SocketException) when (i < 50)
                {
                    await Task.Delay(100);
                }
            }
        }

        static async Task<ApiHost> StartWithDalbebexAsync(int scaleId)
        {
            var host = await ApiHost.StartAsync();
            // The stored port is 1 for this model, while receipts are sent to 3000 + scaleId; the
            // scale has to be added before the Start call below so that Start finds it.
            await AddScaleAsync(host, scaleId, ScaleModel.DalbebexM525, 1);
            host.Services.GetRequiredService<IScaleService>().Start(new AgentSettings(), CancellationToken.None); // reads the scales again, as at the start
            return host;
        }

        [Fact]
        public async Task DalbebexReceiptIsStoredWhileAnotherConnectionStaysOpenAndSilent()
        {
            var scaleId = FreeScaleId();
            await using var host = await StartWithDalbebexAsync(scaleId);
            using var idle = new TcpClient();
            // Opens a second connection and sends nothing on it, retrying until the receiver
            // listens; the receipt sent next must still be stored while this connection sits idle.
            for (var i = 0; !idle.Connected; i++)
            {
                try { await idle.ConnectAsync("127.0.0.1", 3000 + scaleId); }
                catch (SocketException) when (i < 50) { await Task.Delay(100); }
            }

            await SendToDalbebexReceiverAsync(scaleId, Sale.Parse(TwoItems, 21));

            AssertTwoItems((await InvoicesAsync(host, scaleId, i => i.Length == 1))[0], 21);
        }

        [Fact]
        public async Task DalbebexReceiptOfTwoItemsIsStoredWithItemCountAndTotalWeight()
        {
            var scaleId = FreeScaleId();
            await using var host = await StartWithDalbebexAsync(scaleId);
            var sale = Sale.Parse(TwoItems, 17);

            await SendToDalbebexReceiverAsync(scaleId, sale);

            var invoice = (await InvoicesAsync(host, scaleId, i => i.Length == 1))[0];
            AssertTwoItems(invoice, 17);
            Assert.Equal(new[] { "01001", "02002" }, Details(invoice, "itemCode"));
            var time = sale.Time;
            // Equality with seconds set to zero means the stored receipt time keeps only the
            // minute.
            Assert.Equal(new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0), invoice.GetProperty("receiptTime").GetDateTime()); // from the record's Persian date
        }

        [Fact]
        public async Task DalbebexReturnIsFlaggedAndATicketSentAgainReplacesTheStoredOne()
        {
            var scaleId = FreeScaleId();
            await using var host = await StartWithDalbebexAsync(scaleId);

            // The leading minus marks a return: 500 g at 200000 a kg is 100000, and invoiceType
            // must be 1.
            await SendToDalbebexReceiverAsync(scaleId, Sale.Parse("-1001:500:200000", 5));
            var invoice = (await InvoicesAsync(host, scaleId, i => i.Length == 1))[0];
            Assert.Equal((1, 100000, 500), (Int(invoice, "invoiceType"), Int(invoice, "totalAmounts"), Int(invoice, "totalWeights")));

            await SendToDalbebexReceiverAsync(scaleId, Sale.Parse("1001:700:200000 2002:1:15000:q 3003:2:1000:q", 5));
            // The count stays at one throughout, so the predicate also waits for three items to
            // tell the replacement from the first ticket.
            var invoices = await InvoicesAsync(host, scaleId, i => i.Length == 1 && Int(i[0], "totalItems") == 3);
            Assert.Equal(new[] { "01001", "02002", "03003" }, Details(invoices[0], "itemCode"));
            Assert.Equal(0, Int(invoices[0], "invoiceType"));
        }

        [Fact]
        public async Task RadinReceiptReadThroughTheApiIsStored()
        {
            await using var host = await ApiHost.StartAsync();
            // Port 0 lets the scale listen on any free port, which AddScaleAsync then stores.
            using var scale = new RadinScaleStandIn(IPAddress.Loopback, 0);
            var scaleId = FreeScaleId();
            await AddScaleAsync(host, scaleId, ScaleModel.Radin6700, scale.Port);

            var (status, _) = await host.SendAsync(HttpMethod.Post, $"/api/workstations/{scaleId}/start-reading");
            Assert.Equal(HttpStatusCode.OK, status);
            scale.Sell(Sale.Parse(TwoItems, 8));

            AssertTwoItems((await InvoicesAsync(host, scaleId, i => i.Length == 1))[0], 8);
        }

        [Fact]
        public async Task PlusAndCommandsReachTheScales()
        {
            await using var host = await ApiHost.StartAsync();
            var dalbebexId = FreeScaleId();
            using var dalbebex = new DalbebexScaleStandIn(3000 + dalbebexId);
            await AddScaleAsync(host, dalbebexId, ScaleModel.DalbebexM525, 1);
            using var radin = new RadinScaleStandIn(IPAddress.Loopback, 0);
            var radinId = FreeScaleId();
            await AddScaleAsync(host, radinId, ScaleModel.Radin6700, radin.Port);
            var plus = new
            {
                plus = new[]
                {
                    new { memory = 1, name = "Cheese", code = "1001", price = 250000, prod_id = 1001, unit = 0x57 },
                    new { memory = 2, name = "Milk", code = "2002", price = 15000, prod_id = 2002, unit = 0x51 }
                }
            };

            // The same PLU body goes to both models through one endpoint, and each must answer OK.
            foreach (var id in new[] { dalbebexId, radinId })
            {
                var (status, _) = await host.SendAsync(HttpMethod.Post, $"/api/workstations/{id}/plu/all-simple", plus);
                Assert.Equal(HttpStatusCode.OK, status);
            }

            // Everything the first scale received is joined into one ASCII string, so each PLU's
            // record is found wherever the chunk boundaries fell.
            var registers = Encoding.ASCII.GetString(dalbebex.Received.SelectMany(b => b).ToArray());
            Assert.Contains("AGM001001001", registers);
            Assert.Contains("AGM002002002", registers);
            // Single also fails if SendPluAll was sent more than once.
            var sent = radin.Commands.Single(c => c.GetProperty("cmd").GetString() == "SendPluAll").GetProperty("args");
            Assert.Equal(new[] { "Cheese", "Milk" }, sent.EnumerateArray().Select(p => p.GetProperty("name").GetString()));

            var (pingStatus, ping) = await host.SendAsync(HttpMethod.Post, $"/api/workstations/{radinId}/ping");
            // The ping answer names the workstation number, which here equals the registered scale
            // id.
            Assert.Equal((HttpStatusCode.OK, radinId), (pingStatus, Int(ping, "workstationNumber")));
            var (dateStatus, _) = await host.SendAsync(HttpMethod.Post, $"/api/workstations/{radinId}/date-time", new { dateTime = new DateTime(2025, 3, 1, 10, 0, 0) });
            var (messageStatus, _) = await host.SendAsync(HttpMethod.Post, $"/api/workstations/{radinId}/message", new { message = "Fresh bread", title = "Shop" });
            Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK), (dateStatus, messageStatus));
            // The date-time reaches the scale as ISO text without an offset.
            Assert.Equal("2025-03-01T10:00:00", radin.Commands.Single(c => c.GetProperty("cmd").GetString() == "SendDateTime").GetProperty("args").GetString());
            Assert.Equal("Fresh bread", radin.Commands.Single(c => c.GetProperty("cmd").GetString() == "SendMessage").GetProperty("args").GetProperty("message").GetString());
        }

        [Fact]
        public async Task UnreachableScalesAnswerWithTheConnectionError()
        {
            await using var host = await ApiHost.StartAsync();
            var dalbebexId = FreeScaleId();
            await AddScaleAsync(host, dalbebexId, ScaleModel.DalbebexM525, 1);
            var radinId = FreeScaleId();
            // Nothing listens on this free port or on 3000 + dalbebexId, so both scales are
            // unreachable.
            await AddScaleAsync(host, radinId, ScaleModel.Radin6700, LoopbackPort.Free());
            var plu = new { plus = new[] { new { memory = 1, name = "Cheese", price = 250000, prod_id = 1001, unit = 0x57 } } };

            var (status, _) = await host.SendAsync(HttpMethod.Post, $"/api/workstations/{dalbebexId}/plu/all-simple", plu);
            // The first model's failure comes back as 400, while the second's below is a 500
            // carrying the connect error text.
            Assert.Equal(HttpStatusCode.BadRequest, status);

            (status, var body) = await host.SendAsync(HttpMethod.Post, $"/api/workstations/{radinId}/ping");
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains("Failed to connect", body.GetProperty("message").GetString());
        }

        [Fact]
        public async Task Mk2ManagerSendsPlusAndPingsAndItsReceiptsAreStored()
        {
            await using var host = await ApiHost.StartAsync();
            var pcPort = LoopbackPort.Free();
            NetworkManager.Init(pcPort); // the agent's MK2 server, on a free port instead of 3000
            var no = FreeScaleId();
            using var scale = new Mk2ScaleStandIn(no, pcPort);
            // The lookup answers any id with an MK2 entity, and the host's receipt persistence
            // service is shared, so receipts the manager collects land in the invoice store the
            // API reads.
            var manager = new RadingMk2WorkstationManager(
                id => Task.FromResult(new ScaleEntity { ScaleId = id, Name = "MK2", IpAddress = "127.0.0.1", Port = 3000, Model = ScaleModel.RadinMk2 }),
                host.Services.GetRequiredService<IScaleReceiptPersistenceService>());
            try
            {
                Assert.Equal(CommandResult.OK, (await manager.StartAsync(no, "127.0.0.1", null, null, "0", true, default)).Result);
                var plus = new List<Plu> { new Plu { Code = 1001, Name = "Cheese", Price = 250000, Unit = 0x57 } };
                Assert.Equal(CommandResult.OK, (await manager.SendPluAllAsync(no, plus, default)).Result);
                // The scale saw exactly one command, and its plus list carries the name that was
                // sent.
                Assert.Equal("Cheese", scale.Commands.Single().GetProperty("args").GetProperty("plus")[0].GetProperty("Name").GetString());
                Assert.Equal(no, (await manager.SendPingAsync(no, default)).WorkstationNo);

                scale.Sell(Sale.Parse(TwoItems, 3));
                AssertTwoItems((await InvoicesAsync(host, no, i => i.Length == 1))[0], 3);
            }
            finally
            {
                // Stops the manager's workstations even when an assert has failed.
                await manager.StopAllAsync(default);
            }
        }

        [Fact]
        public async Task WorkstationCommandsToAnMk2ScaleReachItsOwnPort()
        {
            await using var host = await ApiHost.StartAsync();
            var pcPort = LoopbackPort.Free();
            NetworkManager.Init(pcPort);
            var scaleId = FreeScaleId();
            try
            {
                // The scale's own number is scaleId + 1 while it is registered as scaleId, so a
                // ping answering scaleId + 1 shows the command went to the registered port and not
                // to a scale matched by number.
                using var scale = new Mk2ScaleStandIn(scaleId + 1, pcPort, 0);
                await AddScaleAsync(host, scaleId, ScaleModel.RadinMk2, scale.Workstation.Port);
                var plus = new { plus = new[] { new { memory = 1, name = "Cheese", code = "1001", price = 250000, prod_id = 1001, unit = 0x57 } } };

                var (status, _) = await host.SendAsync(HttpMethod.Post, $"/api/workstations/{scaleId}/plu/all-simple", plus);
                Assert.Equal(HttpStatusCode.OK, status);
                var sent = scale.Workstation.Commands.Single(c => c.GetProperty("cmd").GetString() == "SendPluAll").GetProperty("args");
                Assert.Equal("Cheese", sent[0].GetProperty("name").GetString());
                var (pingStatus, ping) = await host.SendAsync(HttpMethod.Post, $"/api/workstations/{scaleId}/ping");
                Assert.Equal((HttpStatusCode.OK, scaleId + 1), (pingStatus, Int(ping, "workstationNumber")));
            }
            finally
            {
                // Stops the static MK2 server so it does not outlive this test.
                NetworkManager.Stop();
            }
        }

        [Fact]
        public async Task CounterScaleWeightIsPushedAsPosScaleWeight()
        {
            using var scale = new SerialScaleStandIn("SadrKara", 1.245m);
            var settings = new AgentSettings
            {
                WebSocketIp = "127.0.0.1",
                WebSocketPort = LoopbackPort.Free(),
                PosScale = new PosScaleSettings { Model = PosScaleType.SadrKara, ComPort = scale.PortName, BaudRate = 9600 }
            };
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var webSocket = new WebSocketServer(null, null, null, null, null);
            await webSocket.StartAsync(settings, cts.Token);
            using var client = new ClientWebSocket();
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{settings.WebSocketPort}/"), cts.Token);
            var posScale = new PosScaleService(webSocket);
            posScale.Start(settings, cts.Token);
            try
            {
                JsonElement message;
                // Reads messages until one has fn equal to posScale.weight, skipping any other
                // message that comes first; the 30 s token ends the wait if none comes.
                do
                {
                    var buffer = new byte[4096];
                    var received = await client.ReceiveAsync(buffer, cts.Token);
                    message = JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement;
                }
                while (!message.TryGetProperty("fn", out var fn) || fn.GetString() != "posScale.weight");

                // The weight arrives as text with three decimals, together with the model name and
                // the kg unit.
                Assert.Equal(("1.245", "SadrKara", "kg"), (message.GetProperty("weight").GetString(), message.GetProperty("model").GetString(), message.GetProperty("unit").GetString()));
            }
            finally
            {
                // Stops the polling first, then cancels the token the server was started with.
                posScale.Stop();
                cts.Cancel();
            }
        }

        [Theory]
        [InlineData(PosScaleType.SadrKara)]
        [InlineData(PosScaleType.Vista)]
        [InlineData(PosScaleType.VistaBOld)]
        [InlineData(PosScaleType.VistaU)]
        [InlineData(PosScaleType.T7)]
        [InlineData(PosScaleType.DigiM1)]
        [InlineData(PosScaleType.TakinArka)]
        [InlineData(PosScaleType.ZEQB)]
        public async Task EachCounterScaleModelReadsItsSerialFormat(PosScaleType model)
        {
            using var scale = new SerialScaleStandIn(model.ToString(), 2.375m);
            using var listener = PosScaleListenerFactory.Create(new PosScaleSettings { Model = model, ComPort = scale.PortName, BaudRate = 9600 });
            var weight = new TaskCompletionSource<decimal>();
            // Zero readings are ignored, so the first real weight completes the task, and
            // TrySetResult keeps only that one.
            listener.WeightReceived += (_, e) => { if (e.Value > 0) weight.TrySetResult(e.Value); };

            listener.Start();

            Assert.Equal(2.375m, await weight.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            scale.Dispose(); // quiet before the PC closes its port
            await Task.Delay(100);
        }

        [Theory]
        [InlineData(PosScaleType.SadrKara)]
        [InlineData(PosScaleType.DigiM1)]
        public async Task CounterScaleUnpluggedWhilePolledDoesNotEndTheProgram(PosScaleType model)
        {
            // Created without using: the scale is disposed by hand below, and the listener is
            // never stopped or disposed in this test.
            var scale = new SerialScaleStandIn(model.ToString(), 2.375m);
            var listener = PosScaleListenerFactory.Create(new PosScaleSettings { Model = model, ComPort = scale.PortName, BaudRate = 9600 });
            var weight = new TaskCompletionSource<decimal>();
            listener.WeightReceived += (_, e) => { if (e.Value > 0) weight.TrySetResult(e.Value); };
            listener.Start();
            Assert.Equal(2.375m, await weight.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            scale.Dispose(); // the pseudo-terminal closes with the PC port still open (Stop would hang in SerialPort.Close here)
            await Task.Delay(3000); // the polls go on against the closed port: the test host must live on
        }
    }
}
