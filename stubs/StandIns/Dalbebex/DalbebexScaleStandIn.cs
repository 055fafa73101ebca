// Stand-in for a Dalbebex (Dibal) scale receiving from the Dibalscop.dll stand-in: listens on 127.0.0.1:<port>, records what
// each connection sends and shows its 130-byte registers; closing the connection tells the sender that all has arrived.
// Plain C# so that net48 tests can compile it in as a linked file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
    public sealed partial class DalbebexScaleStandIn : IDisposable
    {
        private readonly TcpListener listener;
        public readonly List<byte[]> Received = new List<byte[]>();
        public Action<string> Log = text => { };

        public DalbebexScaleStandIn(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; } // stopped
                using (client)
                using (MemoryStream data = new MemoryStream())
                {
                    client.ReceiveTimeout = 10000;
                    try { client.GetStream().CopyTo(data); }
                    catch (IOException) { }
                    byte[] bytes = data.ToArray();
                    lock (Received) Received.Add(bytes);
                    Log($"{client.Client.RemoteEndPoint} -> port {Port}: {bytes.Length} bytes, {(bytes.Length + 129) / 130} registers");
                    for (int i = 0; i < bytes.Length; i += 130)
                    {
                        StringBuilder header = new StringBuilder();
                        for (int j = i; j < Math.Min(i + 14, bytes.Length); j++) header.Append(bytes[j] >= 32 && bytes[j] < 127 ? (char)bytes[j] : '.');
                        Log("  " + header);
                    }
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        // dotnet run --project stubs/StandIns -- dalbebex-scale [port]   (Ctrl+C ends it)
        public static int Run(string[] args)
        {
            DalbebexScaleStandIn scale = new DalbebexScaleStandIn(args.Length > 1 ? int.Parse(args[1]) : 3001) { Log = Console.WriteLine };
            Console.WriteLine($"Dalbebex scale stand-in listening on 127.0.0.1:{scale.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
