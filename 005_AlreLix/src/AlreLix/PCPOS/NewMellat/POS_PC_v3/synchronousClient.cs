/*
 * Opens one TCP connection and keeps it in a static socket that all later send, receive and
 * disconnect calls use. StartClient must run first, and calling it again replaces the socket for
 * every caller. ReceiveFrame reassembles a length-prefixed frame and is also called by
 * SynchronousClient with its own socket.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    public class synchronousClient
    {
        private static Socket sender;
        private static ManualResetEvent connectDone =
            new ManualResetEvent(false);
        private static ManualResetEvent sendDone =
            new ManualResetEvent(false);
        private static ManualResetEvent receiveDone =
            new ManualResetEvent(false);
        private static string response = String.Empty;
        private static Socket client;

        public static void StartClient(string remotIP, int port, int receviceTimeout = 0, int sendTimeOut = 0)
        {

            sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Both timeouts are in milliseconds; the default 0 lets Send and Receive block with no
            // limit.
            sender.ReceiveTimeout = receviceTimeout;
            sender.SendTimeout = sendTimeOut;
            sender.Connect(remotIP, port);

        }

        public static void SendClient(byte[] buffer)
        {
            sender.Send(buffer);
        }


        public static int GetClient(byte[] buffer)
        {
           return  ReceiveFrame(sender, buffer);
        }

        // the frame starts with its whole length in 4 ASCII digits: the rest of a frame that TCP delivers in pieces is read too
        internal static int ReceiveFrame(Socket socket, byte[] buffer)
        {
            int received = socket.Receive(buffer);
            // Reading continues only while the peer is still sending, the buffer has room, and
            // either fewer than 4 bytes have arrived or the 4-digit length is not yet reached. For
            // example, a first read of 10 bytes starting "0050" loops until 50 bytes are in.
            // Non-digit leading bytes stop the loop after the first read.
            while (received > 0 && received < buffer.Length && (received < 4 || int.TryParse(System.Text.Encoding.ASCII.GetString(buffer, 0, 4), out int length) && received < length))
            {
                int more = socket.Receive(buffer, received, buffer.Length - received, SocketFlags.None);
                // Zero bytes means the peer closed the connection, so the partial count is
                // returned.
                if (more == 0)
                    break;
                received += more;
            }
            return received;
        }

        public static int ShutDown()
        {
            // After Disconnect(false) the socket cannot be reconnected, so StartClient must run
            // again before the next send.
            sender.Disconnect(false);
            return 0;
        }
    }

}
