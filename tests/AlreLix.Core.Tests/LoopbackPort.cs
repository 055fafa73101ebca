using System.Net;
using System.Net.Sockets;

namespace AlreLix.Core.Tests
{
    // A port of 127.0.0.1 that is free now (shared by the 005 test projects).
    public static class LoopbackPort
    {
        public static int Free()
        {
            // Port 0 lets the system choose a port. The listener is stopped at once so the API can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
