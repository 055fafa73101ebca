/*
 * Holds one static TCP socket to the POS, opened by StartClient and shared by all send, receive
 * and shutdown calls. Frame reading is handed to the v3 client's ReceiveFrame, so both classes
 * reassemble frames by the same 4-digit length rule.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace AlreLix.PCPOS.NewMellat
{
    public class SynchronousClient
    {
        private static ManualResetEvent _connectDone;
        private static ManualResetEvent _sendDone;
        private static ManualResetEvent _receiveDone;
        private static System.Net.Sockets.Socket _sender;
        private static String _response;
        private static Socket _client;

        static SynchronousClient()
        {
            _connectDone = new ManualResetEvent(false);
            _sendDone = new ManualResetEvent(false);
            _receiveDone = new ManualResetEvent(false);
            _response = String.Empty;
        }

        public static int GetClient(byte[] buffer)
        {
            // StartClient must have run first, or _sender is still null.
            return POS_PC_v3.synchronousClient.ReceiveFrame(_sender, buffer);
        }

        public static void SendClient(byte[] buffer)
        {
            _sender.Send(buffer);
        }

        public static int ShutDown()
        {
            _sender.Disconnect(false);
            return 0;
        }

        //Connect to POS-PC v3.2 (implement socket)
        public static void StartClient(String remotIp, int port)
        {
            // No timeouts are set, so Send and the receives in ReceiveFrame block until the peer
            // responds or closes.
            _sender = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream,
                ProtocolType.Tcp);
            _sender.Connect(remotIp, port);
        }
    }
}
