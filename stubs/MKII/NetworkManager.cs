// Stand-in for the MKII SDK network side (MKII.Net). The vendor protocol is not in the code: here the PC listens
// (Init(port)) and each MK2 scale connects in and says {"event":"hello","workstationNo":n}; AddWorkstation binds the
// Workstation of that number to its connection. Commands then go as JSON lines {"cmd":name,"args":...} answered by
// {"result":"OK"|"Error","out":{...},"error":...}; the scale sends each invoice as {"event":"invoice","header":{...},"details":[...]}.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MKII.Model;
using ScaleSdkStandIn;

namespace MKII.Net
{
    public static class NetworkManager
    {
        private static readonly object Sync = new object();
        private static readonly List<Workstation> Workstations = new List<Workstation>();
        private static readonly Dictionary<int, JsonLineChannel> Connections = new Dictionary<int, JsonLineChannel>();
        private static TcpListener _listener;

        public static bool IsServerRunning => _listener != null;

        public static void Init(int port)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _listener = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        new JsonLineChannel(listener.AcceptTcpClient(), OnEvent);
                    }
                }
                catch (Exception)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
        }

        public static void Stop()
        {
            lock (Sync)
            {
                _listener?.Stop();
                _listener = null;
                foreach (var connection in Connections.Values)
                {
                    connection.Dispose();
                }

                Connections.Clear();
                Workstations.Clear();
            }
        }

        public static void AddWorkstation(string ip, int no, ref Workstation workstation)
        {
            lock (Sync)
            {
                workstation = new Workstation(no, ip);
                Workstations.RemoveAll(w => w.WorkstationNo == no);
                Workstations.Add(workstation);
                if (Connections.TryGetValue(no, out var connection))
                {
                    workstation.Bind(connection);
                }
            }
        }

        public static IEnumerable<Workstation> GetScaleList()
        {
            lock (Sync)
            {
                return Workstations.ToList();
            }
        }

        internal static void Remove(Workstation workstation)
        {
            lock (Sync)
            {
                Workstations.Remove(workstation);
            }
        }

        private static void OnEvent(JsonLineChannel connection, JsonElement message)
        {
            lock (Sync)
            {
                if (message.GetProperty("event").GetString() == "hello")
                {
                    var no = message.GetProperty("workstationNo").GetInt32();
                    Connections[no] = connection;
                    Workstations.FirstOrDefault(w => w.WorkstationNo == no)?.Bind(connection);
                    return;
                }

                Workstations.FirstOrDefault(w => w.IsBoundTo(connection))?.RaiseInvoice(message);
            }
        }
    }

    public class Workstation : IDisposable
    {
        private readonly ManualResetEventSlim _bound = new ManualResetEventSlim();
        private JsonLineChannel _connection;

        internal Workstation(int no, string ip)
        {
            WorkstationNo = no;
            WorkstationIP = ip;
        }

        public delegate void InvoiceReceivedDelegate(Workstation workstation, InvoiceHeader header, IList<InvoiceDetail> details);

        public event InvoiceReceivedDelegate InvoiceReceived;

        public int WorkstationNo { get; }

        public string WorkstationIP { get; }

        public Task<CommandResult> SendPluAllAsync(List<Plu> plus, List<PluGroup> groups, Action<int> progress) => SendPlusAsync("SendPluAll", plus, groups, progress);

        public Task<CommandResult> SendPluFastAsync(List<Plu> plus, List<PluGroup> groups, Action<int> progress) => SendPlusAsync("SendPluFast", plus, groups, progress);

        public Task<PingResult> PingAsync() => Task.Run(() =>
        {
            var reply = Request("Ping", null, out var result);
            return new PingResult
            {
                Result = result,
                WorkstationNo = result == CommandResult.OK ? reply.GetProperty("out").GetProperty("workstationNo").GetInt32() : 0
            };
        });

        // The connection belongs to the network server (Stop closes it): a workstation added again binds to it anew.
        public void Dispose() => NetworkManager.Remove(this);

        internal void Bind(JsonLineChannel connection)
        {
            _connection = connection;
            _bound.Set();
        }

        internal bool IsBoundTo(JsonLineChannel connection) => ReferenceEquals(_connection, connection);

        internal void RaiseInvoice(JsonElement message)
        {
            InvoiceReceived?.Invoke(
                this,
                message.GetProperty("header").Deserialize<InvoiceHeader>(JsonLineChannel.Json),
                message.GetProperty("details").Deserialize<List<InvoiceDetail>>(JsonLineChannel.Json));
        }

        private Task<CommandResult> SendPlusAsync(string command, List<Plu> plus, List<PluGroup> groups, Action<int> progress) => Task.Run(() =>
        {
            Request(command, new { plus, groups }, out var result);
            if (result == CommandResult.OK)
            {
                progress?.Invoke(100);
            }

            return result;
        });

        // The scale may connect a little after AddWorkstation: wait for it as long as for an answer.
        private JsonElement Request(string command, object args, out CommandResult result)
        {
            result = CommandResult.Error;
            try
            {
                if (!_bound.Wait(10000))
                {
                    return default;
                }

                var reply = _connection.Request(new { cmd = command, args });
                result = reply.GetProperty("result").GetString() == "OK" ? CommandResult.OK : CommandResult.Error;
                return reply;
            }
            catch (Exception)
            {
                return default;
            }
        }
    }
}
