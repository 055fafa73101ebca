// Stand-ins for the Radin 6700 and MK2 scales, speaking the JSON-line protocol of the SDK stand-ins stubs/Radin6700 and
// stubs/MKII: each command line is recorded and answered; the sales typed on the console go to the PC as invoice events
// (Radin 6700: while reading is on; MK2: at once). The Radin 6700 listens; the MK2 connects to the PC and says hello,
// and, given a port of its own, also listens there for the workstation commands the PC sends it through the Radin 6700 SDK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace StandIns
{
    public abstract class LineScale : IDisposable
    {
        public readonly List<JsonElement> Commands = new List<JsonElement>();
        public Action<string> Log = text => { };
        private readonly string _ok;
        private readonly List<Sale> _unsent = new List<Sale>();
        private StreamWriter _writer;
        private bool _reading;

        protected LineScale(string ok, bool reading)
        {
            _ok = ok;
            _reading = reading;
        }

        public void Sell(Sale sale)
        {
            lock (_unsent)
            {
                _unsent.Add(sale);
                Flush();
            }
        }

        public abstract void Dispose();

        protected abstract object Output(string command, JsonElement message);

        protected void Serve(TcpClient client, string hello = null)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                lock (_unsent)
                {
                    _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    if (hello != null) _writer.WriteLine(hello);
                    Flush();
                }

                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var message = JsonDocument.Parse(line).RootElement.Clone();
                        var command = message.GetProperty("cmd").GetString();
                        lock (Commands) Commands.Add(message);
                        Log("<- " + line);
                        lock (_unsent)
                        {
                            _reading = command == "StartReadingInvoice" || (_reading && command != "StopReadingInvoice");
                            _writer.WriteLine(JsonSerializer.Serialize(new { result = _ok, @out = Output(command, message) }));
                            Flush();
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        private void Flush()
        {
            if (_writer == null || !_reading) return;
            foreach (var sale in _unsent)
            {
                var line = JsonSerializer.Serialize(sale.ToInvoiceEvent());
                try { _writer.WriteLine(line); } catch (IOException) { return; }
                Log("-> " + line);
            }

            _unsent.Clear();
        }
    }

    public sealed class RadinScaleStandIn : LineScale
    {
        private readonly TcpListener _listener;
        private readonly int? _workstationNo;

        public RadinScaleStandIn(IPAddress address, int port, int? workstationNo = null) : base("null_ok", false)
        {
            _workstationNo = workstationNo;
            _listener = new TcpListener(address, port);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { } // stopped
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public override void Dispose() => _listener.Stop();

        protected override object Output(string command, JsonElement message) =>
            command == "SendPing" ? new { workstationNumber = _workstationNo ?? message.GetProperty("scaleId").GetInt32() } : null;

        // dotnet run --project stubs/StandIns -- radin-scale [port, default 8899] [address, default 127.0.0.1]
        public static int Run(string[] args)
        {
            var scale = new RadinScaleStandIn(IPAddress.Parse(args.Length > 2 ? args[2] : "127.0.0.1"), args.Length > 1 ? int.Parse(args[1]) : 8899) { Log = Console.WriteLine };
            Console.WriteLine($"Radin 6700 scale stand-in listening on 127.0.0.1:{scale.Port}");
            Sale.ReadConsole(scale.Sell);
            return 0;
        }
    }

    public sealed class Mk2ScaleStandIn : LineScale
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly int _workstationNo;

        // The workstation commands (ping, PLUs, …) received on the scale's own port, when it has one.
        public readonly RadinScaleStandIn Workstation;

        // Connects to the PC (tries for up to a minute, the PC's server may start later) and serves it on a thread.
        public Mk2ScaleStandIn(int workstationNo, int pcPort, int? commandPort = null) : base("OK", true)
        {
            if (commandPort != null) Workstation = new RadinScaleStandIn(IPAddress.Loopback, commandPort.Value, workstationNo);
            _workstationNo = workstationNo;
            for (var tries = 0; !_client.Connected; tries++)
            {
                try { _client.Connect(IPAddress.Loopback, pcPort); }
                catch (SocketException) when (tries < 60) { Thread.Sleep(1000); }
            }

            new Thread(() => Serve(_client, JsonSerializer.Serialize(new { @event = "hello", workstationNo }))) { IsBackground = true }.Start();
        }

        public override void Dispose()
        {
            _client.Dispose();
            Workstation?.Dispose();
        }

        protected override object Output(string command, JsonElement message) =>
            command == "Ping" ? new { workstationNo = _workstationNo } : null;

        // dotnet run --project stubs/StandIns -- mk2-scale [workstation number, default 1] [PC port, default 3000] [own port]
        public static int Run(string[] args)
        {
            var scale = new Mk2ScaleStandIn(args.Length > 1 ? int.Parse(args[1]) : 1, args.Length > 2 ? int.Parse(args[2]) : 3000, args.Length > 3 ? int.Parse(args[3]) : null) { Log = Console.WriteLine };
            if (scale.Workstation != null)
            {
                scale.Workstation.Log = Console.WriteLine;
                Console.WriteLine($"MK2 scale stand-in listening for workstation commands on 127.0.0.1:{scale.Workstation.Port}");
            }

            Console.WriteLine("MK2 scale stand-in connected to the PC");
            Sale.ReadConsole(scale.Sell);
            return 0;
        }
    }
}
